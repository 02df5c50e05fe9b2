/*
 * Holds a recorded sequence of commander frames plus named frame tags, and reads and writes them
 * through a BitStream. A frame with id 0 is kept apart as the initialization frame. Serialize
 * writes that frame first, so reading it back through AddFrame restores the same split. A stream
 * that does not start with the version marker is read as a bare run of frames with no tags.
 */
using System;
using Ixtarex.Engine;
using System.Collections.Generic;
using System.Linq;

namespace Ixtarex.Engine
{
	public class Replay
	{
		/// <summary>
		/// Frames other than id 0, in the order added; neither duplicates nor ordering are checked.
		/// </summary>
		private readonly List<CommanderComponent.Frame> frames = new List<CommanderComponent.Frame>();
		/// <summary>
		/// Pairs of tag name and frame id; one name may appear any number of times.
		/// </summary>
		private readonly List<Tuple<string, int>> tags = new List<Tuple<string, int>>();

		/// <summary>
		/// Negative marker written before everything else; Deserialize peeks at it to choose
		/// between the two layouts.
		/// </summary>
		public const int version_02 = -2;

		public CommanderComponent.Frame InitializationFrame
		{
			get;
			private set;
		}

		public IEnumerable<CommanderComponent.Frame> Frames
		{
			get
			{
				return frames;
			}
		}

		public Replay()
		{
		}

		public Replay(BitStream replaySteam)
		{
			Deserialize(replaySteam);
		}

		public static Replay FromFile(string path, BitStream.SerializerSettings serializersSettings)
		{
			byte[] replayContents = Ixtarex.Util.FileExtensions.ReadAllBytes(path);
			
			if (replayContents != null)
			{
				return new Replay(new BitStream(replayContents, serializersSettings));
			}

			return null;
		}

		public void AddFrame(CommanderComponent.Frame frame)
		{
			// A second frame with id 0 replaces the earlier initialization frame instead of being
			// appended.
			if (frame.FrameId == 0)
			{
				InitializationFrame = frame;
				return;
			}

			frames.Add(frame);
		}

		public void AddTag(String tag, int frameId)
		{
			tags.Add(new Tuple<String, int>(tag, frameId));
		}

		public bool HasTag(String tag)
		{
			return tags.Any(x => x.Item1 == tag);
		}

		public IEnumerable<int> GetTaggedFrames(String tag)
		{
			// Deferred query, so tags added after this call still appear when the result is
			// enumerated.
			return tags.Where(x => x.Item1 == tag).Select(x => x.Item2);
		}

		public BitStream Serialize(BitStream stream)
		{
			stream.WriteInt(version_02, 0);

			// Layout is the marker, the frame count, the frames with the initialization frame
			// first, the tag count, then a string and an int per tag. A missing initialization
			// frame is dropped from both the count and the list.
			List<CommanderComponent.Frame> framesToWrite = new[] { InitializationFrame }.Concat(frames).Where(x => x != null).ToList();

			stream.WriteInt(framesToWrite.Count, 0);
			foreach (CommanderComponent.Frame frame in framesToWrite)
			{
				stream.Write(frame, 0);
			}
			
			stream.WriteInt(tags.Count, 0);
			foreach (Tuple<String, int> tag in tags)
			{
				stream.Write(tag.Item1, 0);
				stream.WriteInt(tag.Item2, 0);
			}

			return stream;
		}

		private void Deserialize(BitStream stream)
		{
			if (stream.CanRead<int>() && stream.PeekInt() == version_02)
			{
				// Consumes the marker that PeekInt only inspected.
				stream.ReadInt();

				int framesLeft = stream.ReadInt();
				for (int frameIndex = 0; frameIndex < framesLeft; frameIndex++)
				{
					AddFrame(stream.Read<CommanderComponent.Frame>());
				}

				int tagsLeft = stream.ReadInt();
				for (int tagIndex = 0; tagIndex < tagsLeft; tagIndex++)
				{
					tags.Add(new Tuple<String, int>(stream.Read<String>(), stream.ReadInt()));
				}

				return;
			}

			// Reading old version of replays

			while (stream.CanRead<CommanderComponent.Frame>())
			{
				AddFrame(stream.Read<CommanderComponent.Frame>());
			}
		}
	}
}
