#if SILVERLIGHT
#elif !WINDOWS
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Ixtarex.Aspects;
using Ixtarex.Templates;

namespace Ixtarex.Engine
{
    public class KeyboardEventArgs
    {
        public int ScreenWidth { get; set; }
        public int ScreenHeight { get; set; }
        public int KeyboardX { get; set; }
        public int KeyboardY { get; set; }
        public int KeyboardWidth { get; set; }
        public int KeyboardHeight { get; set; }

        public float KeyboardXRatio { get; set; }
        public float KeyboardYRatio { get; set; }
    }

    /// <summary>
    /// Component with event dispatchers for device keyboard actions and showing text alert
    /// </summary>
    [KeepInHeadlessMode(false)]
    [FastToken(Initializer = "this")]
    public class DeviceEventDispatcherComponent : Component, IDisposable, INativeReference
    {
        static DeviceEventDispatcherComponent instance;
        TaskCompletionSource<string> showEmailAlertSource = null;

        // native part
        [TemplateIgnore(true)]
        private System.IntPtr self;
        private bool disposed = false;

        [DllImport("nativeengine", EntryPoint = "DeviceEventDispatcherComponent_Destruct", CallingConvention = CallingConvention.Cdecl)]
        private static extern void DeviceEventDispatcherComponent_Destruct(System.IntPtr self);

        /* The events which we will dispatch */
        public event KeyboardHandler KeyboardWillShow;
        public event KeyboardHandler KeyboardWillHide;

        [TemplateIgnore(true)]
        System.IntPtr INativeReference.Self
        {
            get
            {
                return self;
            }
        }

        public delegate void KeyboardCallback(int screenWidth, int screenHeight, int keyboardX, int keyboardY, int keyboardWidth, int keyboardHeight);
        public delegate void KeyboardHandler(DeviceEventDispatcherComponent sender, KeyboardEventArgs e);
        private static KeyboardCallback OnKeyboardWillShowDelegate = new KeyboardCallback(OnKeyboardWillShow);
        private static KeyboardCallback OnKeyboardWillHideDelegate = new KeyboardCallback(OnKeyboardWillHide);

        [DllImport("nativeengine", EntryPoint = "DeviceEventDispatcherComponent_Construct", CallingConvention = CallingConvention.Cdecl)]
        private static extern System.IntPtr DeviceEventDispatcherComponent_Construct(KeyboardCallback keyboardWillShowCallback, KeyboardCallback keyboardWillHideCallback, ShowTextAlertCallback showTextAlertCallback);

        [DllImport("nativeengine", EntryPoint = "DeviceEventDispatcherComponent_ShowEmailAlert_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern void DeviceEventDispatcherComponent_ShowEmailAlert_private(System.IntPtr self);

        private static ShowTextAlertCallback OnShowEmailAlertDelegate = new ShowTextAlertCallback(OnShowEmailAlert);

        public DeviceEventDispatcherComponent() : base()
        {
            ConstructNative(OnKeyboardWillShowDelegate, OnKeyboardWillHideDelegate, OnShowEmailAlertDelegate);
            instance = this;
        }

        protected event System.Action Disposing;

        protected virtual void ConstructNative(KeyboardCallback keyboardWillShowCallback, KeyboardCallback keyboardWillHideCallback, ShowTextAlertCallback showTextAlertCallback)
        {
            InitSelf(DeviceEventDispatcherComponent_Construct(keyboardWillShowCallback, keyboardWillHideCallback, showTextAlertCallback), true);
        }

        protected void InitSelf(System.IntPtr _self, bool autoDestroy = true)
        {
            self = _self;
            this.autoDestroy = autoDestroy;

            if (!autoDestroy)  // No disposal if autoDestroy
            {
                System.GC.SuppressFinalize(this);
            }
        }

        private bool autoDestroy = true;

        private void CloseHandle()
        {
            if (self != System.IntPtr.Zero && autoDestroy)
            {
                DeviceEventDispatcherComponent_Destruct(self);
                self = System.IntPtr.Zero;
            }
        }

        void System.IDisposable.Dispose()
        {
            this.Dispose2(true);
            System.GC.SuppressFinalize(this);
        }

        public void Dispose()
        {
            ((System.IDisposable)this).Dispose();
        }

        protected virtual void Dispose2(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    Disposing?.Invoke();
                }
                CloseHandle();
                disposed = true;
            }
        }

        ~DeviceEventDispatcherComponent()
        {
            System.Console.WriteLine("WARNING: Object of type DeviceEventDispatcherComponent was not disposed");
        }
        /* Implementation of event methods */
        protected override void OnCreate()
        {
            base.OnCreate();
            GameApplication.Instance.AppFocusGained += GameApplication_AppFocusGained;
            GameApplication.Instance.AppFocusLost += GameApplication_AppFocusLost;
            VoxManager.UserMusicStateChanged += VoxManager_UserMusicStateChanged;

            // If user is already playing music, we might want to mute ours immediately.
            if (VoxManager.IsUserMusicPlaying())
            {
                VoxManager_UserMusicStateChanged(true);
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            GameApplication.Instance.AppFocusGained -= GameApplication_AppFocusGained;
            GameApplication.Instance.AppFocusLost -= GameApplication_AppFocusLost;
            VoxManager.UserMusicStateChanged -= VoxManager_UserMusicStateChanged;
        }

        public async Task<string> ShowEmailAlert()
        {
            var text = "";
            try
            {
                // Cancel previous Dialog
                showEmailAlertSource?.TrySetCanceled();
                showEmailAlertSource = new TaskCompletionSource<string>();

                ShowEmailAlert_private();
                text = await showEmailAlertSource.Task;
            }
            catch (Exception)
            {
            }
            return text;
        }

        #region Native Methods

        
		protected void ShowEmailAlert_private () { 
			System.IntPtr nativeHandle = ((INativeReference)this).Self;
			if (nativeHandle == System.IntPtr.Zero) {
				throw new System.ObjectDisposedException ("DeviceEventDispatcherComponent", "Failed to call DeviceEventDispatcherComponent_ShowEmailAlert_private. DeviceEventDispatcherComponent is disposed.");
			}

			DeviceEventDispatcherComponent_ShowEmailAlert_private (nativeHandle);
		}
        
        #endregion Native Methods

        private void GameApplication_AppFocusGained()
        {
            if (World.Browser?.IsInGameBrowserDisplayed != true)
            {
                VoxManager.UnmuteAllSounds("AppFocusChanged");
            }
        }

        private void GameApplication_AppFocusLost()
        {
            if (World.Browser?.IsInGameBrowserDisplayed != true)
            {
                VoxManager.MuteAllSounds("AppFocusChanged");
            }
        }

        private void VoxManager_UserMusicStateChanged(bool isUserMusicPlaying)
        {
            if (isUserMusicPlaying)
            {
                VoxManager.MuteAllMusic("UserMusic");
            }
            else
            {
                var volume = World.UserPreferences?.MusicVolume ?? 1;
                VoxManager.UnmuteAllMusic("UserMusic", volume);
            }
        }

#region Event methods to be called from C++ code

        [MonoTouch.MonoPInvokeCallback (typeof(KeyboardCallback))]
        internal static void OnKeyboardWillShow(int screenWidth, int screenHeight, int keyboardX, int keyboardY, int keyboardWidth, int keyboardHeight)
        {
            KeyboardEventArgs arg = new KeyboardEventArgs
            {
                ScreenWidth = screenWidth,
                ScreenHeight = screenHeight,
                KeyboardX = keyboardX,
                KeyboardY = keyboardY,
                KeyboardWidth = keyboardWidth,
                KeyboardHeight = keyboardHeight,
                KeyboardXRatio = (float)keyboardX / screenWidth,
                KeyboardYRatio = (float)keyboardY / screenHeight
            };
            instance.KeyboardWillShow?.Invoke(instance, arg);
        }

        [MonoTouch.MonoPInvokeCallback (typeof(KeyboardCallback))]
        internal static void OnKeyboardWillHide(int screenWidth, int screenHeight, int keyboardX, int keyboardY, int keyboardWidth, int keyboardHeight)
        {
            KeyboardEventArgs arg = new KeyboardEventArgs
            {
                ScreenWidth = screenWidth,
                ScreenHeight = screenHeight,
            };
            instance.KeyboardWillHide?.Invoke(instance, arg);
        }
        #endregion

        #region OnShowEmailAlert

        public delegate void ShowTextAlertCallback(string text);

        [MonoTouch.MonoPInvokeCallback (typeof(ShowTextAlertCallback))]
        internal static void OnShowEmailAlert(string text)
        {
            instance.showEmailAlertSource?.SetResult(text);
        }

        #endregion OnShowEmailAlert
    }
}
#endif
