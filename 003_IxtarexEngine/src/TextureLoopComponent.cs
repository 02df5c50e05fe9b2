/*
 * Plays a numbered sequence of textures as a looping animation on the materials of the same game
 * object. Setting TextureFileName disposes any loaded frames, derives a numbering pattern from
 * that file's name, and loads consecutive files until one is missing. Each OnUpdate, and each
 * editor update while play is stopped, advances a clock wrapped to Length. From that clock it
 * picks the current frame, the next frame and a blend factor, then writes them into whichever of
 * the three named material parameters are set.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Ixtarex.Util;

namespace Ixtarex.Engine
{
	[Component("Graphics/Texture Loop")]
	[KeepInHeadlessMode(false)]
	public class TextureLoopComponent : Component
	{
		public string TextureParameterName { get; set; }

		public string NextTextureParameterName { get; set; }

		public string FactorParameterName { get; set; }
		
		/// <summary>
		/// The OfType query is lazy, so each UpdateParameters pass enumerates the object's
		/// Components again.
		/// </summary>
		private IEnumerable<IMaterialProvider> materialProviders;

		public TextureLoopComponent()
		{
			materialProviders = this.GameObject.Components.OfType<IMaterialProvider>();
		}

		Time time;

		public Time Length { get; set; }
		private string textureFileName;

		[Util.FileName("Textures", "*.tga")]
		public string TextureFileName
		{
			get
			{
				return textureFileName;
			}
			set
			{
				if (textureFileName != value)
				{
					textureFileName = value;
					UpdateTexture();
				}
			}
		}

		List<Texture> textures = new List<Texture>();

		
		int currentFrameIndex, nextFrameIndex;
		float frameFactor;

		public override void OnEditorUpdate()
		{
			if (this.World.PlayMode == PlayMode.Stopped)
			{
				Update(GameApplication.Instance.ApplicationDeltaTime);
			}
		}

		public override void OnUpdate()
		{
			Update(this.World.DeltaTime);
		}

		protected override void OnDestroy()
		{
			foreach (var texture in textures)
			{
				texture.Dispose();
			}

			textures.Clear();
		}

		private void Update(Time delta)
		{
			if (Length == Time.Zero)
			{
				time = Time.Zero;
			}
			else
			{
				time += delta;

				// A loop rather than a single subtraction also handles a delta longer than Length;
				// afterwards time lies in [0, Length).
				while (time >= Length)
				{
					time -= Length;
				}
			}

			int textureCount = textures.Count;
			// A zero Length also zeroes the frame state, so the division by frameLength below
			// never divides by zero.
			if (textureCount == 0 || Length == Time.Zero)
			{
				currentFrameIndex = 0;
				nextFrameIndex = 0;
				frameFactor = 0;
			}
			else
			{
				// With Length 2s and 4 textures each frame lasts 0.5s; at 1.2s the frame is 2, the
				// next is 3, and the factor is 0.4 (0.2s into the 0.5s frame).
				var frameLength = Length / (float)textureCount;
				currentFrameIndex = GameMath.FloorInt(time / frameLength);
				// Modulo wraps the last frame's successor to frame 0, so the last frame blends
				// toward the first.
				nextFrameIndex = (currentFrameIndex + 1) % textureCount;
				frameFactor = (time % frameLength) / frameLength.Milliseconds;
			}

			UpdateParameters();
		}

		private void UpdateParameters()
		{
			// With no frames loaded the indices are 0, and textures[0] would not exist.
			if (textures.Count == 0)
				return;

			foreach (var provider in materialProviders)
			{
				foreach (var material in provider.Materials)
				{
					if(!String.IsNullOrEmpty(TextureParameterName))
						material.GetParameter(TextureParameterName).SetValue(textures[currentFrameIndex]);

					if (!String.IsNullOrEmpty(NextTextureParameterName))
						material.GetParameter(NextTextureParameterName).SetValue(textures[nextFrameIndex]);

					if (!String.IsNullOrEmpty(FactorParameterName))
						material.GetParameter(FactorParameterName).SetValue(frameFactor);
				}
			}
		}

		private void UpdateTexture()
		{
			foreach (var texture in textures)
			{
				texture.Dispose();
			}

			textures.Clear();

			// Pick first texture and get the name pattern
			var dir = System.IO.Path.GetDirectoryName(textureFileName);
			var name = System.IO.Path.GetFileNameWithoutExtension(textureFileName);
			var ext = System.IO.Path.GetExtension(textureFileName);
			// Only the first run of digits becomes the index slot, padded to its width ("fx_00"
			// gives fx_00, fx_01...); with no digits the empty match at the end adds it after the name.
			var pattern = regex.Replace(name, m => "{0:D" + Math.Max(1, m.Length) + "}", 1);
			pattern = System.IO.Path.Combine(dir, pattern + ext);

			// Load textures
			LoadTextures(pattern);
		}

		private static Regex regex = new Regex("[0-9]+|$");

		private void LoadTextures(string pattern)
		{
			textures.Clear();
			int index = 0;
			var textureName = String.Format(pattern, index);

			// Loading stops at the first missing index, so a gap in the numbering ends the
			// sequence, and with no file at index 0 the list stays empty.
			while (GlfStream.Exists(textureName))
			{
				textures.Add(Texture.FromFile(textureName, Texture.CreateOptions.CreateMipmaps));
				index++;
				textureName = String.Format(pattern, index);
			}
		}


	}
}
