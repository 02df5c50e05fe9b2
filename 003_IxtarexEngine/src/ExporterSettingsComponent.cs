/*
 * Gathers, for one file id and format, the current values of every settings property tagged with
 * the export attribute on this object's settings components, and hands them to a subclass together
 * with the target path. Subclasses implement both the per-id export and the actual writing.
 * ExportAllSettingsFiles drives the per-id export once for each file id. Paths and extensions are
 * read from the paths settings component.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Ixtarex.Util;

namespace Ixtarex.Engine
{
	/// <summary>
	/// Pairs a reflected property with the value read from one component instance and with the keys
	/// taken from that property's export attribute.
	/// </summary>
	public class SettingsExportValue
	{
		public PropertyInfo Property { get; private set; }
		public Object PropertyValue { get; private set; }
		public IEnumerable<String> Keys { get; private set; }

		public SettingsExportValue(PropertyInfo property, Object propertyValue, IEnumerable<String> keys)
		{
			Property = property;
			PropertyValue = propertyValue;
			Keys = keys;
		}
	}

	[EditorOnly]
	[KeepInHeadlessMode]
	[Component("Settings/ExporterSettingsComponent")]
	public abstract class ExporterSettingsComponent : AbstractSettingsComponent
	{
		public enum FileId
		{
			Glue,
			GlfMakeConfig,
			GlitchConfig,
			EngineConfig,
			IosBundleDataPath
		}

		public enum FileType
		{
			Json,
			PList
		}

		public abstract void ExportSettingsFile(FileId fileId);
		protected abstract void Export(String filePath, List<SettingsExportValue> values);

		[Verb("Export All Settings Files")]
		public void ExportAllSettingsFiles()
		{
			_ExportAllSettingsFiles();
		}

		private void _ExportAllSettingsFiles()
		{
			// Enum.GetValues returns ids in declaration order, so Glue is exported first and
			// IosBundleDataPath last.
			foreach (FileId value in Enum.GetValues(typeof(FileId)))
			{
				ExportSettingsFile(value);
			}
		}

		/// <summary>
		/// A property is collected only when it carries the export attribute and both the
		/// attribute's FileType and FileId equal the arguments, so one property lands in at most
		/// one file.
		/// </summary>
		protected void ExportSettingsFile(FileType type, FileId fileId)
		{
			// Find all components deriving from AbstractSettingsComponent
			IEnumerable<AbstractSettingsComponent> implementations
				= GameObject.AllComponents.OfType<AbstractSettingsComponent>();

			List<SettingsExportValue> exportValues = new List<SettingsExportValue>();
			foreach (AbstractSettingsComponent settingsComponent in implementations)
			{
				// Find all properties of the component with the given fileType and fileId
				foreach (PropertyInfo property in settingsComponent.GetProperties())
				{
					AbstractSettingsComponent.ExportSettingsAttribute exportAttribute = property.GetCustomAttribute<AbstractSettingsComponent.ExportSettingsAttribute>();
					if (exportAttribute != null &&
						exportAttribute.FileType == type &&
						exportAttribute.FileId == fileId)
					{
						// Add the export values to list
						Object propertyValue = property.GetValue(settingsComponent);
						SettingsExportValue exportValue = new SettingsExportValue(property, propertyValue, exportAttribute.Keys);

						exportValues.Add(exportValue);
					}
				}
			}

			// Now do the actual export
			if (exportValues.Any())
			{
				Export(GetFilePath(fileId), exportValues);
			}
		}

		protected String GetFilePath(FileId id)
		{
			// The PathsSettings Component must be located on the same object as this Export Settings Component
			PathsSettingsComponent pathSettingsComponent
				= GameObject.AllComponents.OfType<PathsSettingsComponent>().FirstOrDefault();

			// Each id maps to a static path member of PathsSettingsComponent.
			switch (id)
			{
				case FileId.Glue:
					return PathsSettingsComponent.GlueFilePath;

				case FileId.GlfMakeConfig:
					return PathsSettingsComponent.GlfMakeConfigFilePath;

				case FileId.GlitchConfig:
					return PathsSettingsComponent.GlitchConfigFilePath;

				case FileId.EngineConfig:
					return PathsSettingsComponent.EngineConfigFilePath;

				case FileId.IosBundleDataPath:
					return PathsSettingsComponent.IosBundleDataPath;

				default:
					return "";
			}
		}

		protected String GetExtension(FileId id)
		{
			// The extension follows the configured path, so a path ending in ".plist" yields
			// ".plist".
			return System.IO.Path.GetExtension(GetFilePath(id));
		}
	}
}
