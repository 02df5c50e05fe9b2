/*
 * Container whose children are built from the per-frame tag lists of a movie definition, plus
 * optional drawn graphics. Each frame's tags place, move, replace or remove children by depth.
 * Replaying tags forward rebuilds state. Undoing walks a frame's tags backwards and restores
 * removed or replaced objects from the latest earlier place or replace tag at the same depth. The
 * constructor resolves the definition, by type name if none is given, and runs frame 0 at once.
 * The graphics are created on demand and join drawing, hit testing and bounds alongside the
 * children.
 */
using Ixtarex.Engine.UI.Flash.Geom;

#pragma warning disable 108, 114, 109, 162, 219

namespace Ixtarex.Engine.UI.Flash.Display
{
    public class Sprite : DisplayObjectContainer
    {
        /// <summary>
        /// Created on the first read of Graphics. While it is null, drawing, hit testing and bounds
        /// skip it.
        /// </summary>
        private Graphics graphics = null;

        public Graphics Graphics
        {
            get
            {
                if (graphics == null)
                {
                    graphics = new Graphics(this);
                }

                return graphics;
            }
        }

        public override void Dispose()
        {
            base.Dispose();
            if (graphics != null)
            {
                graphics.Dispose();
                graphics = null;
            }
        }

        public Sprite()
            : this(null)
        {
        }

        public Sprite(MovieClipDefinition movieDef)
            : base()
        {
            // Frame 0 runs in the constructor, so first-frame children exist as soon as the object
            // is built, before any subclass constructor body runs.
            InitializeMovieDef(movieDef);
            ExecuteFrameTags(0, false);
        }

        internal MovieClipDefinition MovieDef { get; set; }

        void InitializeMovieDef(MovieClipDefinition movieDef)
        {
            MovieDef = movieDef;
            // Without an explicit definition, the engine is asked for one by full type name. A
            // definition of another kind yields null, leaving a sprite with no timeline.
            if (MovieDef == null)
            {
                string name = GetType().FullName;
                MovieDef = FlashEngine.Instance.GetDefinition(name) as MovieClipDefinition;
            }
        }

        /// <summary>
        /// Locates one tag as MovieDef.Tags[frame][index].
        /// </summary>
        private struct PlaylistDataPtr
        {
            public int frame;
            public int index;
        };

        protected void ExecuteFrameTags(int frame, bool stateOnly = false)
        {
            // With no definition or no frames there is nothing to do. Otherwise frame must be a
            // valid index into Tags.
            if (MovieDef == null || MovieDef.Tags.Length == 0)
            {
                return;
            }

            var tags = MovieDef.Tags[frame];
            foreach (var tag in tags)
            {
                // State-only and full execution lead to the same place and remove actions, as
                // ExecuteState shows.
                if (stateOnly)
                {
                    ExecuteState(tag);
                }
                else
                {
                    Execute(tag);
                }
            }
        }

        protected void ExecuteFrameTagsReverse(int frame)
        {
            if (MovieDef == null || MovieDef.Tags.Length == 0)
            {
                return;
            }

            var tags = MovieDef.Tags[frame];

            // Tags are undone last to first, the opposite of the order in which they were applied.
            for (int i = tags.Length - 1; i >= 0; i--)
            {
                ExecuteStateReverse(tags[i], frame);
            }
        }

        protected void Execute(PlaylistData tag)
        {
            // Only place and remove tags change the display list; every other tag type is ignored
            // here.
            switch (tag.type)
            {
                case PlaylistData.TagType.PLACE_OBJECT2_TAG:
                    PlaceObjectExecute(tag);
                    break;

                case PlaylistData.TagType.REMOVE_OBJECT_TAG:
                    RemoveDisplayObject(tag.depth, tag.id);
                    break;

                default:
                    break;
            }
        }

        protected void ExecuteState(PlaylistData tag)
        {
            switch (tag.type)
            {
                case PlaylistData.TagType.PLACE_OBJECT2_TAG:
                    PlaceObjectExecute(tag);
                    break;

                case PlaylistData.TagType.REMOVE_OBJECT_TAG:
                    Execute(tag);
                    break;

                default:
                    break;
            }
        }

        protected void ExecuteStateReverse(PlaylistData tag, int frame)
        {
            switch (tag.type)
            {
                case PlaylistData.TagType.PLACE_OBJECT2_TAG:
                    PlaceObjectExecuteStateReverse(tag, frame);
                    break;

                case PlaylistData.TagType.REMOVE_OBJECT_TAG:
                    {
                        // Undoing a removal replays the latest place or replace tag at the same
                        // depth from an earlier frame; if there is none, nothing is restored. The
                        // id passed along is not part of the search key.
                        PlaylistDataPtr PlaylistDataPtr = new PlaylistDataPtr();
                        bool foundTag = FindPreviousReplaceOrAddTag(frame, tag.depth, tag.id, out PlaylistDataPtr);
                        if (foundTag)
                        {
                            ExecuteState(MovieDef.Tags[PlaylistDataPtr.frame][PlaylistDataPtr.index]);
                        }
                    }
                    break;

                default:
                    break;
            }
        }

        void PlaceObjectExecute(PlaylistData tag)
        {
            switch (tag.placeType)
            {
                case PlaylistData.PlaceType.PLACE:
                    // PLACE never replaces. An object already at that depth with the same ID and
                    // name is moved instead of recreated.
                    AddDisplayObject(tag.id,
                                      tag.className,
                                      tag.GetName(),
                                      tag.depth,
                                      false /* don't replace */,
                                      tag.GetMatrix(),
                                      tag.GetColorTransform(),
                                      tag.GetBlendMode(),
                                      tag.ratio,
                                      tag.clipDepth,
                                      false);     // cacheAsBitmap
                    break;

                case PlaylistData.PlaceType.MOVE:
                    // MOVE changes the transform of the object at that depth and keeps the same
                    // object.
                    MoveDisplayObject(tag.depth,
                                      tag.GetMatrix(),
                                      tag.GetColorTransform(),
                                      tag.ratio,
                                      tag.clipDepth);
                    break;

                case PlaylistData.PlaceType.REPLACE:
                    ReplaceDisplayObject(tag.id,
                                          tag.className,
                                          tag.GetName(),
                                          tag.depth,
                                          false /* don't replace */,
                                          tag.GetMatrix(),
                                          tag.GetColorTransform(),
                                          tag.GetBlendMode(),
                                          tag.ratio,
                                          tag.clipDepth);
                    break;

                default:
                    break;
            }
        }

        protected void PlaceObjectExecuteStateReverse(PlaylistData tag, int frame)
        {
            switch (tag.placeType)
            {
                case PlaylistData.PlaceType.PLACE:
                    // Undoing a place removes the object it created.
                    RemoveDisplayObject(tag.depth, tag.id);
                    break;

                case PlaylistData.PlaceType.MOVE:
                    // Undoing a move restores the tag's previous matrix and color transform. Ratio
                    // and clip depth are passed as stored on this tag.
                    MoveDisplayObject(tag.depth,
                                      tag.GetPreviousMatrix(),
                                      tag.GetPreviousColorTransform(),
                                      tag.ratio,
                                      tag.clipDepth);
                    break;

                case PlaylistData.PlaceType.REPLACE:
                    {
                        // Undoing a replace removes the new object, then replays the latest
                        // earlier place or replace at that depth to bring the previous one back.
                        // Example: for a character placed at depth 4 in frame 1 and replaced in
                        // frame 6, undoing frame 6 removes the replacement and re-runs frame 1's
                        // place tag.
                        RemoveDisplayObject(tag.depth, tag.id);
                        PlaylistDataPtr PlaylistDataPtr = new PlaylistDataPtr();
                        bool foundReplacePlace = FindPreviousReplaceOrAddTag(frame, tag.depth, -1, out PlaylistDataPtr);
                        if (foundReplacePlace)
                        {
                            ExecuteState(MovieDef.Tags[PlaylistDataPtr.frame][PlaylistDataPtr.index]);
                        }
                        break;
                    }

                default:
                    break;
            }
        }

        bool FindPreviousReplaceOrAddTag(int frame, int depth, int id, out PlaylistDataPtr result)
        {
            // Packs depth and id into one key, with depth in the high 16 bits and id in the low
            // 16; the tags' keys always hold id -1, so the key does too. Example: depth 3 gives
            // 0x0003FFFF. Values beyond 16 bits are truncated, so distinct depths can collide.
            int lookingFor = ((depth & 0xffff) << 16) | (-1 & 0xffff);
            // Searches only frames before the given one, newest first, and returns the first
            // match, so the most recent earlier tag wins.
            for (int i = frame - 1; i >= 0; i--)
            {
                PlaylistData[] tags = MovieDef.Tags[i];
                // need to go over the tags in reverse order as there could be multiple tags at the same depth in the same frame.
                for (int j = tags.Length - 1; j >= 0; j--)
                {
                    if (GetDepthIdOfReplaceOrAddTag(tags[j]) == lookingFor)
                    {
                        result.frame = i;
                        result.index = j;
                        return true;
                    }
                }
            }
            // On failure the pointer is zeroed, so callers must check the return value before
            // using it.
            result = new PlaylistDataPtr();
            return false;
        }

        protected int GetDepthIdOfReplaceOrAddTag(PlaylistData tag)
        {
            // Only PLACE and REPLACE produce a depth key, built the same way as in
            // FindPreviousReplaceOrAddTag; MOVE and other types return -1 instead.
            switch (tag.placeType)
            {
                case PlaylistData.PlaceType.PLACE:
                case PlaylistData.PlaceType.REPLACE:
                    {
                        int id = -1;
                        return ((tag.depth & 0xffff) << 16) | (id & 0xffff);
                    }

                default:
                    return -1;
            }
        }

        protected CharacterDefinition GetCharacterDefinition(int characterID, string className)
        {
            // The SWF file's character ID takes precedence and the engine's class-name lookup is
            // only the fallback. If both fail, the result is null.
            CharacterDefinition def = MovieDef.SwfFile.GetDefinition(characterID);

            if (def == null)
            {
                def = FlashEngine.Instance.GetDefinition(className);
            }

            return def;
        }

        protected void AddDisplayObject(int characterID,
                                        string className,
                                        string name,
                                        int depth,
                                        bool replace,
                                        Matrix? matrix,
                                        ColorTransform? cxform,
                                        BlendMode blendMode,
                                        float ratio,
                                        int clipDepth,
                                        bool cacheAsBitmap)
        {
            CharacterDefinition def = GetCharacterDefinition(characterID, className);

            // Re-running a frame's place tag, for example when a goto returns to that frame, finds
            // the same object still at its depth and only updates its transform.
            DisplayObject displayObject = GetDisplayObjectAtDepth(depth);
            if (displayObject != null && characterID == displayObject.ID && name == displayObject.Name)
            {
                MoveDisplayObject(depth, matrix, cxform, ratio, clipDepth);
                return;
            }

            // A class name wins over the definition: the engine builds the registered class;
            // otherwise the character definition creates the instance.
            DisplayObject display = className != null ? FlashEngine.Instance.CreateDisplayObject(className) : def.CreateInstance();

            display.ID = characterID;
            display.Name = name;
            display.CacheAsBitmap = cacheAsBitmap;
            display.BlendMode = blendMode;
            // Properties are set on the new object before it goes to the container overload that
            // inserts it at the depth.
            AddDisplayObject(display, depth, replace, matrix, cxform, blendMode, ratio, clipDepth);
        }

        protected void ReplaceDisplayObject(int characterID,
                                            string className,
                                            string name,
                                            int depth,
                                            bool replace,
                                            Matrix? matrix,
                                            ColorTransform? cxform,
                                            BlendMode blendMode,
                                            float ratio,
                                            int clipDepth)
        {
            CharacterDefinition def = GetCharacterDefinition(characterID, className);

            // Unlike the place path, a replace always builds a new object, even if an identical
            // one is already at that depth.
            DisplayObject display = className != null ? FlashEngine.Instance.CreateDisplayObject(className) : def.CreateInstance();
            display.ID = characterID;
            display.Name = name;

            ReplaceDisplayObject(display, depth, matrix, cxform, blendMode, ratio, clipDepth);
        }

        internal override void DoDisplay(DisplayParams displayParams)
        {
            // When callbacks are being collected, the children are collected first and the
            // sprite's own graphics are queued after them. In direct mode only the graphics are
            // drawn, and children are not visited here.
            if (displayParams.displayCallbackList != null)
            {
                base.DoDisplay(displayParams);
                if (graphics != null)
                {
                    displayParams.displayCallbackList.Add(new DisplayCallback(this, displayParams));
                }
            }
            else
            {
                if (graphics != null)
                {
                    graphics.DoDisplay(displayParams);
                }
            }
        }

        internal override DisplayObject GetTopMost(Matrix matrix, Line3 ray, bool mask = false)
        {
            if (graphics != null && graphics.LocalBounds.IsValid)
            {
                bool local;
                var localPos = GetLocalPos(matrix, ray, out local);
                // The graphics are tested before the children, and only when the ray yields a
                // local point. A hit returns this sprite; otherwise the container's own search
                // runs.
                if (local && graphics.HitTest(localPos))
                {
                    return this;
                }
            }

            return base.GetTopMost(matrix, ray, mask);
        }

        public override Rectangle UpdateLocalBounds()
        {
            Rectangle rect = base.UpdateLocalBounds();
            // The graphics bounds widen the container's bounds only when they are valid.
            if (graphics != null && graphics.LocalBounds.IsValid)
            {
                rect.Expand(graphics.LocalBounds);
            }

            return rect;
        }
    }
}
