/*
 * Holds one color table texture loaded from a file; each change of TextureFileName disposes the
 * old texture and loads the new one. Texture stays null when the name is blank or no such file
 * exists, and the post-process pass skips such tables.
 */
using System;
using Ixtarex.Util;

namespace Ixtarex.Engine
{
	[Component("Graphics/Color table")]
	public class ColorTableComponent : Component
	{
		private string textureFileName;
		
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

		private void UpdateTexture()
		{
			Texture?.Dispose();
			Texture = null;

			if (!String.IsNullOrWhiteSpace(textureFileName) && GlfStream.Exists(textureFileName))
			{
				var texture = (Texture2D)Texture.FromFile(textureFileName, Texture.CreateOptions.None);
				// Clamped wrapping keeps lookups at the table's edges from blending with the
				// opposite side, and linear filtering without mipmaps samples only the full-size
				// level.
				texture.Filter = TextureFilter.LinearMipNone;
				texture.WrapMode = TextureWrap.Clamp;

				var format = texture.Format;
				var pixelSize = format.SizeInBytes();
				var bytes = new byte[texture.Levels[0].SizeInBytes];
				texture.Levels[0].GetPixels(bytes);
				var pixels = new Color[bytes.Length / pixelSize];
				for (int i = 0; i < pixels.Length; ++i)
				{
					pixels[i] = Color.FromBytes(format, bytes, i * pixelSize);
				}

				Texture = texture;
			}
		}

		public Texture Texture { get; private set; }
	}
}
