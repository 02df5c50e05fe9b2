using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixtarex.Templates;

namespace Ixtarex.Engine
{
	public partial class World
	{
		string name;

		/// <summary>
		/// The world's name in the logs; its root's name unless one is given.
		/// </summary>
		public string Name
		{
			get { return name ?? Root?.Name; }
			set { name = value; }
		}

		/// <summary>
		/// Builds an object in this world from the template (an empty object for none). Without a
		/// name, one is taken from sourceName, the file the template was read from.
		/// </summary>
		public GameObject CreateObject(TObject template = null, string name = null, Vector3? position = null, Quaternion? rotation = null,
		                               CreateOptions options = CreateOptions.None, GameObject parent = null, string sourceName = null)
		{
			NameFromSource(ref name, ref options, sourceName);
			return GameObject.Create(this, template, default(IntPtr), parent, name, position, rotation, options);
		}

		public Task<GameObject> CreateObjectAsync(TObject template = null, string name = null, Vector3? position = null, Quaternion? rotation = null,
		                                          CreateOptions options = CreateOptions.None, GameObject parent = null, string sourceName = null,
		                                          CancellationToken cancellationToken = default(CancellationToken))
		{
			NameFromSource(ref name, ref options, sourceName);
			return GameObject.CreateAsync(this, template, default(IntPtr), parent, name, position, rotation, options, null, cancellationToken);
		}

		static void NameFromSource(ref string name, ref CreateOptions options, string sourceName)
		{
			if(name == null && !string.IsNullOrEmpty(sourceName))
			{
				name = Path.GetFileNameWithoutExtension(sourceName);
				options |= CreateOptions.RenameDuplicate;
			}
		}

		/// <summary>
		/// Reads a template file, leaving out the layers this world excludes.
		/// </summary>
		internal TObject LoadTemplateObject(string path)
		{
			return TObject.FromFile(path, LayersToExclude().ToList());
		}

		internal TObject CreateTemplateObjectFromStream(Stream stream, string sourceName)
		{
			return TObject.FromStream(stream, sourceName, LayersToExclude().ToList());
		}

		/// <summary>
		/// Reads the template file on the loading threads.
		/// </summary>
		public Task<TObject> LoadTemplateObjectAsync(string path)
		{
			return RunTask(() => LoadTemplateObject(path));
		}

		public Task<TObject> CreateTemplateObjectFromStreamAsync(Stream stream, string sourceName)
		{
			return RunTask(() => CreateTemplateObjectFromStream(stream, sourceName));
		}
	}
}
