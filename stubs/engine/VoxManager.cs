// Stand-in for the host audio layer's manager: it keeps the loaded sound packs, the group
// snapshot stack, the reverb preset, the listener and the mute reasons, as the audio device
// would. It plays nothing; the host reports whether the user's own music plays. A pack is the
// data file Audio/NAME.voxpack, read here as JSON: each sound label with its MaxDistance
// (absent or negative: a 2D sound) and Length in seconds (absent: plays until stopped).
using System;
using System.Collections.Generic;
using Ixtarex.Logs;
using Ixtarex.Util;
using Newtonsoft.Json;

namespace Ixtarex.Engine
{
    public static class VoxManager
    {
        public enum DeviceLevel
        {
            Low,
            Medium,
            High
        }

        public class SoundInfo
        {
            public float MaxDistance { get; set; } = -1f;
            public float Length { get; set; }
        }

        private static readonly Dictionary<string, Dictionary<string, SoundInfo>> packs = new Dictionary<string, Dictionary<string, SoundInfo>>();
        private static readonly List<string> snapshots = new List<string>();
        private static readonly HashSet<string> soundMutes = new HashSet<string>();
        private static readonly HashSet<string> musicMutes = new HashSet<string>();

        public static DeviceLevel deviceLevel;

        public static string MasterGroupName { get; set; }
        public static string ReverbPreset { get; private set; }
        public static float MusicVolume { get; private set; } = 1f;
        public static Vector3 ListenerPosition { get; private set; }
        public static Vector3 ListenerFront { get; private set; }
        public static Vector3 ListenerUp { get; private set; }

        /// <summary>
        /// The user's own music never plays on this machine.
        /// </summary>
        public static event Action<bool> UserMusicStateChanged { add { } remove { } }

        public static IEnumerable<string> GroupSnapshots { get { return snapshots; } }
        public static bool SoundsMuted { get { return soundMutes.Count > 0; } }
        public static bool MusicMuted { get { return musicMutes.Count > 0; } }

        public static void LoadPack(string pack)
        {
            string path = "Audio/" + pack + ".voxpack";
            if (!AssetStream.Exists(path))
            {
                Log.Error("Sound pack not found: " + path, "Audio");
                return;
            }
            var sounds = JsonConvert.DeserializeObject<Dictionary<string, SoundInfo>>(AssetStream.ReadAllText(path));
            lock (packs)
                packs[pack] = sounds;
            Log.Info("Sound pack " + pack + " loaded: " + string.Join(", ", sounds.Keys), "Audio");
        }

        public static void UnloadPack(string pack)
        {
            lock (packs)
                packs.Remove(pack);
        }

        /// <summary>
        /// The sound of that label in the loaded packs, or null.
        /// </summary>
        public static SoundInfo FindSound(string label)
        {
            SoundInfo sound = null;
            lock (packs)
                foreach (var pack in packs.Values)
                    if (label != null && pack.TryGetValue(label, out sound))
                        break;
            return sound;
        }

        public static void PushGroupSnapshot(string name)
        {
            snapshots.Add(name);
            Log.Info("Group snapshot " + name + " pushed: " + string.Join(", ", snapshots), "Audio");
        }

        /// <summary>
        /// Removes the most recent push of that snapshot.
        /// </summary>
        public static void PopGroupSnapshot(string name)
        {
            int index = snapshots.LastIndexOf(name);
            if (index >= 0)
                snapshots.RemoveAt(index);
            Log.Info("Group snapshot " + name + " popped: " + string.Join(", ", snapshots), "Audio");
        }

        public static void ChangeReverbPreset(string name, float time)
        {
            ReverbPreset = name;
        }

        public static void UpdateListener(Vector3 position, Vector3 front, Vector3 up)
        {
            ListenerPosition = position;
            ListenerFront = front;
            ListenerUp = up;
        }

        /// <summary>
        /// Sounds stay muted while any reason holds.
        /// </summary>
        public static void MuteAllSounds(string reason, float fadeTime = 0f)
        {
            soundMutes.Add(reason);
        }

        public static void UnmuteAllSounds(string reason, float fadeTime = 0f)
        {
            soundMutes.Remove(reason);
        }

        public static void MuteAllMusic(string reason)
        {
            musicMutes.Add(reason);
        }

        public static void UnmuteAllMusic(string reason, float volume)
        {
            musicMutes.Remove(reason);
            MusicVolume = volume;
        }

        public static bool IsUserMusicPlaying()
        {
            return false;
        }
    }
}
