/*
 * Turns elapsed time into a count of fixed DeltaTime steps to run. Update adds the time and
 * returns the whole steps that are due but not yet counted, capped at MaxFramesPerUpdate.
 */
using System;

namespace Ixtarex.Util
{
    public class FrameRegulator
    {
        public float DeltaTime
        {
            get { return deltaTime; }
            set
            {
                if ( deltaTime != value )
                {
                    if ( value <= 0.0f )
                        throw new ArgumentOutOfRangeException();

                    deltaTime = value;
                    // TotalFrames was counted in the old step length and would no longer match
                    // TotalTime, so both counters restart; assigning the current value keeps them.
                    Reset();
                }
            }
        }
        public float FrameRate
        {
            get { return 1.0f / DeltaTime; }
            set
            {
                if ( value <= 0.0f )
                    throw new ArgumentOutOfRangeException();

                DeltaTime = ( 1.0f / value );
            }
        }
        public int TotalFrames { get; private set; }
        public float TotalTime { get; private set; }
        public int MaxFramesPerUpdate { get; set; } = 4;

        public void Reset()
        {
            TotalFrames = 0;
            TotalTime = 0.0f;
        }
        public int Update( float deltaTime )
        {
            TotalTime += deltaTime;

            // For example, with DeltaTime 0.05, TotalTime 0.12 and TotalFrames 0 this gives 2; a
            // later Update(0.04) gives (0.16 - 0.10) / 0.05 = 1.2, truncated to 1.
            var expectedCount = (int) ( ( TotalTime - TotalFrames * DeltaTime ) / DeltaTime );
            TotalFrames += expectedCount;

            if ( expectedCount > MaxFramesPerUpdate )
            {
                // Past the cap the backlog is dropped, not run later: 10 due steps with the
                // default cap return 4, and both counters restart at zero.
                expectedCount = MaxFramesPerUpdate;
                Reset();
            }

            return expectedCount;
        }

        float deltaTime = 0.05f; /* 20 frames per second by default */
    }
}
