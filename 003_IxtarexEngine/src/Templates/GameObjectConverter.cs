/*
 * Creates GameObjects from template nodes. Each object is either empty or built from a COLLADA
 * scene node supplied by ColladaDatabase. The context supplies the World, CreateOptions, the
 * InhibitCollada and ReloadCollada flags and ExistingRoot. InhibitCollada swaps COLLADA-backed
 * nodes for bare ones before the base conversion. ReloadCollada rebinds existing objects to fresh
 * scene nodes and relinks the children of the existing root. A scene node obtained with
 * releaseNode set is released in a finally block, even when creation throws.
 */
using System;
using Ixtarex.Templates;

namespace Ixtarex.Engine.Templates
{
	internal class GameObjectConverter : DefaultConverter
	{
		public GameObjectConverter() : base(typeof(GameObject))
		{
		}

		protected override object CreateInstance(Type targetType, TNode sourceNode, TemplateContext context)
		{
			// The "World" entry may be null. Nested objects then use the parent's World; a
			// top-level object needs the entry.
			World world = (World)context["World"];
			GameObject instance = context.PeekInstance() as GameObject;
			GameObject result;
			
			bool releaseNode = false;
			IntPtr node = ColladaDatabase.GetGameObjectSceneNode(targetType, sourceNode, context, out releaseNode);
			try
			{
				// A nested object, one with a GameObject parent on the stack, is always created
				// with SuspendCreate. A top-level object uses the context's CreateOptions, or the
				// default when none is given.
				if (instance != null)
				{
					result = node == IntPtr.Zero
						? (world ?? instance.World).CreateObject(null, sourceNode.Name.Name, null, null, CreateOptions.SuspendCreate, null) // normal case
						: (world ?? instance.World).CreateObjectFromSceneNode(node, sourceNode.Name.Name, CreateOptions.SuspendCreate);	   // collada
				}
				else
				{
					CreateOptions options = context["CreateOptions"] != null ? (CreateOptions)context["CreateOptions"] : default(CreateOptions);
					result = node == IntPtr.Zero
						? world.CreateObject(null, sourceNode.Name.Name, null, null, options, null)				// normal case
						: world.CreateObjectFromSceneNode(node, sourceNode.Name.Name, options);					// collada case

				}
			}
			finally
			{
				if (releaseNode)
					ColladaDatabase.ReleaseScene(node);
			}
			return result;
		}
		
		protected override void BindInstance(object instance, TNode sourceNode, TemplateContext context)
		{
			object flag = context["ReloadCollada"];
			if (flag != null && (bool)flag)
			{
				GameObject gameObject = (GameObject)instance;
				bool releaseNode = false;
				IntPtr node = ColladaDatabase.GetGameObjectSceneNode(instance.GetType(), sourceNode, context, out releaseNode);

				try
				{
					if (node != IntPtr.Zero)
						gameObject.BindToSceneNode(node);
				}
				finally
				{
					if (releaseNode)
						ColladaDatabase.ReleaseScene(node);
				}
			}
		}

		/// <summary>
		/// This is true for a COLLADA root node, or for a FileNotFound placeholder from
		/// ErrorHandler whose SourceName contains ".bdae".
		/// </summary>
		private bool IsColladaTemplate(TNode sourceNode)
		{
			TObject tobject = sourceNode as TObject;
			if (tobject == null)
				return false;
			if (ColladaDatabase.IsColladaRoot(tobject))
				return true;
			if (tobject.GetLoadError() == TemplateExtensions.LoadError.FileNotFound
				&& tobject.SourceName.Contains(".bdae"))
				return true;
			return false;
		}

		public override object ConvertFromTemplate(Type targetType, TNode sourceNode, TemplateContext context)
		{
			object flag = context["InhibitCollada"];
			// The replacement node keeps the name, takes ExtendedType as its declared type and
			// takes the source name of its last base. It has no children.
			if(flag != null && (bool)flag && IsColladaTemplate(sourceNode))
				sourceNode = new TObject(sourceNode.Name)
                {
                    DeclaredType = sourceNode.ExtendedType,
                    SourceName = sourceNode.LastBase().SourceName
				};
			object obj = base.ConvertFromTemplate(targetType, sourceNode, context);
			object reloadColladaFlag = context["ReloadCollada"];
			// Native parents are relinked only when the converted object is the context's
			// ExistingRoot, and then for all of its children.
			if (reloadColladaFlag != null && (bool)reloadColladaFlag && obj != null && obj == context["ExistingRoot"])
			{
				foreach (GameObject child in ((GameObject)obj).AllChildren)
					child.RelinkNativeParent();
			}
			return obj;
		}

		public override object GetNodeValue(object instance, TName name)
		{
			object value = base.GetNodeValue(instance, name);
			// In the editor, an index name with no value is looked up by name from the world's
			// root object.
			if (value == null && MainLoop.IsEditor && name.Type == TNameType.Index && instance is GameObject)
				return ((GameObject)instance).World.Root.FindObject(name.Name);
			return value;
		}
	}
}
