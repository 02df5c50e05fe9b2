/*
 * Lets an editor pick one camera from the scene and marks the chosen camera as the main one. The
 * Camera property's choice list comes from Camera_Values. That list gathers every camera component
 * under the world root that is not editor-only and keys it by its path. Token-based get and set
 * methods expose the field and both properties through the same table-and-level scheme as other
 * components, forwarding unknown tokens to Component.
 */
#pragma warning disable
namespace Ixtarex.Engine
{
    using Ixtarex.Aspects;
    using Ixtarex.Util;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.CompilerServices;

    [Component("Camera Cut", true)]
    public class CameraCutComponent : Component, IFastAccess
    {
        /// <summary>
        /// Backing store for Camera; the fast-access set for token 1 writes it without setting
        /// Main.
        /// </summary>
        private CameraComponent camera;
        private static Dictionary<FastTokenKey, int> fastTokens;

        void IFastAccess.SetFastValue(int token, int level, object value)
        {
            if (level != 0)
            {
                base.SetFastValue(token, level - 1, value);
            }
            else
            {
                int num = token;
                // Token 1 writes the field directly, while token 2 goes through the Camera setter
                // and so marks the camera as main.
                switch ((num - 1))
                {
                    case 0:
                        this.camera = (CameraComponent) value;
                        return;

                    case 1:
                        this.Camera = (CameraComponent) value;
                        return;

                    // Token 3 is the read-only Camera_Values list; setting it is accepted and does
                    // nothing, instead of throwing.
                    case 2:
                        return;
                }
                throw new FastAccessException(token);
            }
        }

        object IFastAccess.GetFastValue(int token, int level)
        {
            if (level == 0)
            {
                switch ((token - 1))
                {
                    case 0:
                        return this.camera;

                    case 1:
                        return this.Camera;

                    case 2:
                        return this.Camera_Values;
                }
                throw new FastAccessException(token);
            }
            return base.GetFastValue(token, level - 1);
        }

        /// <summary>
        /// ChoiceAttribute names Camera_Values as the source of selectable cameras.
        /// </summary>
        [ChoiceAttribute("Camera_Values")]
        public CameraComponent Camera
        {
            get
            {
                return this.camera;
            }
            set
            {
                this.camera = value;
                // Main is set only when a camera is selected; null clears the selection.
                if (this.camera != null)
                {
                    this.camera.Main = true;
                }
            }
        }
        
        /// <summary>
        /// Rebuilt on every read from GameApplication.Instance.World rather than from this
        /// component's World. ToDictionary throws ArgumentException if two listed cameras share the
        /// same Path.
        /// </summary>
        private Dictionary<string, CameraComponent> Camera_Values
        {
            get
            {
                // OfType keeps only CameraComponent instances among all components under the root,
                // and editor-only ones are dropped.
                return Enumerable.Where<CameraComponent>(Enumerable.OfType<CameraComponent>(GameApplication.Instance.World.Root.AllComponents), delegate (CameraComponent x) {
                    return !x.IsEditorOnly();
                }).ToDictionary<CameraComponent, string>((Func<CameraComponent, string>)delegate (CameraComponent t) {
                    return t.Path;
                });
            }
        }
        
        [MethodImpl(MethodImplOptions.Synchronized)]
        protected static int FastTokenFactory_GetFieldToken(FastTokenKey fastTokenKey, int level)
        {
            if (fastTokens == null)
            {
                Dictionary<FastTokenKey, int> dictionary = new Dictionary<FastTokenKey, int>(3) {
                    { 
                        new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.CameraCutComponent", "camera"),
                        1
                    }
                };
                dictionary.Add(new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.CameraCutComponent", "Camera"), 2);
                dictionary.Add(new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.CameraCutComponent", "Camera_Values"), 3);
                fastTokens = dictionary;
            }
            int num = 0;
            if (fastTokens.TryGetValue(fastTokenKey, out num))
            {
                // Found tokens get the level in bits 24 and up; Camera looked up at level 0 stays
                // 2.
                num |= level << 0x18;
            }
            else
            {
                // Unknown names go to Component at level + 1.
                num = Component.FastTokenFactory_GetFieldToken(fastTokenKey, level + 1);
            }
            return num;
        }
    }
}
