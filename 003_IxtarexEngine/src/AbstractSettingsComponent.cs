/*
 * Declares an abstract settings component that is kept in headless mode and marks exportable
 * properties with a nested attribute carrying file type, file id and keys. GetProperties reflects
 * over the runtime type to collect the marked properties. Fast-access calls carry a token and a
 * level: level 0 refers to this class, and higher levels are passed to the base with the level
 * lowered by one. FastTokenAccess resolves keys through a static dictionary and falls back to
 * Component one level further up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Ixtarex.Aspects;

namespace Ixtarex.Engine
{
	[Component("Settings/Abstract Settings", exposed: true)]
	[KeepInHeadlessMode(true)]
	public abstract class AbstractSettingsComponent : Component, IFastAccess
	{
		/// <summary>
		/// Marks a property for export; the single-key constructor wraps the key in a one-element
		/// array, so Keys is always a sequence.
		/// </summary>
		protected class ExportSettingsAttribute : Attribute
		{
			public ExporterSettingsComponent.FileType FileType { get; }

			public ExporterSettingsComponent.FileId FileId { get; }

			public IEnumerable<string> Keys { get; }

			public ExportSettingsAttribute(ExporterSettingsComponent.FileType fileType, ExporterSettingsComponent.FileId fileId, string[] keys)
			{
				FileType = fileType;
				FileId = fileId;
				Keys = keys;
			}

			public ExportSettingsAttribute(ExporterSettingsComponent.FileType fileType, ExporterSettingsComponent.FileId fileId, string key)
			{
				FileType = fileType;
				FileId = fileId;
				Keys = new[] { key };
			}
		}

		/// <summary>
		/// Uses GetType(), so public properties of the derived class are found; the query is lazy
		/// and reflects again on each enumeration.
		/// </summary>
		public IEnumerable<PropertyInfo> GetProperties()
		{
			return from x in GetType().GetProperties()
				   where x.GetCustomAttributes().OfType<ExportSettingsAttribute>().FirstOrDefault() != null
				   select x;
		}

		protected PathsSettingsComponent GetPathsSettingsComponent()
		{
			// Yields null when the owning GameObject has no PathsSettingsComponent.
			return GameObject.AllComponents.OfType<PathsSettingsComponent>().FirstOrDefault();
		}

		void IFastAccess.SetFastValue(int token, int level, object value)
		{
			// For example, level 2 reaches the base with level 1.
			switch (level)
			{
				case 0:
					// The low 24 bits hold the instance token; FastTokenAccess puts the level in
					// the bits above.
					int instanceToken = token & 0xFFFFFF;
					break;
				default:
					base.FastAccess.SetFastValue(token, level - 1, value);
					break;
			}
		}

		object IFastAccess.GetFastValue(int token, int level)
		{
			object value = null;
			switch (level)
			{
				case 0:
					int instanceToken = token & 0xFFFFFF;
					break;
				default:
					return base.FastAccess.GetFastValue(token, level - 1);
			}

			return value;
		}

		/// <summary>
		/// Synchronized on a static method locks the type, which serializes the lazy creation and
		/// the lookup.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		protected static int FastTokenAccess(FastTokenKey fastTokenKey, int level)
		{
			if (_fastTokens == null)
			{
				_fastTokens = new System.Collections.Generic.Dictionary<FastTokenKey, int>();
			}

			if (!_fastTokens.TryGetValue(fastTokenKey, out var fastToken))
			{
				fastToken = Component.FastTokenAccess(fastTokenKey, level + 1);
			}
			else
			{
				// For example, a stored 5 at level 1 becomes 5 | 0x1000000 = 16777221.
				fastToken |= level << 24;
			}

			return fastToken;
		}

		private static System.Collections.Generic.Dictionary<FastTokenKey, int> _fastTokens;
	}
}
