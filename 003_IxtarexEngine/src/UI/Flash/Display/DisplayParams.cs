/*
 * Carries the state handed down a display traversal: transform, color transform, blend mode, a
 * matrix-changed flag, the display mode and the callback list. Because it is a struct, each call
 * gets its own copy, but all copies refer to the same callback list, so entries added anywhere
 * collect in one place.
 */
using Ixtarex.Engine.UI.Flash.Geom;
using System.Collections.Generic;

namespace Ixtarex.Engine.UI.Flash.Display
{
    internal struct DisplayParams
    {
        public Matrix matrix;
        public ColorTransform colorTransform;
        public BlendMode blendMode;
        public bool matrixHasChanged;
        public DisplayMode displayMode;
        public List<DisplayCallback> displayCallbackList;

        internal DisplayParams(Matrix matrix, ColorTransform colorTransform, BlendMode blendMode, bool matrixHasChanged,
            List<DisplayCallback> displayCallbackList = null, DisplayMode displayMode = DisplayMode.Normal)
        {
            this.matrix = matrix;
            this.colorTransform = colorTransform;
            this.blendMode = blendMode;
            this.matrixHasChanged = matrixHasChanged;
            this.displayMode = displayMode;
            this.displayCallbackList = displayCallbackList;
        }
    }
}
