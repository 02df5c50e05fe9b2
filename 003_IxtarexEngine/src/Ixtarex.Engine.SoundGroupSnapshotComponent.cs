/*
 * Pushes a named sound group snapshot to VoxManager when the component starts and, unless
 * PopOnStop is cleared, pops the same name when it stops, so the snapshot is held for the
 * component's running lifetime. The fast-access methods read and write the two properties by
 * numeric token, and pass any nonzero level down to the base component with the level reduced by
 * one.
 */
using Ixtarex;
using Ixtarex.Aspects;
using System.Collections.Generic;

namespace Ixtarex.Engine
{
    [Component("Audio/Sound Group Snapshot", false)]
    public class SoundGroupSnapshotComponent : Component, IFastAccess
    {
        /// <summary>
        /// Read at both start and stop, so changing it in between makes the pop use a different
        /// name than the push.
        /// </summary>
        public string Snapshot { get; set; } = "";

        /// <summary>
        /// When false, OnStop leaves the snapshot pushed.
        /// </summary>
        public bool PopOnStop { get; set; } = true;

        public override void OnStart()
        {
            base.OnStart();
            VoxManager.PushGroupSnapshot(Snapshot);
        }

        public override void OnStop()
        {
            base.OnStop();
            if (PopOnStop)
                VoxManager.PopGroupSnapshot(Snapshot);
        }
        
        void IFastAccess.SetFastValue(int token, int level, object value)
        {
            if(level != 0)
            {
                base.SetFastValueAtLevel(token, level - 1, value);
                return;
            }
            switch (token)
            {
            case 1:
                Snapshot = (string)value;
                break;
            case 2:
                PopOnStop = (bool)value;
                break;
            default:
                throw new FastAccessException(token);
            }
        }

        object IFastAccess.GetFastValue(int token, int level)
        {
            if(level != 0)
            {
                return base.GetFastValueAtLevel(token, level - 1);
            }
            switch (token)
            {
            case 1:
                return Snapshot;
            case 2:
                return PopOnStop;
            default:
                throw new FastAccessException(token);
            }
        }
        
        #region fastaccess
        
        private static Dictionary<FastTokenKey, int> fastTokens = null;
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        protected static int GetSoundGroupSnapshotFastToken(FastTokenKey fastTokenKey, int level)
        {
            if (fastTokens == null) 
            {
                // Built once on the first call; the Synchronized attribute makes the method lock,
                // so two threads cannot both build it.
                fastTokens = new Dictionary<FastTokenKey, int>(2)
                {                                                                           // SoundGroupSnapshotComponent
                    { new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.SoundGroupSnapshotComponent", "Snapshot"), 1 }, 
                    { new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.SoundGroupSnapshotComponent", "PopOnStop"), 2 }, 
                };
            }
            int token;
            if(!fastTokens.TryGetValue(fastTokenKey, out token))
            {
                // A key not declared here is looked up in Component with the level one higher.
                return Component.GetComponentFastToken(fastTokenKey, level + 1);
            }
            else
            {
                // The level goes in the top byte above the token: token 2 at level 1 gives 2 | (1
                // << 24) = 16777218.
                token |= (level << 24);
            }
            return token;
        }
        #endregion
        
    }
}
