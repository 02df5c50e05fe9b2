/*
 * Turns shadow casting on for the game object's mesh components when this tag component activates,
 * and off when it deactivates. Meshes are filtered through a replaceable static predicate. The
 * class declares no fast-access members of its own, so every token lookup, read or write is passed
 * on to TagComponent.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixtarex.Engine
{
    [Component("Graphics/Shadow/Tag Shadow Caster", false)]
    [KeepInHeadlessMode(false)]
    public class TagShadowCaster : TagComponent, Aspects.IFastAccess
    {
        /// <summary>
        /// Static, so it is shared by every instance: replacing it changes which meshes all tag
        /// shadow casters touch. The default accepts every mesh.
        /// </summary>
        public static Func<MeshComponent, bool> ValidateCastShadow = defaultValidate;

        void SetCastShadow(bool enable)
        {
            // Walks all components of the owning game object on each call, and meshes that fail
            // the predicate keep their current CastShadow value.
            foreach(var meshComponent in this.GameObject.AllComponents.OfType<MeshComponent>())
            {
                if(ValidateCastShadow(meshComponent))
                    meshComponent.CastShadow = enable;
            }
        }

        static bool defaultValidate(MeshComponent mc)
        {
            return true;
        }

        public override void OnActivate()
        {
            base.OnActivate();
            // Shadows are turned on only once the component is Created, while OnDeactivate below
            // turns them off without that check.
            if(this.Created)
                this.SetCastShadow(true);
        }

        public override void OnDeactivate()
        {
            base.OnDeactivate();

            this.SetCastShadow(false);
        }

        #region IFastAccess
        static Dictionary<Aspects.FastTokenKey, int> fastTokens;
        void Aspects.IFastAccess.SetFastValue(int token, int level, object value)
        {
            if(level != 0)
            {
                base.SetFastValue(token, level - 1, value);
                return;
            }

            // No members of this class take tokens, so every level-0 token throws
            // FastAccessException.
            switch(token)
            {
                #region CONSTANTS
 
                #endregion
 

                default:
                throw new Aspects.FastAccessException(token);
            }
        }
        object Aspects.IFastAccess.GetFastValue(int token, int level)
        {
            object result;
            if(level != 0)
            {
                result = base.GetFastValue(token, level - 1);
                return result;
            }

            switch(token)
            {
                #region CONSTANTS
 
                #endregion
 

                default:
                throw new Aspects.FastAccessException(token);
            }
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        protected new static int ResolveFastToken(Aspects.FastTokenKey fastTokenKey, int level)
        {
            if(fastTokens == null)
            {
                // The table is empty, so every name falls through to TagComponent with level + 1,
                // and the level packing below is never reached.
                fastTokens = new Dictionary<Aspects.FastTokenKey, int>(0)
                {
                    #region CONSTANTS
     
                    #endregion
     
                };
            }

            int result;
            if(!fastTokens.TryGetValue(fastTokenKey, out result))
            {
                result = TagComponent.ResolveFastToken(fastTokenKey, level + 1);
                return result;
            }

            return result | (level << 24);
        }

        #endregion

        
    }
}
