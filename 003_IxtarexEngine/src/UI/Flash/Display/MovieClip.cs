/*
 * Timeline-driven sprite that tracks a current frame in its movie definition, moves on one frame
 * per Advance while playing, and runs scripts stored by frame index. Jumps go through GotoFrame,
 * which rebuilds the display list and then leaves the clip stopped. Going back, it undoes frames
 * in reverse; going forward, it replays the frames in between. The script of the frame being left
 * is deferred, and the target frame's script becomes pending. Both run only from Advance, never
 * from inside a goto. Labels resolve to frame indices through the definition's lookup tables.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Ixtarex.Engine.UI.Flash.Geom;

namespace Ixtarex.Engine.UI.Flash.Display
{
    public class MovieClip : Sprite
    {
        /// <summary>
        /// Holds the script that was pending when a goto happened. Advance runs it first and then
        /// clears it.
        /// </summary>
        private FrameScript gotoFrameScript = null;
        /// <summary>
        /// Holds the script for the frame just entered. The next Advance runs it once and clears
        /// it.
        /// </summary>
        private FrameScript currentFrameScript = null;

        [Category("MovieClip")]
        public int CurrentFrame { get; internal set; }

        [Category("MovieClip")]
        public int TotalFrames { get; internal set; }

        [Category("MovieClip")]
        public string CurrentFrameLabel => GetCurrentFrameLabel();

        [Category("MovieClip")]
        public string CurrentLabel => GetCurrentLabel();


        [Category("MovieClip")]
        public FrameLabel[] CurrentLabels
        {
            get
            {
                if (MovieDef == null)
                {
                    return null;
                }

                return MovieDef.Labels;
            }
        }

        [Category("MovieClip")]
        public bool IsPlaying { get; internal set; }

        public MovieClip(MovieClipDefinition movieDef = null)
            : base(movieDef)
        {
            IsPlaying = true;
            FrameScripts = new Dictionary<int, FrameScript>();
            // The base constructor has already resolved MovieDef, possibly by class name, and
            // executed frame 0. CurrentFrame therefore starts at 0 with that frame's children in
            // place.
            TotalFrames = MovieDef != null ? MovieDef.FrameCount : 0;
        }

        public void GotoAndPlay(int frame)
        {
            // A successful GotoFrame leaves the clip stopped, so playing is switched back on here.
            // An out-of-range jump leaves it stopped.
            if (GotoFrame(frame))
            {
                IsPlaying = true;
            }
        }

        public void GotoAndPlay(string label)
        {
            // An unknown label resolves to -1, which GotoFrame rejects as out of range, so the
            // clip stops.
            if (GotoFrame(GetFrameIndex(label)))
            {
                IsPlaying = true;
            }
        }

        public void GotoAndStop(int frame)
        {
            // The clip stops even when the jump fails.
            GotoFrame(frame);
            IsPlaying = false;
        }

        public void GotoAndStop(string label)
        {
            GotoFrame(GetFrameIndex(label));
            IsPlaying = false;
        }


        public void NextFrame()
        {
            // On the last frame the target equals FrameCount, which GotoFrame rejects, so the clip
            // only stops.
            if (CurrentFrame < MovieDef.FrameCount)
            {
                GotoAndStop(CurrentFrame + 1);
            }
        }

        public void PrevFrame()
        {
            if (CurrentFrame > 0)
            {
                GotoAndStop(CurrentFrame - 1);
            }
        }

        public void Play()
        {
            IsPlaying = true;
        }

        public void Stop()
        {
            IsPlaying = false;
        }

        public static void StopScript(MovieClip movie)
        {
            movie.Stop();
        }

        public void AddFrameScript(int frame, FrameScript frameScript)
        {
            if (FrameScripts == null)
            {
                FrameScripts = new Dictionary<int, FrameScript>();
            }

            // Replaces any existing script for the frame, so duplicates never throw here.
            RemoveFrameScript(frame);

            FrameScripts.Add(frame, frameScript);


            // A script added for the frame already showing becomes pending and runs on the next
            // Advance.
            if (frame == CurrentFrame)
            {
                SetFrameScript(frame);
            }
        }

        public void AddFrameScript(string label, FrameScript frameScript)
        {
            // An unknown label stores the script under frame -1, which neither a goto nor Advance
            // ever reaches.
            AddFrameScript(GetFrameIndex(label), frameScript);
        }

        public void AddFrameScripts(Dictionary<string, FrameScript> scripts)
        {
            if (FrameScripts == null)
            {
                FrameScripts = new Dictionary<int, FrameScript>();
            }

            foreach (var data in scripts)
            {
                // A later script for the same frame replaces an earlier one. That includes two
                // labels that are both unknown, since each resolves to -1.
                AddFrameScript(GetFrameIndex(data.Key), data.Value);
            }
        }

        public void RemoveFrameScript(int frame)
        {
            // Only the stored entry is dropped. A script already pending for the current frame
            // still runs on the next Advance.
            if (FrameScripts != null)
            {
                if (FrameScripts.ContainsKey(frame))
                {
                    FrameScripts.Remove(frame);
                }
            }
        }

        public int GetFrameIndex(string label)
        {
            // Returns -1 when there is no definition or the label has no exact match.
            if (LabelToFrame != null)
            {
                if (LabelToFrame.TryGetValue(label, out int frame))
                {
                    return frame;
                }
            }

            return -1;
        }

        Dictionary<int, string> FrameToLabel
        {
            get
            {
                if (MovieDef == null)
                {
                    return null;
                }

                return MovieDef.FrameToLabel;
            }
        }

        Dictionary<string, int> LabelToFrame
        {
            get
            {
                if (MovieDef == null)
                {
                    return null;
                }

                return MovieDef.LabelToFrame;
            }
        }

        Dictionary<int, FrameScript> FrameScripts { get; set; }

        internal bool GotoFrame(int targetFrame)
        {
            if (MovieDef == null)
            {
                return false;
            }

            // Out-of-range targets, including -1 from an unknown label, stop the clip and report
            // failure without touching the display list.
            if (targetFrame >= MovieDef.FrameCount || targetFrame < 0)
            {
                IsPlaying = false;
                return false;
            }

            // Jumping to the frame already shown stops the clip but does not re-run tags or change
            // the pending script.
            if (targetFrame == CurrentFrame)
            {
                IsPlaying = false;
                return true;
            }

            // The pending script of the frame being left moves to the deferred slot. Advance runs
            // it before the target frame's script.
            gotoFrameScript = currentFrameScript;
            currentFrameScript = null;

            // Example, going back from frame 5 to frame 2: frames 5, 4 and 3 are undone in that
            // order, then frame 2's tags run again. Objects that still match their place tags are
            // moved rather than recreated.
            if (targetFrame < CurrentFrame)
            {
                // If going back in time, need to reverse the actions taken
                // since the last controlled frame.
                for (int frame = CurrentFrame; frame > targetFrame; frame--)
                {
                    ExecuteFrameTagsReverse(frame);
                }

                // Start at the beginning and run the list of tags forwards for the needed
                // controlled frames.
                ExecuteFrameTags(targetFrame);
            }
            else if (targetFrame > CurrentFrame)
            {
                // If going forward in time, just play the timeline forward with the new
                // state.
                for (int frame = CurrentFrame + 1; frame < targetFrame; frame++)
                {
                    // Example, going forward from frame 2 to frame 5: frames 3 and 4 run
                    // state-only, then frame 5 runs in full.
                    ExecuteFrameTags(frame, true);
                }

                ExecuteFrameTags(targetFrame);
            }

            SetFrameScript(targetFrame);

            CurrentFrame = targetFrame;
            // Every successful goto ends stopped. GotoAndPlay turns playing back on afterwards.
            IsPlaying = false;

            return true;
        }

        internal string GetCurrentFrameLabel()
        {
            if (FrameToLabel == null)
            {
                return null;
            }

            string result = null;
            // Returns a label only when one sits exactly on the current frame; otherwise null.
            FrameToLabel.TryGetValue(CurrentFrame, out result);
            return result;
        }

        internal string GetCurrentLabel()
        {
            FrameLabel[] flabels = CurrentLabels;
            if (flabels == null || flabels.Length == 0)
            {
                return null;
            }

            // With labels ordered by frame, the scan finds the first label past the current frame
            // and steps back one. Example: labels at frames 0 and 10 give the first label for
            // frame 5 and the second for frame 12. If the first label starts at frame 3, frame 1
            // gives null.
            int i = 0;
            for (; i < flabels.Length; i++)
            {
                if (CurrentFrame < flabels[i].frame)
                {
                    break;
                }
            }


            i = Math.Min(i - 1, flabels.Length - 1);

            if (i < 0)
                return null;

            return flabels[i].name;
        }

        internal void SetFrameScript(int frame)
        {
            if (FrameScripts != null)
            {
                // TryGetValue writes null when the frame has no script, which clears any script
                // left pending from another frame.
                FrameScripts.TryGetValue(frame, out currentFrameScript);
            }
        }

        public override void Advance(ref TimeSpan dt)
        {
            // A hidden clip does not advance at all, not even its deferred script or the base
            // advance.
            if (!Visible)
                return;

            // Always execute delayed goto frames
            if (gotoFrameScript != null)
            {
                gotoFrameScript(this);
                gotoFrameScript = null;
            }

            // Don't do anything if paused
            if (IsPlaying && MovieDef != null)
            {
                int oldFrame = CurrentFrame;
                CurrentFrame++;
                // If at the end wrap to beginning
                if (CurrentFrame >= MovieDef.FrameCount)
                {
                    CurrentFrame = 0;
                }

                // When a clip with several frames wraps back to frame 0, playlist-added children
                // are removed before frame 0's tags rebuild them. The loop runs from the end so
                // removals do not shift indices still to be visited. A one-frame clip goes from 0
                // to 0, so nothing changes and no tags re-run.
                if (CurrentFrame != oldFrame)
                {
                    if (CurrentFrame == 0 && MovieDef.FrameCount > 1)
                    {
                        // Remove all child objects added by the playlist.
                        for (int index = Children.Length - 1; index >= 0; index--)
                        {
                            if (Children[index].AddedByPlaylist == true)
                            {
                                RemoveChildAt(index);
                            }
                        }
                    }

                    ExecuteFrameTags(CurrentFrame);
                    SetFrameScript(CurrentFrame);
                }
            }

            // Each frame script is cleared, then runs once, so a stopped clip does not repeat it
            // on every tick.
            if (currentFrameScript != null)
            {
                // The field is cleared before the call. A script that jumps frames therefore keeps
                // the new frame's script, which GotoFrame has just made pending.
                FrameScript script = currentFrameScript;
                currentFrameScript = null;
                script(this);
            }

            base.Advance(ref dt);
        }
    }
}
