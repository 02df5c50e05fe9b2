/*
 * Describes which level to load and how: a ready template, a stream or a file path, which defaults
 * to a new level file. It also carries flags for reloading scene components, the menu and whether
 * to play. Each factory method sets one source and leaves every other field at its default;
 * FromFile and FromIndex check that the file exists.
 */
using System;
using System.IO;
using Ixtarex.Templates;
using Ixtarex.Util;

namespace Ixtarex.Engine
{
	public class LevelArguments
	{
		public TObject Template;
		public Stream TemplateStream;
		public string TemplateFile = "Levels/New.level";
		
		public bool ReloadSceneComponents = false;
		public string Menu = null;
		public bool MenuVisibleInAllViews = false;
		public bool Play = true;

		/// <summary>
		/// This is a shared instance, so changing its public fields changes the defaults for every
		/// caller that uses Default.
		/// </summary>
		public static readonly LevelArguments Default = new LevelArguments();

		public static LevelArguments FromTemplate(TObject template) {
			// A null template is rejected with an ArgumentException that has no parameter name or
			// message.
			if (template == null)
				throw new ArgumentException();
			return new LevelArguments() { Template = template };
		}

		public static LevelArguments FromStream(Stream stream) {
			// The stream isn't checked; TemplateFile keeps its default path alongside it.
			return new LevelArguments() { TemplateStream = stream };
		}
		
		public static LevelArguments FromFile(string file) {
			if (!GlfStream.Exists(file))
				throw new FileNotFoundException(file);
			return new LevelArguments() { TemplateFile = file };
		}

		public static LevelArguments FromIndex(int levelIndex)
		{
		    // The index selects an entry in the game definition's Levels list; that path then goes
		    // through the existence check in FromFile.
		    return FromFile( GameApplication.Instance.GameDefinition.GetComponent<LevelsComponent>().Levels[levelIndex] );
		}
	}
}
