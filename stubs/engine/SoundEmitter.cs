// Stand-in for the host audio layer's sound emitter: it keeps the label, position, distances,
// volume and play state, and reports state changes and disposal as the audio device would. It
// plays nothing; a label is valid when a loaded sound pack holds it (VoxManager), which gives its
// max distance when none is asked for, and its length: a sound with one stops by itself after it,
// reported on the thread that played it.
using System;
using System.Threading;
using Ixtarex.Logs;

namespace Ixtarex.Engine
{
    public class SoundEmitter : IDisposable
    {
        public enum SoundEmitterStateType
        {
            Uninitialized,
            Initialized,
            Playing,
            Stopped,
            Error
        }

        public class SoundEmitterStateChangeEventArgs : EventArgs
        {
            public SoundEmitterStateType State { get; private set; }

            public SoundEmitterStateChangeEventArgs(SoundEmitterStateType state)
            {
                State = state;
            }
        }

        /// <summary>
        /// Ties a construction to its Initialize call.
        /// </summary>
        public class EmitterCreationToken
        {
        }

        public static EmitterCreationToken GetEmitterCreationToken()
        {
            return new EmitterCreationToken();
        }

        private EmitterCreationToken token;
        private bool disposed;
        private Timer end;

        public World World { get; private set; }
        public string Label { get; private set; }
        public Vector3 Position { get; private set; }
        public float MaxDistance { get; private set; }
        public float Delay { get; private set; }
        public float Volume { get; private set; } = 1f;
        public SoundEmitterStateType State { get; private set; }

        /// <summary>
        /// A negative max distance is a 2D sound.
        /// </summary>
        public bool Is3D { get { return MaxDistance > 0; } }

        public event Action Disposed;
        public event EventHandler<SoundEmitterStateChangeEventArgs> StateChanged;

        public SoundEmitter(World world, EmitterCreationToken token, string label, Vector3 position, float refDistance, float maxDistance, float delay, bool async)
        {
            World = world;
            this.token = token;
            Label = label;
            Position = position;
            MaxDistance = maxDistance;
            Delay = delay;
            var sound = VoxManager.FindSound(label);
            if (maxDistance < 0 && sound != null)
                MaxDistance = sound.MaxDistance;
        }

        public void Initialize(EmitterCreationToken token)
        {
            if (token != this.token)
                throw new ArgumentException("The creation token is not the one this emitter was made with.", "token");
            SetState(VoxManager.FindSound(Label) != null ? SoundEmitterStateType.Initialized : SoundEmitterStateType.Error);
        }

        public bool IsValid()
        {
            return !disposed && State != SoundEmitterStateType.Error && State != SoundEmitterStateType.Uninitialized;
        }

        public void Play()
        {
            Play(0f);
        }

        public void Play(float fadeIn)
        {
            PlayAt(0f);
        }

        public void PlayAt(float time)
        {
            if (!IsValid())
                return;
            SetState(SoundEmitterStateType.Playing);
            float length = VoxManager.FindSound(Label)?.Length ?? 0f;
            var context = SynchronizationContext.Current;
            if (length > 0 && context != null)
            {
                end?.Dispose();
                end = new Timer(_ => context.Post(__ => Stop(), null), null, (int)(Math.Max(0f, length - time) * 1000), Timeout.Infinite);
            }
        }

        public void Stop()
        {
            Stop(0f);
        }

        public void Stop(float fadeOut)
        {
            if (State == SoundEmitterStateType.Playing)
                SetState(SoundEmitterStateType.Stopped);
        }

        public void SetVolume(float volume)
        {
            SetVolume(volume, 0f);
        }

        public void SetVolume(float volume, float time)
        {
            Volume = volume;
        }

        public void SetPosition(Vector3 position)
        {
            Position = position;
        }

        private void SetState(SoundEmitterStateType state)
        {
            State = state;
            Log.Info("Sound " + Label + " " + state + (state == SoundEmitterStateType.Playing ? " at " + Position + ", volume " + Volume : ""), "Audio");
            StateChanged?.Invoke(this, new SoundEmitterStateChangeEventArgs(state));
        }

        public void Dispose()
        {
            if (disposed)
                return;
            disposed = true;
            end?.Dispose();
            Disposed?.Invoke();
        }
    }
}
