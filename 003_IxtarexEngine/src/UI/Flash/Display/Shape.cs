/*
 * Leaf display object for a static shape from a SWF definition. Rendering, point hit tests and
 * bounds all go to the SWF file using the shape's character ID. It either queues a display
 * callback or renders at once, depending on whether a callback list is being collected.
 */
using Ixtarex.Engine.UI.Flash.Geom;

#pragma warning disable 108, 114, 109, 162, 219

namespace Ixtarex.Engine.UI.Flash.Display
{
    public class Shape : DisplayObject
    {
        /// <summary>
        /// The definition is required: display, hit testing and bounds all read it without a null
        /// check.
        /// </summary>
        public Shape(ShapeCharacterDefinition shapeDef)
        {
            ShapeDef = shapeDef;
        }

        internal ShapeCharacterDefinition ShapeDef { get; set; }

        internal override void DoDisplay(DisplayParams displayParams)
        {
            if (displayParams.displayCallbackList != null)
            {
                displayParams.displayCallbackList.Add(new DisplayCallback(this, displayParams));
            }
            else
            {
                var data = new RenderShapeData();
                data.matrix = displayParams.matrix;
                data.colorTransform = displayParams.colorTransform;
                data.characterID = ShapeDef.CharacterID;
                ShapeDef.SwfFile.Render(data);
            }
        }

        internal override DisplayObject GetTopMost(Vector2 localPos)
        {
            if (ShapeDef.PointTestLocal(localPos.X, localPos.Y))
            {
                return this;
            }

            return null;
        }

        public override Rectangle UpdateLocalBounds()
        {
            return ShapeDef.SwfFile.GetBound(ShapeDef.CharacterID);
        }
    }
}
