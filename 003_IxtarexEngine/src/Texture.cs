/*
 * Wraps native engine textures in a managed class. Static factories load a texture from a file,
 * look one up by name, or wrap an existing native pointer, and FromHandle picks Texture2D,
 * Texture3D or TextureCube from the native texture type. Instance properties read or write the
 * native texture through the Handle pointer using Cdecl imports, and protected static forwarders
 * give derived classes the same calls. A second pointer, self, is destroyed separately in
 * CloseHandle. Disposal raises Disposing, which for auto-released textures drops the resource
 * handle and releases the native texture. Files with the .16f extension are read and written in
 * managed code.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using Ixtarex.Templates;
using Ixtarex.Util;

namespace Ixtarex.Engine
{
	/// <summary>
	/// Holds two native pointers. Handle is the texture that every accessor passes to the native
	/// side. self is reported through INativeReference and destroyed in CloseHandle. Both
	/// constructors are protected, so instances come from FromHandle or from derived classes.
	/// </summary>
	public class Texture : IDisposable, INativeReference
	{
		/// <summary>
		/// Created only when InitHandle runs with autoRelease set, and released in
		/// Texture_Disposing, which is subscribed under the same condition.
		/// </summary>
		private ResourceHandle resourceHandle;
        /// <summary>
        /// Bit flags passed unchanged to the native loader. MipmapLevelsLimit is 1 | 4 = 5, so it
        /// also carries the CreateMipmaps bit, and a test for CreateMipmaps stays true for it.
        /// </summary>
        public enum CreateOptions
        {
            None = 0,
            CreateMipmaps = 1,
            SRGB = 1 << 1,
            MipmapLevelsLimit = CreateMipmaps | 1 << 2, // mipmaps down to the native lowest size only

            /// <summary>
            /// Default equals CreateMipmaps (1), the same value FromFile and HandleFromFile use
            /// when no options are given.
            /// </summary>
            Default = CreateMipmaps,
        }

        #region Dll imports
        /// <summary>
        /// Every import below uses the Cdecl convention against nativeengine. Boolean parameters
        /// and returns marked U1 travel as a single byte.
        /// </summary>
        [DllImport("nativeengine", EntryPoint = "Texture_Destruct", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Texture_Destruct(IntPtr self);

        /// <summary>
        /// Creation imports return the new native texture pointer; derived classes reach them
        /// through protected forwarders such as CreateGlitchTexture_private.
        /// </summary>
        [DllImport("nativeengine", EntryPoint = "Texture_CreateGlitchTexture_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr Texture_CreateGlitchTexture_private(String name, int width, int height, glitch.video.E_PIXEL_FORMAT format, [MarshalAs(UnmanagedType.U1)] Boolean mipMaps, [MarshalAs(UnmanagedType.U1)] Boolean onlyClientLevel0);

        [DllImport("nativeengine", EntryPoint = "Texture_CreateGlitchTexture3D_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr Texture_CreateGlitchTexture3D_private(String name, int width, int height, int depth, glitch.video.E_PIXEL_FORMAT format, [MarshalAs(UnmanagedType.U1)] Boolean mipMaps);

        [DllImport("nativeengine", EntryPoint = "Texture_CreateGlitchTextureCube_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr Texture_CreateGlitchTextureCube_private(String name, int width, int height, glitch.video.E_PIXEL_FORMAT format, [MarshalAs(UnmanagedType.U1)] Boolean mipMaps);

        /// <summary>
        /// Returns IntPtr.Zero when loading fails, and HandleFromFile relies on that to try the
        /// .16f path or to throw.
        /// </summary>
        [DllImport("nativeengine", EntryPoint = "Texture_LoadGlitchTexture_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr Texture_LoadGlitchTexture_private(String fileName, CreateOptions options);

        /// <summary>
        /// Returns IntPtr.Zero when no texture has the name, which lets HandleFromName fall back to
        /// the create callback.
        /// </summary>
        [DllImport("nativeengine", EntryPoint = "Texture_GetGlitchTexture_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr Texture_GetGlitchTexture_private(String name);

        [DllImport("nativeengine", EntryPoint = "Texture_GetDebugName_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr Texture_GetDebugName_private(IntPtr texture);

        [DllImport("nativeengine", EntryPoint = "Texture_SetDebugName_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Texture_SetDebugName_private(IntPtr texture, String value);

        /// <summary>
        /// Returns a pointer to an ANSI string, which GetName_private copies into a managed string.
        /// </summary>
        [DllImport("nativeengine", EntryPoint = "Texture_GetName_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr Texture_GetName_private(IntPtr texture);

        [DllImport("nativeengine", EntryPoint = "Texture_SetName_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Texture_SetName_private(IntPtr texture, String name);

        [DllImport("nativeengine", EntryPoint = "Texture_GetWidth_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Texture_GetWidth_private(IntPtr texture);

        [DllImport("nativeengine", EntryPoint = "Texture_GetSizeInBytes_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Texture_GetSizeInBytes_private(IntPtr texture);

        [DllImport("nativeengine", EntryPoint = "Texture_GetHeight_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Texture_GetHeight_private(IntPtr texture);

        [DllImport("nativeengine", EntryPoint = "Texture_GetDepth_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Texture_GetDepth_private(IntPtr texture);

        [DllImport("nativeengine", EntryPoint = "Texture_GetPixelFormat_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern glitch.video.E_PIXEL_FORMAT Texture_GetPixelFormat_private(IntPtr texture);

        [DllImport("nativeengine", EntryPoint = "Texture_GetTextureType_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern glitch.video.E_TEXTURE_TYPE Texture_GetTextureType_private(IntPtr texture);

        [DllImport("nativeengine", EntryPoint = "Texture_GetLevelWidth_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Texture_GetLevelWidth_private(IntPtr texture, int level);

        [DllImport("nativeengine", EntryPoint = "Texture_GetLevelHeight_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Texture_GetLevelHeight_private(IntPtr texture, int level);

        [DllImport("nativeengine", EntryPoint = "Texture_GetLevelDepth_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Texture_GetLevelDepth_private(IntPtr texture, int level);

        [DllImport("nativeengine", EntryPoint = "Texture_GetLevelCount_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Texture_GetLevelCount_private(IntPtr texture);

        [DllImport("nativeengine", EntryPoint = "Texture_GetLevelPitch_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Texture_GetLevelPitch_private(IntPtr texture, int level);

        [DllImport("nativeengine", EntryPoint = "Texture_GetLevelSlicePitch_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Texture_GetLevelSlicePitch_private(IntPtr texture, int level);

        [DllImport("nativeengine", EntryPoint = "Texture_GetLevelSizeInBytes_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Texture_GetLevelSizeInBytes_private(IntPtr texture, int level);

        /// <summary>
        /// The pixel buffer is passed as a raw pointer, so no size travels with it;
        /// GetLevelSizeInBytes reports the byte count of a level.
        /// </summary>
        [DllImport("nativeengine", EntryPoint = "Texture_SetPixels_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Texture_SetPixels_private(IntPtr texture, int level, IntPtr data);

        [DllImport("nativeengine", EntryPoint = "Texture_SetCubePixels_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Texture_SetCubePixels_private(IntPtr texture, int level, glitch.video.E_TEXTURE_CUBE_MAP_FACE face, IntPtr data);

        [DllImport("nativeengine", EntryPoint = "Texture_GetPixels_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Texture_GetPixels_private(IntPtr texture, int level, IntPtr data);

        [DllImport("nativeengine", EntryPoint = "Texture_GetCubePixels_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Texture_GetCubePixels_private(IntPtr texture, int level, glitch.video.E_TEXTURE_CUBE_MAP_FACE face, IntPtr data);

        [DllImport("nativeengine", EntryPoint = "Texture_GenerateMipMaps_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Texture_GenerateMipMaps_private(IntPtr texture);

        /// <summary>
        /// Releases the native texture behind a handle. Called from Texture_Disposing and
        /// ReleaseTextureHandle.
        /// </summary>
        [DllImport("nativeengine", EntryPoint = "Texture_Release_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Texture_Release_private(IntPtr texture);

        [DllImport("nativeengine", EntryPoint = "Texture_SetMagFilter_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Texture_SetMagFilter_private(IntPtr texture, glitch.video.E_TEXTURE_FILTER_TYPE filterType);

        [DllImport("nativeengine", EntryPoint = "Texture_GetMagFilter_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern glitch.video.E_TEXTURE_FILTER_TYPE Texture_GetMagFilter_private(IntPtr texture);

        [DllImport("nativeengine", EntryPoint = "Texture_SetMinFilter_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Texture_SetMinFilter_private(IntPtr texture, glitch.video.E_TEXTURE_FILTER_TYPE filterType);

        [DllImport("nativeengine", EntryPoint = "Texture_GetMinFilter_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern glitch.video.E_TEXTURE_FILTER_TYPE Texture_GetMinFilter_private(IntPtr texture);

        [DllImport("nativeengine", EntryPoint = "Texture_SetAnisotropy_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Texture_SetAnisotropy_private(IntPtr texture, float value);

        [DllImport("nativeengine", EntryPoint = "Texture_GetAnisotropy_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern float Texture_GetAnisotropy_private(IntPtr texture);

		/// <summary>
		/// Sets the mag filter, min filter and anisotropy in one call; the Filter setter uses only
		/// this entry point.
		/// </summary>
		[DllImport("nativeengine", EntryPoint = "Texture_SetTextureFilter_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Texture_SetTextureFilter_private(IntPtr texture, glitch.video.E_TEXTURE_FILTER_TYPE magFilterType, glitch.video.E_TEXTURE_FILTER_TYPE minFilterType, float anisotropy);

        [DllImport("nativeengine", EntryPoint = "Texture_SetWrapMode_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Texture_SetWrapMode_private(IntPtr texture, glitch.video.E_TEXTURE_CLAMP value);

        [DllImport("nativeengine", EntryPoint = "Texture_GetWrapMode_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern glitch.video.E_TEXTURE_CLAMP Texture_GetWrapMode_private(IntPtr texture);

        [DllImport("nativeengine", EntryPoint = "Texture_Save_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Texture_Save_private(IntPtr texture, String fileName);

        /// <summary>
        /// Takes a file name rather than a texture pointer, so it works without any Texture
        /// instance.
        /// </summary>
        [DllImport("nativeengine", EntryPoint = "Texture_OnDataChanged", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Texture_OnDataChanged(String fileName);

        /// <summary>
        /// Both format queries take a native pixel format rather than a texture, so they need no
        /// loaded texture.
        /// </summary>
        [DllImport("nativeengine", EntryPoint = "Texture_HasAlpha_private", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool Texture_HasAlpha_private(glitch.video.E_PIXEL_FORMAT pf);

        [DllImport("nativeengine", EntryPoint = "Texture_IsSRGB_private", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool Texture_IsSRGB_private(glitch.video.E_PIXEL_FORMAT pf);

        /// <summary>
        /// Process-wide value, read and written by the static DefaultAnisotropy property.
        /// </summary>
        [DllImport("nativeengine", EntryPoint = "Texture_GetDefaultAnisotropy", CallingConvention = CallingConvention.Cdecl)]
        private static extern float Texture_GetDefaultAnisotropy();

        [DllImport("nativeengine", EntryPoint = "Texture_SetDefaultAnisotropy", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Texture_SetDefaultAnisotropy(float value);
        #endregion

        #region Helper Methods
        /// <summary>
        /// Native texture pointer passed to every instance accessor. It is IntPtr.Zero after
        /// Texture_Disposing releases it, and later accessor calls pass zero to the native side.
        /// </summary>
        public IntPtr Handle { get; protected set; }
		/// <summary>
		/// Decides whether CloseHandle destroys self. Set by InitSelf and true by default.
		/// </summary>
		private bool autoDestroy = true;
        [TemplateIgnore(true)]
        IntPtr INativeReference.Self { get { return self; } }

        /// <summary>
        /// Raised by Dispose2 only on explicit disposal. InitHandle subscribes Texture_Disposing to
        /// it when autoRelease is true.
        /// </summary>
        protected event System.Action Disposing;

		/// <summary>
		/// Wraps an existing native texture pointer; FromHandle uses this for texture types other
		/// than 2D, 3D and cube map.
		/// </summary>
		protected Texture(IntPtr glitchTexture, bool autoRelease)
        {
			this.InitHandle(glitchTexture, autoRelease);
        }

		/// <summary>
		/// Stores the pointer and sets up its release. With autoRelease, the Disposing event will
		/// release it; otherwise finalization is suppressed and the pointer is not released by this
		/// object. Handle is set before InitSurfaces, so an override can already query the native
		/// texture.
		/// </summary>
		protected void InitHandle(IntPtr glitchTexture, bool autoRelease)
        {
			Handle = glitchTexture;

            if (autoRelease)
                Disposing += Texture_Disposing;
            else
                GC.SuppressFinalize(this);

            InitSurfaces();

			// Created after InitSurfaces and only for auto-released textures, matching the
			// Disposing subscription above.
			if (autoRelease)
				this.resourceHandle = ResourceHandle.Create("Texture");
        }

		/// <summary>
		/// Releases the resource handle, then the native texture. Zeroing Handle keeps a second run
		/// from releasing the same pointer again.
		/// </summary>
		void Texture_Disposing()
		{
            resourceHandle.Release();

            if (Handle != IntPtr.Zero)
            {
                Release_private((IntPtr)Handle);
                Handle = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Lets internal code release a bare native pointer that has no Texture wrapper; a zero
        /// pointer is ignored.
        /// </summary>
        internal static void ReleaseTextureHandle(IntPtr handle)
        {
            if (handle != IntPtr.Zero)
                Release_private((IntPtr)handle);
        }

        /// <summary>
        /// Sets no native pointer; Handle stays IntPtr.Zero until a derived class calls
        /// InitHandle(IntPtr, bool).
        /// </summary>
        protected Texture(PixelFormat pixelFormat = 0)
		{
			if(pixelFormat == 0)
			{
				pixelFormat = PixelFormat.RGBA8;
			}
		}

		/// <summary>
		/// Empty virtual hook; nothing in this class calls it.
		/// </summary>
		protected virtual void InitHandle()
		{

		}

		/// <summary>
		/// Empty virtual hook that InitHandle(IntPtr, bool) calls after Handle is set and before
		/// the resource handle is created.
		/// </summary>
		protected virtual void InitSurfaces()
		{

		}


        /// <summary>
        /// Shared by all instances. Each GetNextName call returns the current value and then
        /// increments it, giving NoName.0, then NoName.1, and so on.
        /// </summary>
        static int noNameId = 0;
        protected String GetNextName()
        {
            return String.Format("NoName.{0}", noNameId++);
        }

        /// <summary>
        /// Builds a key from the type name, the color converted to Color32 and an optional _SRGB
        /// suffix, for example Texture2D:&lt;Color32 text&gt;_SRGB when isSRGB is true. The string
        /// overload below produces the same text from a type name.
        /// </summary>
        public static String MakeName(Type type, Color color, bool isSRGB = false)
        {
            return String.Format("{0}:{1}{2}", type.Name, (Color32)color, isSRGB ? "_SRGB" : "");
        }
        public static String MakeName(String typeName, Color color, bool isSRGB = false)
        {
            return String.Format("{0}:{1}{2}", typeName, (Color32)color, isSRGB ? "_SRGB" : "");
        }

		/// <summary>
		/// Returns the managed texture HandleFromFile built on the .16f path, or wraps the native
		/// handle with autoRelease on. It returns null only under the null driver; missing files
		/// and failed loads arrive as exceptions from HandleFromFile.
		/// </summary>
		public static Texture FromFile(String fileName, CreateOptions options = CreateOptions.CreateMipmaps)
		{
			Texture createdTexture;
			IntPtr handle = HandleFromFile(fileName, out createdTexture, options);
			if(createdTexture != null)
				return createdTexture;
			else if(handle != IntPtr.Zero)
				return FromHandle((IntPtr)handle, true);
			
			return null;
		}

        /// <summary>
        /// Yields one of two results. Normally it returns a native pointer and leaves
        /// createdTexture null. For a .16f file the native loader rejected, it builds a new
        /// Texture2D in createdTexture and returns that texture's Handle.
        /// </summary>
        internal static IntPtr HandleFromFile(String fileName, out Texture createdTexture, CreateOptions options = CreateOptions.CreateMipmaps)
        {
            createdTexture = null;

            // Under the null driver no native texture exists, so IntPtr.Zero comes back before the
            // file is even checked, and FromFile turns it into null.
            if (GameApplication.Instance.IsNullDriver())
                return IntPtr.Zero;

            // The file is checked through GlfStream before any native call, so a missing file
            // throws FileNotFoundException rather than GraphicsException.
            if (!GlfStream.Exists(fileName))
                throw new FileNotFoundException(fileName);

            IntPtr texHandle = Texture_LoadGlitchTexture_private(fileName, options);

            // For .16f textures, we do a manual load.
            if (texHandle == IntPtr.Zero && Path.GetExtension(fileName) == ".16f")
            {
                // The header is three Int32 values (width, height, channel count) followed by raw
                // level-0 pixel bytes, the same layout Save writes.
                using (var input = new BinaryReader(AssetStream.OpenRead(fileName, false)))
                {
                    int width = input.ReadInt32();
                    int height = input.ReadInt32();
                    int bpp = input.ReadInt32();

                    // A channel count of 1, 2 or 3 selects R16F, RG16F or RGB16F; any other value,
                    // including 4, gives RGBA16F. Example: a header of 256, 128, 2 creates a
                    // 256x128 RG16F texture.
                    PixelFormat pf = (bpp == 1) ? PixelFormat.R16F : (bpp == 2) ? PixelFormat.RG16F : (bpp == 3) ? PixelFormat.RGB16F : PixelFormat.RGBA16F;

                    Texture2D texture = new Texture2D(width, height, pf, false, false);
                    // The file name becomes the texture name, which SourceFileName later returns.
                    texture.Name = fileName;
                    // Reads exactly as many bytes as level 0 reports for its size and format.
                    texture.Levels[0].SetPixels(input.ReadBytes(texture.Levels[0].SizeInBytes));

                    createdTexture = texture;
                    return texture.Handle;
                }
            }
            else if(texHandle == IntPtr.Zero)
                throw new GraphicsException(String.Format("Could not load texture '{0}'", fileName));

            return texHandle;

        }

		/// <summary>
		/// Same shape as FromFile. A texture made by the create callback is returned as is, and an
		/// existing native texture is wrapped with autoRelease on. Null comes back when nothing is
		/// found and no callback is given, or under the null driver.
		/// </summary>
		public static Texture FromName(string name, Func<Texture> create = null)
		{
			Texture createdTexture;
			IntPtr handle = HandleFromName(name, out createdTexture, create);
			if(createdTexture != null)
				return createdTexture;
			else if(handle != IntPtr.Zero)
				return FromHandle((IntPtr)handle, true);


			return null;
		}

        /// <summary>
        /// Looks the name up on the native side first. Only when that yields IntPtr.Zero does it
        /// call create and rename the result to name, so the callback runs only when no texture
        /// already has that name.
        /// </summary>
        internal static IntPtr HandleFromName(string name, out Texture createdTexture, Func<Texture> create = null)
        {
            createdTexture = null;

            if (GameApplication.Instance.IsNullDriver())
                return IntPtr.Zero;

            IntPtr texHandle = Texture_GetGlitchTexture_private(name);

            if (texHandle != IntPtr.Zero)
                return texHandle;
            else if (create != null)
            {
                createdTexture = create();
                createdTexture.Name = name;
                return createdTexture.Handle;
            }

            return texHandle;
        }

		/// <summary>
		/// Chooses the managed subclass from the native texture type; any other type is wrapped as
		/// a plain Texture. Under the null driver no native call is made and null is returned.
		/// </summary>
		public static Texture FromHandle(IntPtr glitchTexture, bool autoRelease)
		{
			if(GameApplication.Instance.IsNullDriver())
				return null;

			var glitchTextureType = Texture_GetTextureType_private(glitchTexture);
			if(glitchTextureType == glitch.video.E_TEXTURE_TYPE.ETT_2D)
				return new Texture2D(glitchTexture, autoRelease);
			else if(glitchTextureType == glitch.video.E_TEXTURE_TYPE.ETT_3D)
				return new Texture3D(glitchTexture, autoRelease);
			else if(glitchTextureType == glitch.video.E_TEXTURE_TYPE.ETT_CUBE_MAP)
				return new TextureCube(glitchTexture, autoRelease);


			return new Texture((IntPtr)glitchTexture, autoRelease);
		}

        /// <summary>
        /// Managed writing applies only to a Texture2D saved with a .16f extension. Every other
        /// case, including a .16f name on a 3D or cube texture, goes to the native saver.
        /// </summary>
        public void Save(string fileName)
        {
            if (Path.GetExtension(fileName) == ".16f" && this is Texture2D)
            {
                // Only the four 16-bit float formats have a .16f channel count, so any other
                // format throws before the file is created.
                if (Format != PixelFormat.R16F && Format != PixelFormat.RG16F && Format != PixelFormat.RGB16F && Format != PixelFormat.RGBA16F)
                    throw new InvalidOperationException("Invalid pixel format.");

                Texture2D this2D = (Texture2D)this;

                // File.Create writes straight to the file system, whereas loading reads through
                // AssetStream.
                using (BinaryWriter output = new BinaryWriter(File.Create(fileName)))
                {
                    output.Write(Width);
                    output.Write(Height);
                    // Inverse of the mapping in HandleFromFile: R16F gives 1, RG16F 2, RGB16F 3
                    // and RGBA16F 4.
                    output.Write(Format == PixelFormat.R16F ? 1 : Format == PixelFormat.RG16F ? 2 : Format == PixelFormat.RGB16F ? 3 : 4);

                    // Only level 0 is written, matching the single level the loader fills.
                    byte[] data = new byte[this2D.Levels[0].SizeInBytes];
                    this2D.Levels[0].GetPixels(data);
                    output.Write(data);
                }
            }
            else
                Texture_Save_private(Handle, fileName);
        }

		/// <summary>
		/// Returns the current Name. It equals the file name only where a load path set it, as the
		/// .16f loader does.
		/// </summary>
		public String SourceFileName { get { return Name; } }

        #region Attribute accessors

		public void GenerateMipMaps()
        {
            Texture_GenerateMipMaps_private(Handle);
        }

		public int LevelCount
		{
			get { return Texture_GetLevelCount_private(Handle); }
		}

		public int Width
		{
			get { return Texture_GetWidth_private(Handle); }
		}
		
		public int Height
		{
			get { return Texture_GetHeight_private(Handle); }
		}

		public int Size
		{
			get { return Texture_GetSizeInBytes_private(Handle); }
		}
		
		/// <summary>
		/// Native formats with no managed counterpart come back as PixelFormat.Unknown.
		/// </summary>
		public PixelFormat Format
		{
			get { return FromGlitchFormat(Texture_GetPixelFormat_private(Handle)); }
		}

		/// <summary>
		/// Each read copies the native ANSI name into a new string.
		/// </summary>
		public String Name
		{
			get { return GetName_private(Handle); }
			// The setter does nothing when the value equals the current name. Otherwise a null or
			// empty value throws NullReferenceException before reaching the native side.
			set { if(value != GetName_private(Handle)){ if(String.IsNullOrEmpty(value)) throw new System.NullReferenceException(); SetName_private(Handle, value); }}
		}

        /// <summary>
        /// Maps the thirteen shared formats one to one; any other native value returns
        /// PixelFormat.Unknown instead of throwing.
        /// </summary>
        public static PixelFormat FromGlitchFormat(glitch.video.E_PIXEL_FORMAT glitchFormat)
        {
            if (glitchFormat == glitch.video.E_PIXEL_FORMAT.EPF_RGBA8)
                return PixelFormat.RGBA8;
            else if (glitchFormat == glitch.video.E_PIXEL_FORMAT.EPF_RGBA8_SRGB)
                return PixelFormat.RGBA8_SRGB;
            else if (glitchFormat == glitch.video.E_PIXEL_FORMAT.EPF_BGRA8)
                return PixelFormat.BGRA8;
            else if (glitchFormat == glitch.video.E_PIXEL_FORMAT.EPF_BGRX8)
                return PixelFormat.BGRX8;
            else if (glitchFormat == glitch.video.E_PIXEL_FORMAT.EPF_BGR8)
                return PixelFormat.BGR8;
            else if (glitchFormat == glitch.video.E_PIXEL_FORMAT.EPF_R16F)
                return PixelFormat.R16F;
            else if (glitchFormat == glitch.video.E_PIXEL_FORMAT.EPF_RG16F)
                return PixelFormat.RG16F;
            else if (glitchFormat == glitch.video.E_PIXEL_FORMAT.EPF_RGB16F)
                return PixelFormat.RGB16F;
            else if (glitchFormat == glitch.video.E_PIXEL_FORMAT.EPF_RGBA16F)
                return PixelFormat.RGBA16F;
            else if (glitchFormat == glitch.video.E_PIXEL_FORMAT.EPF_RGBA32F)
                return PixelFormat.RGBA32F;
            else if (glitchFormat == glitch.video.E_PIXEL_FORMAT.EPF_A2_BGR10)
                return PixelFormat.A2_BGR10;
            else if (glitchFormat == glitch.video.E_PIXEL_FORMAT.EPF_B10F_G11F_R11F)
                return PixelFormat.B10F_G11F_R11F;
            else if (glitchFormat == glitch.video.E_PIXEL_FORMAT.EPF_E5_BGR9)
                return PixelFormat.E5_BGR9;

            return PixelFormat.Unknown;
        }

        /// <summary>
        /// Inverse of FromGlitchFormat, with Unknown also mapped to EPF_UNKNOWN. Any PixelFormat
        /// outside these fourteen cases throws InvalidOperationException.
        /// </summary>
        public static glitch.video.E_PIXEL_FORMAT ToGlitchFormat(PixelFormat format)
        {
            switch (format)
            {
                case PixelFormat.RGBA8: return glitch.video.E_PIXEL_FORMAT.EPF_RGBA8;
                case PixelFormat.RGBA8_SRGB: return glitch.video.E_PIXEL_FORMAT.EPF_RGBA8_SRGB;
                case PixelFormat.BGRA8: return glitch.video.E_PIXEL_FORMAT.EPF_BGRA8;
                case PixelFormat.BGRX8: return glitch.video.E_PIXEL_FORMAT.EPF_BGRX8;
                case PixelFormat.BGR8: return glitch.video.E_PIXEL_FORMAT.EPF_BGR8;
                case PixelFormat.R16F: return glitch.video.E_PIXEL_FORMAT.EPF_R16F;
                case PixelFormat.RG16F: return glitch.video.E_PIXEL_FORMAT.EPF_RG16F;
                case PixelFormat.RGB16F: return glitch.video.E_PIXEL_FORMAT.EPF_RGB16F;
                case PixelFormat.RGBA16F: return glitch.video.E_PIXEL_FORMAT.EPF_RGBA16F;
                case PixelFormat.RGBA32F: return glitch.video.E_PIXEL_FORMAT.EPF_RGBA32F;
                case PixelFormat.Unknown: return glitch.video.E_PIXEL_FORMAT.EPF_UNKNOWN;
                case PixelFormat.A2_BGR10: return glitch.video.E_PIXEL_FORMAT.EPF_A2_BGR10;
                case PixelFormat.B10F_G11F_R11F: return glitch.video.E_PIXEL_FORMAT.EPF_B10F_G11F_R11F;
                case PixelFormat.E5_BGR9 : return glitch.video.E_PIXEL_FORMAT.EPF_E5_BGR9;
                default: throw new InvalidOperationException("Unknown pixel format.");
            }
        }

        /// <summary>
        /// Converts the format first, so a format ToGlitchFormat cannot map throws before the
        /// native query runs.
        /// </summary>
        public static bool HasAlpha(PixelFormat format)
        {
            var glitchFormat = Texture.ToGlitchFormat(format);
            return Texture_HasAlpha_private(glitchFormat);
        }

        /// <summary>
        /// Same conversion and exception behavior as HasAlpha, followed by the sRGB query.
        /// </summary>
        public static bool IsSRGB(PixelFormat format)
        {
            var glitchFormat = Texture.ToGlitchFormat(format);
            return Texture_IsSRGB_private(glitchFormat);
        }
        #endregion


        /// <summary>
        /// The getter builds managed flags from the native pair. A LINEAR mag filter adds
        /// MinPointMagLinearMipPoint. A min filter of LINEAR_MIPMAP_LINEAR, LINEAR_MIPMAP_NEAREST
        /// or LINEAR adds MinLinearMagPointMipPoint. A min filter that blends mip levels linearly
        /// adds PointMipLinear. A min filter of LINEAR or NEAREST adds PointMipNone.
        /// </summary>
        public TextureFilter Filter
        {
            get
            {
                var magFilter = Texture_GetMagFilter_private(Handle);
                var minFilter = Texture_GetMinFilter_private(Handle);

                var isMinLinear = (magFilter == glitch.video.E_TEXTURE_FILTER_TYPE.ETFT_LINEAR);
                bool usesMips = (minFilter == glitch.video.E_TEXTURE_FILTER_TYPE.ETFT_LINEAR_MIPMAP_LINEAR || minFilter == glitch.video.E_TEXTURE_FILTER_TYPE.ETFT_LINEAR_MIPMAP_NEAREST || minFilter == glitch.video.E_TEXTURE_FILTER_TYPE.ETFT_LINEAR);
                bool usesLinearMips = (minFilter == glitch.video.E_TEXTURE_FILTER_TYPE.ETFT_LINEAR_MIPMAP_LINEAR || minFilter == glitch.video.E_TEXTURE_FILTER_TYPE.ETFT_NEAREST_MIPMAP_LINEAR);
                bool isMinLinear2 = (minFilter == glitch.video.E_TEXTURE_FILTER_TYPE.ETFT_LINEAR || minFilter == glitch.video.E_TEXTURE_FILTER_TYPE.ETFT_NEAREST);

                var f = TextureFilter.Point;
                if (usesMips)
                    f |= TextureFilter.MinLinearMagPointMipPoint;
                if (isMinLinear)
                    f |= TextureFilter.MinPointMagLinearMipPoint;

                if (usesLinearMips)
                    f |= TextureFilter.PointMipLinear;
                if (isMinLinear2)
                    f |= TextureFilter.PointMipNone;

                // When the flags add up to Linear and the native anisotropy is above 1, the
                // texture is reported as Anisotropic. Example: mag LINEAR with min
                // LINEAR_MIPMAP_LINEAR gives MinLinearMagPointMipPoint | MinPointMagLinearMipPoint
                // | PointMipLinear, which is then checked against Linear.
                if (f == TextureFilter.Linear && Texture_GetAnisotropy_private(Handle) > 1.0f)
                    f = TextureFilter.Anisotropic;


                return f; 
            }
            // Reads the same four flags the getter sets, so a value from the getter maps back to
            // the native pair it came from. Example: MinLinearMagPointMipPoint | PointMipLinear
            // gives mag NEAREST and min LINEAR_MIPMAP_LINEAR. MinLinearMagPointMipPoint alone
            // gives min LINEAR_MIPMAP_NEAREST, and no flags give NEAREST_MIPMAP_NEAREST.
            set
            {
                // Anisotropic is matched by equality before the flag tests and sets linear mag,
                // LINEAR_MIPMAP_LINEAR min and the current process-wide DefaultAnisotropy.
                if (value == TextureFilter.Anisotropic)
                    Texture_SetTextureFilter_private(Handle, glitch.video.E_TEXTURE_FILTER_TYPE.ETFT_LINEAR, glitch.video.E_TEXTURE_FILTER_TYPE.ETFT_LINEAR_MIPMAP_LINEAR, Texture.DefaultAnisotropy);
                else
                {
                    bool isMinLinear = (value & (TextureFilter.MinLinearMagPointMipPoint)) != 0;
                    bool isLinear = (value & TextureFilter.MinPointMagLinearMipPoint) != 0;
                    bool usesMips = (value & TextureFilter.PointMipLinear) != 0;
                    bool usesLinearMips = (value & TextureFilter.PointMipNone) != 0;

                    var magFilter = isLinear ? glitch.video.E_TEXTURE_FILTER_TYPE.ETFT_LINEAR : glitch.video.E_TEXTURE_FILTER_TYPE.ETFT_NEAREST;
                    var minFilter = isMinLinear ? (usesMips ? glitch.video.E_TEXTURE_FILTER_TYPE.ETFT_LINEAR_MIPMAP_LINEAR : (usesLinearMips ? glitch.video.E_TEXTURE_FILTER_TYPE.ETFT_LINEAR : glitch.video.E_TEXTURE_FILTER_TYPE.ETFT_LINEAR_MIPMAP_NEAREST)) :
                        (usesMips ? glitch.video.E_TEXTURE_FILTER_TYPE.ETFT_NEAREST_MIPMAP_LINEAR : (usesLinearMips ? glitch.video.E_TEXTURE_FILTER_TYPE.ETFT_NEAREST : glitch.video.E_TEXTURE_FILTER_TYPE.ETFT_NEAREST_MIPMAP_NEAREST));

                    // Every non-anisotropic setting resets anisotropy to 1, which keeps the getter
                    // from reporting Anisotropic afterwards.
                    Texture_SetTextureFilter_private(Handle, magFilter, minFilter, 1f);
                }
            }
        }

		/// <summary>
		/// Casts straight between TextureWrap and the native clamp enum, so the two enums must keep
		/// the same numeric values.
		/// </summary>
		public TextureWrap WrapMode
        {
            get { return (TextureWrap)Texture_GetWrapMode_private(Handle); }
			set { Texture_SetWrapMode_private(Handle, (glitch.video.E_TEXTURE_CLAMP)value); }
        }

        /// <summary>
        /// Guards Dispose2 so that the Disposing event and CloseHandle run at most once.
        /// </summary>
        private bool disposed;
        /// <summary>
        /// Runs Dispose2(true), which raises Disposing, then suppresses the finalizer and its
        /// warning.
        /// </summary>
        void IDisposable.Dispose()
        {
            Dispose2(true);
            GC.SuppressFinalize(this);
        }

        public void Dispose()
        {
            ((IDisposable)this).Dispose();
        }

        /// <summary>
        /// With disposing false only CloseHandle runs, so the event, and with it the native texture
        /// release, is skipped. Copying Disposing into eh before the null test keeps a handler
        /// removed in between from causing a null call.
        /// </summary>
        protected virtual void Dispose2(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    var eh = Disposing;
                    if (eh != null)
                        eh();

                }

                CloseHandle();

                disposed = true; 
            }
        }

        /// <summary>
        /// Runs only for instances never disposed whose finalization InitHandle or InitSelf did not
        /// suppress. It writes a warning and does not call Dispose2.
        /// </summary>
        ~Texture()
        {
            System.Console.WriteLine("WARNING: Object of type Texture was not disposed");
        }
        #endregion

        #region Helpers
        /// <summary>
        /// Second native pointer, separate from Handle. Set only through InitSelf and destroyed in
        /// CloseHandle.
        /// </summary>
        [TemplateIgnore(true)]
        private IntPtr self;

        /// <summary>
        /// With autoDestroy false, the instance never destroys self, and its finalizer is
        /// suppressed.
        /// </summary>
        protected void InitSelf(IntPtr _self, bool autoDestroy = true)
        {
            this.self = _self;
            this.autoDestroy = autoDestroy;
            if (!autoDestroy)
                System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Destroys self once and zeroes it, so repeated calls do nothing; pointers marked not to
        /// auto-destroy are left alone.
        /// </summary>
        private void CloseHandle()
        {
            if (this.self != IntPtr.Zero && this.autoDestroy)
            {
                Texture_Destruct(this.self);
                this.self = IntPtr.Zero;
            }
        }
        #endregion

        #region Imported Methods
        /// <summary>
        /// The protected static forwarders from here down give derived classes the native calls
        /// without exposing the imports themselves.
        /// </summary>
        protected static IntPtr CreateGlitchTexture_private(String name, int width, int height, glitch.video.E_PIXEL_FORMAT format, [MarshalAs(UnmanagedType.U1)] Boolean mipMaps, [MarshalAs(UnmanagedType.U1)] Boolean onlyClientLevel0)
        {
            return Texture_CreateGlitchTexture_private(name, width, height, format, mipMaps, onlyClientLevel0);
        }

        protected static IntPtr CreateGlitchTexture3D_private(String name, int width, int height, int depth, glitch.video.E_PIXEL_FORMAT format, [MarshalAs(UnmanagedType.U1)] Boolean mipMaps)
        {
            return Texture_CreateGlitchTexture3D_private(name, width, height, depth, format, mipMaps);
        }

        protected static IntPtr CreateGlitchTextureCube_private(String name, int width, int height, glitch.video.E_PIXEL_FORMAT format, [MarshalAs(UnmanagedType.U1)] Boolean mipMaps)
        {
            return Texture_CreateGlitchTextureCube_private(name, width, height, format, mipMaps);
        }

        protected static IntPtr LoadGlitchTexture_private(String fileName, CreateOptions options)
        {
            return Texture_LoadGlitchTexture_private(fileName, options);
        }

        protected static IntPtr GetGlitchTexture_private(String name)
        {
            return Texture_GetGlitchTexture_private(name);
        }

        /// <summary>
        /// Copies the returned ANSI string; the native pointer itself is not freed here.
        /// </summary>
        protected static String GetDebugName_private(IntPtr texture)
        {
            return Marshal.PtrToStringAnsi(Texture_GetDebugName_private(texture));
        }

        protected static void SetDebugName_private(IntPtr texture, String value)
        {
            Texture_SetDebugName_private(texture, value);
        }

        /// <summary>
        /// Backs the Name property, with the same copying as GetDebugName_private.
        /// </summary>
        protected static String GetName_private(IntPtr texture)
        {
            return Marshal.PtrToStringAnsi(Texture_GetName_private(texture));
        }

        protected static void SetName_private(IntPtr texture, String name)
        {
            Texture_SetName_private(texture, name);
        }

        protected static int GetWidth_private(IntPtr texture)
        {
            return Texture_GetWidth_private(texture);
        }

        protected static int GetSizeInBytes_private(IntPtr texture)
        {
            return Texture_GetSizeInBytes_private(texture);
        }

        protected static int GetHeight_private(IntPtr texture)
        {
            return Texture_GetHeight_private(texture);
        }

        protected static int GetDepth_private(IntPtr texture)
        {
            return Texture_GetDepth_private(texture);
        }

        protected static glitch.video.E_PIXEL_FORMAT GetPixelFormat_private(IntPtr texture)
        {
            return Texture_GetPixelFormat_private(texture);
        }

        protected static glitch.video.E_TEXTURE_TYPE GetTextureType_private(IntPtr texture)
        {
            return Texture_GetTextureType_private(texture);
        }

        protected static int GetLevelWidth_private(IntPtr texture, int level)
        {
            return Texture_GetLevelWidth_private(texture, level);
        }

        protected static int GetLevelHeight_private(IntPtr texture, int level)
        {
            return Texture_GetLevelHeight_private(texture, level);
        }

        protected static int GetLevelDepth_private(IntPtr texture, int level)
        {
            return Texture_GetLevelDepth_private(texture, level);
        }

        protected static int GetLevelCount_private(IntPtr texture)
        {
            return Texture_GetLevelCount_private(texture);
        }

        protected static int GetLevelPitch_private(IntPtr texture, int level)
        {
            return Texture_GetLevelPitch_private(texture, level);
        }

        protected static int GetLevelSlicePitch_private(IntPtr texture, int level)
        {
            return Texture_GetLevelSlicePitch_private(texture, level);
        }

        protected static int GetLevelSizeInBytes_private(IntPtr texture, int level)
        {
            return Texture_GetLevelSizeInBytes_private(texture, level);
        }

        protected static void SetPixels_private(IntPtr texture, int level, IntPtr data)
        {
            Texture_SetPixels_private(texture, level, data);
        }

        protected static void SetCubePixels_private(IntPtr texture, int level, glitch.video.E_TEXTURE_CUBE_MAP_FACE face, IntPtr data)
        {
            Texture_SetCubePixels_private(texture, level, face, data);
        }

        protected static void GetPixels_private(IntPtr texture, int level, IntPtr data)
        {
            Texture_GetPixels_private(texture, level, data);
        }

        protected static void GetCubePixels_private(IntPtr texture, int level, glitch.video.E_TEXTURE_CUBE_MAP_FACE face, IntPtr data)
        {
            Texture_GetCubePixels_private(texture, level, face, data);
        }

        protected static void GenerateMipMaps_private(IntPtr texture)
        {
            Texture_GenerateMipMaps_private(texture);
        }

        /// <summary>
        /// Performs the actual native release for Texture_Disposing and ReleaseTextureHandle.
        /// </summary>
        protected static void Release_private(IntPtr texture)
        {
            Texture_Release_private(texture);
        }

        protected static void SetMagFilter_private(IntPtr texture, glitch.video.E_TEXTURE_FILTER_TYPE filterType)
        {
            Texture_SetMagFilter_private(texture, filterType);
        }

        protected static glitch.video.E_TEXTURE_FILTER_TYPE GetMagFilter_private(IntPtr texture)
        {
            return Texture_GetMagFilter_private(texture);
        }

        protected static void SetMinFilter_private(IntPtr texture, glitch.video.E_TEXTURE_FILTER_TYPE filterType)
        {
            Texture_SetMinFilter_private(texture, filterType);
        }

        protected static glitch.video.E_TEXTURE_FILTER_TYPE GetMinFilter_private(IntPtr texture)
        {
            return Texture_GetMinFilter_private(texture);
        }

        protected static void SetAnisotropy_private(IntPtr texture, float value)
        {
            Texture_SetAnisotropy_private(texture, value);
        }

        protected static float GetAnisotropy_private(IntPtr texture)
        {
            return Texture_GetAnisotropy_private(texture);
        }

        protected static void SetTextureFilter_private(IntPtr texture, glitch.video.E_TEXTURE_FILTER_TYPE magFilterType, glitch.video.E_TEXTURE_FILTER_TYPE minFilterType, float anisotropy)
        {
			Texture_SetTextureFilter_private(texture, magFilterType, minFilterType, anisotropy);
        }

        protected static void SetWrapMode_private(IntPtr texture, glitch.video.E_TEXTURE_CLAMP value)
        {
			Texture_SetWrapMode_private(texture, value);
        }

        protected static glitch.video.E_TEXTURE_CLAMP GetWrapMode_private(IntPtr texture)
        {
            return Texture_GetWrapMode_private(texture);
        }

        protected static void Save_private(IntPtr texture, String fileName)
        {
            Texture_Save_private(texture, fileName);
        }

        /// <summary>
        /// Public, unlike the other forwarders, and takes only a file name, so callers need no
        /// Texture instance.
        /// </summary>
        public static void OnDataChanged(String fileName)
        {
            Texture_OnDataChanged(fileName);
        }

        protected static bool HasAlpha_private(glitch.video.E_PIXEL_FORMAT pf)
        {
            return Texture_HasAlpha_private(pf);
        }

        protected static bool IsSRGB_private(glitch.video.E_PIXEL_FORMAT pf)
        {
            return Texture_IsSRGB_private(pf);
        }

        /// <summary>
        /// Static and stored on the native side; the Filter setter reads it whenever a texture is
        /// set to Anisotropic.
        /// </summary>
        public static float DefaultAnisotropy
        {
            get { return Texture_GetDefaultAnisotropy(); }
	        set { Texture_SetDefaultAnisotropy(value); }
        }
        #endregion
    }
}
