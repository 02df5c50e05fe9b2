/*
 * Holds a list of additional layer names on a game-definition component. The list starts empty,
 * and the constructor adds nothing to it.
 */
using System.Collections.Generic;
using Ixtarex.Aspects;


namespace Ixtarex.Engine
{
    [Component("Game Definition/Template Layers Definition", true)]
    [KeepInHeadlessMode(true)]
    public class TemplateLayersComponent : Component
    {

        public List<string> AdditionalLayerNames { get; set; } = new List<string>();

        public TemplateLayersComponent() :
            base()
        {
        }
    }
}
