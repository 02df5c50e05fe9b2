using System;
using System.Collections.Generic;

namespace Ixtarex.Engine
{
    /// <summary>
    /// Immediate debug drawing: lines queued during a frame are what the renderer draws over the
    /// scene; the queue empties once the editor overlay layer has been rendered, so a shape shows
    /// for as long as it is drawn each frame.
    /// </summary>
    public static class DrawDebug
    {
        public struct Line
        {
            public Vector3 Begin;
            public Vector3 End;
            public Color Color;
        }

        static readonly List<Line> lines = new List<Line>();

        static DrawDebug()
        {
            World.OnEndRenderLayer += renderLayer => {
                if (renderLayer == (int)World.RenderLayer.EditorOverlay)
                    lock (lines)
                        lines.Clear();
            };
        }

        /// <summary>
        /// The lines queued for the frame being rendered.
        /// </summary>
        public static Line[] Lines
        {
            get { lock (lines) return lines.ToArray(); }
        }

        public static void DrawLine(Vector3 begin, Vector3 end, Color color)
        {
            lock (lines)
                lines.Add(new Line { Begin = begin, End = end, Color = color });
        }

        /// <summary>
        /// The twelve edges of the axis-aligned box between the two corners.
        /// </summary>
        public static void DrawAABB(Vector3 min, Vector3 max, Color color)
        {
            Func<int, Vector3> corner = i => new Vector3((i & 1) != 0 ? max.X : min.X, (i & 2) != 0 ? max.Y : min.Y, (i & 4) != 0 ? max.Z : min.Z);
            for (int i = 0; i < 8; i++)
                for (int axis = 1; axis < 8; axis <<= 1)
                    if ((i & axis) == 0)
                        DrawLine(corner(i), corner(i | axis), color);
        }
    }
}
