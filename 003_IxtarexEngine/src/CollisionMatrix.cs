/*
 * Holds a symmetric 16×16 table of which collision layers collide. Each layer has one row, stored
 * as a bit mask in Data, so the pair (A, B) is bit B of Data[A] and is mirrored as bit A of
 * Data[B].
 */
using System;
using Ixtarex.Templates;

namespace Ixtarex.Engine
{
    public class CollisionMatrix
    {
        [TemplateIgnore(false)]
        public Int32[] Data = new Int32[16];

        #region Indexers
        public CollisionMask this[CollisionLayer index]
        {
            get
            {
                return (CollisionMask)Data[(Int32)index];
            }
            set
            {
                // Each bit is written through the pair setter so the other row stays mirrored. For
                // example, giving layer 2 the mask 0b101 sets bit 2 of Data[0] and clears bit 2 of
                // Data[1].
                for (Int32 i = 0; i < 16; i++)
                {
                    this[index, (CollisionLayer)i] = ((Int32)value & (1 << i)) != 0;
                }
            }
        }

        public Boolean this[CollisionLayer indexA, CollisionLayer indexB]
        {
            get
            {
                return (Data[(Int32)indexA] & (1 << (Int32)indexB)) != 0;
            }
            set
            {
                if (value)
                {
                    Data[(Int32)indexA] |= (1 << (Int32)indexB);
                    Data[(Int32)indexB] |= (1 << (Int32)indexA);
                }
                else
                {
                    Data[(Int32)indexA] &= ~(1 << (Int32)indexB);
                    Data[(Int32)indexB] &= ~(1 << (Int32)indexA);
                }
            }
        }
        #endregion
    }
}
