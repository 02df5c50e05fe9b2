/*
 * Pairs a display object with the DisplayParams to draw it with, so rendering can be recorded in a
 * list and replayed later.
 */
namespace Ixtarex.Engine.UI.Flash.Display
{
    internal struct DisplayCallback
    {
        public DisplayObject displayObject;
        public DisplayParams displayParams;

        internal DisplayCallback(DisplayObject displayObject, DisplayParams displayParams)
        {
            this.displayObject = displayObject;
            this.displayParams = displayParams;
        }
    }
}
