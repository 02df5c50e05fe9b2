/*
 * Creates Components from template nodes by adding them to the GameObject on top of the context's
 * instance stack. When ColladaDatabase supplies a scene node, the component is bound to it. When
 * the ReloadCollada flag is set, existing components are rebound to their current scene node.
 */
using System;
using Ixtarex.Templates;

namespace Ixtarex.Engine.Templates
{
	internal class ComponentConverter : DefaultConverter
	{
		public ComponentConverter() : base(typeof(Component))
		{
		}

		public ComponentConverter(Type type) : base(type)
		{
		}
		
		protected override object CreateInstance(Type targetType, TNode sourceNode, TemplateContext context)
		{
			// A component can only be built while a GameObject is being filled; anything else on
			// the stack throws TemplateException.
			GameObject gameObject = context.PeekInstance() as GameObject;
			if (gameObject == null)
				throw new TemplateException();

			IntPtr node = ColladaDatabase.GetComponentSceneNode(targetType, sourceNode, context);
			Component instance = node != IntPtr.Zero ? (Component)gameObject.AddComponent(targetType, node) : (Component)gameObject.AddComponent(targetType);

			if (instance != null)
				instance.Name = sourceNode.Name.Name;
			return instance;
		}
		
		protected override void BindInstance(object instance, TNode sourceNode, TemplateContext context)
		{
			object flag = context["ReloadCollada"];
			if (flag != null && (bool)flag)
			{
				Component component = (Component)instance;
				IntPtr node = ColladaDatabase.GetComponentSceneNode(instance.GetType(), sourceNode, context);
				if (node != IntPtr.Zero)
				{
					// Only IColladaNodeComponent can rebind. Any other component type with a scene
					// node throws TemplateException.
					if (component is IColladaNodeComponent)
					{
						// The component is disabled while it rebinds, then its previous enabled
						// state is restored.
						bool enabled = component.Enabled;
						component.Enabled = false;
						((IColladaNodeComponent)component).BindToNode(node);
						component.Enabled = enabled;
						return;
					}
					else
						throw new TemplateException("Unable to rebind scene node");
				}
			}
		}
	}
}
