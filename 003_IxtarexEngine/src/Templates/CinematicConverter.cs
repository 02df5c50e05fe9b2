/*
 * Converts a Cinematic to a template tree and back. The tree nests clips and actor groups, and
 * each actor group holds tracks, each with keyframes. On write, game objects and properties in the
 * owner's own hierarchy are stored in a relative form using the __self__ marker; other paths are
 * stored in full. On read, actor groups and tracks keep only the stored path strings, not resolved
 * objects. Keyframes are rebuilt from the type name that KeyframeToTObject writes. ConvertValue
 * narrows numbers read from the template back to float and int.
 */
using Ixtarex.Util;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Globalization;
using Ixtarex.Templates;

namespace Ixtarex.Engine.Templates
{
	internal class CinematicConverter : ITemplateConverter
	{
		public bool CanConvertToTemplate(object sourceInstance)
		{
			return sourceInstance is Cinematic;
		}

		public TNode ConvertToTemplate(object sourceInstance, TemplateContext context)
		{
			Cinematic cinematic = ((Cinematic)sourceInstance);
			// Actor groups whose GameObject has no parent are not written. A track without a
			// SubProperty gets an empty string in place of a sub-property name.
			return new TObject(
				new TValue(CINEMATIC_TIME_BEGIN, cinematic.TimeBegin),
				new TValue(CINEMATIC_TIME_END, cinematic.TimeEnd),
				new TArray(CLIPS,
					(from clip in cinematic.Clips
					select new TObject(
						new TValue(CLIP_NAME, clip.Name),
						new TValue(CLIP_TIME_BEGIN, clip.TimeBegin),
						new TValue(CLIP_TIME_END, clip.TimeEnd)
					)).ToArray()
				),
				new TArray(CINEMATIC_ACTOR_GROUPS,
					(from actorGroup in cinematic.ActorGroups where actorGroup.GameObject.Parent != null
					select new TObject(
						new TValue(ACTOR_GROUP_GAME_OBJECT, GetPath(cinematic.Owner, actorGroup.GameObject)),
						new TArray(ACTOR_GROUP_TRACKS,
							(from track in actorGroup.Tracks
							select new TObject(
								new TValue(TRACK_PROPERTY, GetProperty(cinematic.Owner, track, false)),
								new TValue(TRACK_SUB_PROPERTY, track.SubProperty == null ? "" : GetProperty(cinematic.Owner, track, true)),
								new TArray(TRACK_KEYFRAMES,
									(from kf in track.Keyframes
									select KeyframeToTObject(kf)).ToArray()
								)
							)).ToArray()
						)
					)).ToArray()
				)
			);
		}

		public bool CanConvertFromTemplate(Type targetType, TNode sourceNode)
		{
			return typeof(Cinematic).IsAssignableFrom(targetType);
		}

		public object ConvertFromTemplate(Type targetType, TNode sourceNode, TemplateContext context)
		{
			Cinematic cinematic = new Cinematic();

			// Cinematic and keyframe begin times share the TimeBegin name, so both are read
			// through CINEMATIC_TIME_BEGIN.
			cinematic.TimeBegin = sourceNode.Node(CINEMATIC_TIME_BEGIN).GetValue<float>();
			cinematic.TimeEnd =	sourceNode.Node(CINEMATIC_TIME_END).GetValue<float>();
			
			// Clips and ActorGroups may be absent from the template; EmptyIfNull turns a missing
			// node into an empty sequence.
			foreach (TNode clipNode in sourceNode.Node(CLIPS).EmptyIfNull())
			{
				cinematic.Clips.Add(new Clip() {
					Name = clipNode.Node(CLIP_NAME).GetValue<string>(),
					TimeBegin = clipNode.Node(CLIP_TIME_BEGIN).GetValue<float>(),
					TimeEnd = clipNode.Node(CLIP_TIME_END).GetValue<float>(),
				});
			}		

			foreach (TNode actorGroupNode in sourceNode.Node(CINEMATIC_ACTOR_GROUPS).EmptyIfNull())
			{
				var gameObjectPath = actorGroupNode.Node(ACTOR_GROUP_GAME_OBJECT).GetValue<string>();
				// The group gets null in place of a game object and keeps only the path string,
				// which is __self__ when the object sat in the owner's hierarchy on write.
				ActorGroup ag = new ActorGroup(cinematic, null)
				{
					GameObjectPath = gameObjectPath,
				};
				
				foreach (TNode trackNode in actorGroupNode.Node(ACTOR_GROUP_TRACKS))
				{
					// The property and sub-property are kept as path strings; the sub-property is
					// the empty string when the track had none.
					Track track = new Track(ag)
					{
						PropertyPath = trackNode.Node(TRACK_PROPERTY).GetValue<string>(),
						SubPropertyPath = trackNode.Node(TRACK_SUB_PROPERTY).GetValue<string>()
					};

					foreach (TNode keyframeNode in trackNode.Node(TRACK_KEYFRAMES))
					{
						Keyframe kf = null;

						var type = keyframeNode.Node(TYPE).GetValue<string>();
						var timeBegin = keyframeNode.Node(CINEMATIC_TIME_BEGIN).GetValue<float>();
						// Numbers come back as double or Int64; ConvertValue narrows them to float
						// or int.
						var value = ConvertValue(keyframeNode.Node(KEYFRAME_VALUE) as TValue);
						var isClip = keyframeNode.Node(KEYFRAME_IS_CLIP).GetValue<bool>();

						// The type name is the runtime class name written by KeyframeToTObject.
						// Any other name leaves kf null, and the keyframe is left out.
						switch (type)
						{
							case "Keyframe":
								kf = new Keyframe(track, timeBegin, value, isClip);
								break;

							case "KeyframeInterpolable":
								// Each tangent is a two-element array written by
								// KeyframeToTObject, with X at [0] and Y at [1].
								var tangentIn  = keyframeNode.Node(KEYFRAME_INTERPOLABLE_IN_TANGENT).ToList();
								var tangentOut = keyframeNode.Node(KEYFRAME_INTERPOLABLE_OUT_TANGENT).ToList();

								// The interpolation mode is written as its enum value, so the
								// number is read as an int and cast back.
								kf = new KeyframeInterpolable(track, timeBegin, value)
								{
									InterpolationMode = (KeyframeInterpolationMode) keyframeNode.Node(KEYFRAME_INTERPOLABLE_INTERPOLATION_MODE).GetValue<int>(),
									InTangent = new Vector2(tangentIn[0].GetValue<float>(), tangentIn[1].GetValue<float>()),
									OutTangent = new Vector2(tangentOut[0].GetValue<float>(), tangentOut[1].GetValue<float>())
								};
								break;
						}

						if (kf != null)
							track.InsertKeyframe(kf, timeBegin, true);
					}
					ag.Tracks.Add(track);
				}
				cinematic.ActorGroups.Add(ag);
			}
			return cinematic;
		}

		private string GetPath(CinematicComponent cinematicComponent, GameObject go)
		{
			// This is true when go is the owner's GameObject or any ancestor of it is. An object
			// elsewhere keeps its full Path.
			bool inSameCinematicHierarchy = go.ParentsAndSelf.Where(x => x == cinematicComponent.GameObject).Any();

			return  inSameCinematicHierarchy ? __SELF__ : go.Path;
		}

		private string GetProperty(CinematicComponent cinematicComponent, Track track, bool isSubProperty)
		{
			var go = track.ActorGroup.GameObject;
			PropertyReference prop = isSubProperty ? track.SubProperty : track.Property;

			// For objects under the owner, only the trailing run of word characters, dots,
			// underscores and hyphens is kept. For example, "a/b.c" becomes "b.c". The pattern can
			// match empty, so a FullName ending in another character gives "".
			if (GetPath(cinematicComponent, go) == __SELF__)
			{
				Regex reg = new Regex(@"([\w\._-]*)$");
				return reg.Match(prop.FullName).Value;
			}
			return prop.FullName;
		}

		private TObject KeyframeToTObject(Keyframe kf)
		{
			// The Type value is the runtime class name. On read, only "Keyframe" and
			// "KeyframeInterpolable" are recognised.
			var obj = new TObject(
				new TValue(TYPE, kf.GetType().Name),
				new TValue(CINEMATIC_TIME_BEGIN, kf.TimeBegin),
				new TValue(KEYFRAME_VALUE, kf.Value),
				new TValue(KEYFRAME_IS_CLIP, kf.IsClip)
			);

			if (kf is KeyframeInterpolable)
			{
				var kfc = kf as KeyframeInterpolable;
				// Interpolation data is added only for interpolable keyframes: the mode, then the
				// in and out tangents as [X, Y] arrays.
				obj.Add(new TValue(KEYFRAME_INTERPOLABLE_INTERPOLATION_MODE, kfc.InterpolationMode), true);
				obj.Add(new TArray(KEYFRAME_INTERPOLABLE_IN_TANGENT, new TValue(kfc.InTangent.X), new TValue(kfc.InTangent.Y)), true);
				obj.Add(new TArray(KEYFRAME_INTERPOLABLE_OUT_TANGENT, new TValue(kfc.OutTangent.X), new TValue(kfc.OutTangent.Y)), true);
			}
			return obj;
		}

		/// <summary>
		/// The path is parsed once and tried first as an object-and-property path on a GameObject,
		/// then as a component-and-property path on a Component. The first match is returned, or
		/// null if neither form applies. An instance of the wrong type becomes null through "as".
		/// </summary>
		public static PropertyReference CreatePropertyReferences(object instance, string path)
		{
			PathQuery query = new PathQuery(path);
			if (query.IsSupported(PathObjectType.Object, PathObjectType.Property))
			{
				return query.FindProperties(instance as GameObject).FirstOrDefault();
			}
			else if (query.IsSupported(PathObjectType.Component, PathObjectType.Property))
			{
				return query.FindProperties(instance as Component).FirstOrDefault();
			}
			return null;
		}

		/// <summary>
		/// Examples: a double 1.5 becomes 1.5f, and an Int64 3 becomes int 3. Other values, such as
		/// strings and bools, pass through unchanged. Convert.ToInt32 throws OverflowException for
		/// an Int64 outside the int range.
		/// </summary>
		public static object ConvertValue(TValue value)
		{
			if (value.Value is double)
				return Convert.ToSingle(value.Value);

			if (value.Value is Int64)
				return Convert.ToInt32(value.Value, CultureInfo.InvariantCulture);

			return value.Value;
		}

		public static TName VERSION = "Version";
		public static TName CLIPS = "Clips";
		public static TName CLIP = "Clip";
		public static TName CLIP_NAME = "Name";
		public static TName CLIP_TIME_BEGIN = "TimeBegin";
		public static TName CLIP_TIME_END = "TimeEnd";
		/// <summary>
		/// Stands for the cinematic owner's own object in a stored actor group path.
		/// </summary>
		public const string __SELF__ = "__self__";
		public static TName CINEMATIC_TIME_BEGIN = "TimeBegin";
		public static TName CINEMATIC_TIME_END = "TimeEnd";
		public static TName CINEMATIC_ACTOR_GROUPS = "ActorGroups";
		public static TName ACTOR_GROUP_GAME_OBJECT = "GameObject";
		public static TName ACTOR_GROUP_TRACKS = "Tracks";
		public static TName TRACK_PROPERTY = "Property";
		public static TName TRACK_SUB_PROPERTY = "SubProperty";
		public static TName TRACK_KEYFRAMES = "Keyframes";
		public static TName KEYFRAME_VALUE = "Value";
		public static TName KEYFRAME_IS_CLIP = "IsClip";
		public static TName KEYFRAME_INTERPOLABLE_INTERPOLATION_MODE = "InterpolationMode";
		public static TName KEYFRAME_INTERPOLABLE_IN_TANGENT = "InTangent";
		public static TName KEYFRAME_INTERPOLABLE_OUT_TANGENT = "OutTangent";
		public static TName TYPE = "Type";
	}
}
