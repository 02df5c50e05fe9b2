using System.Collections.Generic;
using System.Linq;
using Ixtarex.Util;
using Ixtarex.Engine.Templates;

namespace Ixtarex.Engine
{
    /// <summary>
    /// A timeline: actor groups whose tracks set properties from keyframes, and named clips that
    /// cover parts of it.
    /// </summary>
    public class Cinematic
    {
        public float TimeBegin;
        public float TimeEnd;
        public List<Clip> Clips = new List<Clip>();
        public List<ActorGroup> ActorGroups = new List<ActorGroup>();
        public CinematicComponent Owner;

        public IEnumerable<Track> AllTracks
        {
            get { return ActorGroups.SelectMany(g => g.Tracks); }
        }
    }

    public class Clip
    {
        public string Name;
        public float TimeBegin;
        public float TimeEnd;
    }

    /// <summary>
    /// The tracks that animate one game object. GameObjectPath is "__self__" for the cinematic's
    /// own object, otherwise a path from it.
    /// </summary>
    public class ActorGroup
    {
        public ActorGroup(Cinematic cinematic, GameObject gameObject)
        {
            Cinematic = cinematic;
            GameObject = gameObject;
        }

        public Cinematic Cinematic { get; private set; }
        public GameObject GameObject { get; set; }
        public string GameObjectPath { get; set; }
        public List<Track> Tracks = new List<Track>();

        /// <summary>
        /// Finds the game object from its path; false when it is not found.
        /// </summary>
        public bool ResolveGameObject(GameObject owner)
        {
            GameObject = GameObjectPath == CinematicConverter.__SELF__ ? owner : owner.FindObject(GameObjectPath);
            return GameObject != null;
        }

        public void Play(float time)
        {
            foreach (var track in Tracks)
                track.Play(time);
        }
    }

    /// <summary>
    /// The keyframes of one property of the actor (or of a member of that property's value).
    /// </summary>
    public class Track
    {
        public Track(ActorGroup actorGroup)
        {
            ActorGroup = actorGroup;
        }

        public ActorGroup ActorGroup { get; private set; }
        public string PropertyPath { get; set; }
        public string SubPropertyPath { get; set; }
        public PropertyReference Property { get; private set; }
        public PropertyReference SubProperty { get; private set; }

        /// <summary>
        /// Kept in order of TimeBegin.
        /// </summary>
        public List<Keyframe> Keyframes = new List<Keyframe>();

        /// <summary>
        /// Places the keyframe at the given time; with replace, a keyframe already at that time
        /// is taken out.
        /// </summary>
        public void InsertKeyframe(Keyframe keyframe, float time, bool replace)
        {
            keyframe.TimeBegin = time;
            if (replace)
                Keyframes.RemoveAll(k => k.TimeBegin == time);
            int index = Keyframes.FindIndex(k => k.TimeBegin > time);
            Keyframes.Insert(index < 0 ? Keyframes.Count : index, keyframe);
        }

        /// <summary>
        /// Resolves the property paths on the actor; false when the property is not found.
        /// </summary>
        public bool CreatePropertyReferences()
        {
            Property = CinematicConverter.CreatePropertyReferences(ActorGroup.GameObject, PropertyPath);
            SubProperty = string.IsNullOrEmpty(SubPropertyPath) ? null : CinematicConverter.CreatePropertyReferences(ActorGroup.GameObject, SubPropertyPath);
            return Property != null;
        }

        /// <summary>
        /// Sets the property to the value of the keyframe in effect at the time (none before the
        /// first keyframe), and tells a playable target how far into that keyframe the time is.
        /// </summary>
        public void Play(float time)
        {
            int index = Keyframes.FindLastIndex(k => k.TimeBegin <= time);
            if (index < 0)
                return;
            var keyframe = Keyframes[index];
            (SubProperty ?? Property).SetValue(keyframe.Evaluate(time, index + 1 < Keyframes.Count ? Keyframes[index + 1] : null));
            (Property.Instance as ICinematicPlayable)?.Play(time, time - keyframe.TimeBegin);
        }
    }

    public enum KeyframeInterpolationMode
    {
        Constant,
        Linear,
        Bezier,
    }

    /// <summary>
    /// A value that holds from its time until the next keyframe. A clip keyframe starts a clip of
    /// the target (its value names the clip).
    /// </summary>
    public class Keyframe
    {
        public Keyframe(Track track, float timeBegin, object value, bool isClip = false)
        {
            Track = track;
            TimeBegin = timeBegin;
            Value = value;
            IsClip = isClip;
        }

        public Track Track { get; private set; }
        public float TimeBegin { get; set; }
        public object Value { get; set; }
        public bool IsClip { get; set; }

        public virtual object Evaluate(float time, Keyframe next)
        {
            return Value;
        }
    }

    /// <summary>
    /// A keyframe whose value moves towards the next keyframe's: linearly, or along a curve whose
    /// tangents are (time, value) offsets. Values other than numbers, vectors and colours hold.
    /// </summary>
    public class KeyframeInterpolable : Keyframe
    {
        public KeyframeInterpolable(Track track, float timeBegin, object value) : base(track, timeBegin, value) { }

        public KeyframeInterpolationMode InterpolationMode { get; set; }
        public Vector2 InTangent { get; set; }
        public Vector2 OutTangent { get; set; }

        public override object Evaluate(float time, Keyframe next)
        {
            if (next == null || InterpolationMode == KeyframeInterpolationMode.Constant || next.TimeBegin <= TimeBegin)
                return Value;
            float f = (time - TimeBegin) / (next.TimeBegin - TimeBegin);
            if (InterpolationMode == KeyframeInterpolationMode.Bezier && Value is float && next.Value is float)
                return Bezier((float)Value, (float)next.Value, (next as KeyframeInterpolable)?.InTangent ?? Vector2.Zero, next.TimeBegin, time);
            if (Value is float && next.Value is float)
                return GameMath.Lerp((float)Value, (float)next.Value, f);
            if (Value is Vector2 && next.Value is Vector2)
                return GameMath.Lerp((Vector2)Value, (Vector2)next.Value, f);
            if (Value is Vector3 && next.Value is Vector3)
                return GameMath.Lerp((Vector3)Value, (Vector3)next.Value, f);
            if (Value is Color && next.Value is Color)
                return Color.Mix((Color)Value, (Color)next.Value, f);
            return Value;
        }

        /// <summary>
        /// The value of the cubic curve from (TimeBegin, from) to (timeEnd, to), with control
        /// points at the start plus OutTangent and the end plus inTangent, where its time is the
        /// given one (found by bisection; the curve's time must rise).
        /// </summary>
        float Bezier(float from, float to, Vector2 inTangent, float timeEnd, float time)
        {
            Vector2 p0 = new Vector2(TimeBegin, from), p1 = p0 + OutTangent, p3 = new Vector2(timeEnd, to), p2 = p3 + inTangent;
            float lo = 0, hi = 1, s = 0.5f;
            Vector2 point = p0;
            for (int i = 0; i < 32; i++)
            {
                s = (lo + hi) / 2;
                float r = 1 - s;
                point = r * r * r * p0 + 3 * r * r * s * p1 + 3 * r * s * s * p2 + s * s * s * p3;
                if (point.X < time) lo = s; else hi = s;
            }
            return point.Y;
        }
    }
}
