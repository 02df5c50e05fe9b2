/*
 * Wraps a native text field object behind a managed handle. The constructor calls the virtual
 * ConstructNative, which gets a handle from NativeTextfield_Construct and stores it through
 * InitSelf, then calls Init. Each public method takes the live handle from GetLiveSelf, which
 * throws ObjectDisposedException once the handle is zeroed, and forwards its arguments to the
 * matching native export. Dispose raises Disposing, destroys the native object once and marks the
 * wrapper disposed. The same file holds a byte-array comparison extension that can mask the last
 * byte.
 */
using Ixtarex.Templates;
using System;
using System.Runtime.InteropServices;

namespace Ixtarex.Engine
{
	public class NativeTextfield : IDisposable, INativeReference
	{
		/// <summary>
		/// These values cross to native as ints (Default=0, Number=1, URL=2), so reordering them
		/// changes what native code receives.
		/// </summary>
		public enum SoftKeyboardType
		{
			Default,
			Number,
			URL
		};

		[TemplateIgnore(true)]
		private IntPtr self;
		private bool disposed;
		private bool autoDestroy = true;

		// Destructor
		[DllImport("nativeengine", CallingConvention=CallingConvention.Cdecl)]
		private static extern void NativeTextfield_Destruct(IntPtr self);

		// Constructors
		[DllImport("nativeengine", CallingConvention=CallingConvention.Cdecl)]
		private static extern IntPtr NativeTextfield_Construct();

		// Methods
		[DllImport("nativeengine", CallingConvention=CallingConvention.Cdecl)]
		private static extern void NativeTextfield_Init(IntPtr self);

		[DllImport("nativeengine", CallingConvention=CallingConvention.Cdecl)]
		private static extern void NativeTextfield_SetData(IntPtr self, IntPtr data);

		[DllImport("nativeengine", CallingConvention=CallingConvention.Cdecl)]
		private static extern void NativeTextfield_SetStyleSheet(IntPtr self, string css);

		[DllImport("nativeengine", CallingConvention=CallingConvention.Cdecl)]
		private static extern void NativeTextfield_GetMetrics(IntPtr self, IntPtr metrics);

		[DllImport("nativeengine", CallingConvention=CallingConvention.Cdecl)]
		private static extern void NativeTextfield_Render(IntPtr self, RenderNativeData data);

		/// <summary>
		/// U1 marshals the bool return as a single byte.
		/// </summary>
		[DllImport("nativeengine", CallingConvention=CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.U1)]
		private static extern bool NativeTextfield_GetLineMetrics(IntPtr self, System.Int32 line, IntPtr lineMetrics);

		[DllImport("nativeengine", CallingConvention=CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.U1)]
		private static extern bool NativeTextfield_GetCharBoundaries(IntPtr self, System.Int32 charIndex, IntPtr bound);

		[DllImport("nativeengine", CallingConvention=CallingConvention.Cdecl)]
		private static extern void NativeTextfield_SetFocus(IntPtr self, [MarshalAs(UnmanagedType.U1)] bool hasFocus);

		[DllImport("nativeengine", CallingConvention=CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.U1)]
		private static extern bool NativeTextfield_IsContentChanged(IntPtr self);

		[DllImport("nativeengine", CallingConvention=CallingConvention.Cdecl)]
		private static extern void NativeTextfield_ClearContentChanged(IntPtr self);

		[DllImport("nativeengine", CallingConvention=CallingConvention.Cdecl)]
		private static extern IntPtr NativeTextfield_GetHyperlink(IntPtr self, float x, float y);

		[DllImport("nativeengine", CallingConvention=CallingConvention.Cdecl)]
		private static extern void NativeTextfield_AddFilter(IntPtr self, IntPtr fParams, IntPtr bParams, Int32 Id);

		[DllImport("nativeengine", CallingConvention=CallingConvention.Cdecl)]
		private static extern void NativeTextfield_RemoveFilters(IntPtr self);

		[DllImport("nativeengine", CallingConvention=CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.U1)]
		private static extern bool NativeTextfield_PreloadGlyphs(IntPtr self);

		[DllImport("nativeengine", CallingConvention=CallingConvention.Cdecl)]
		private static extern void NativeTextfield_SetGlyphTransforms(IntPtr self, IntPtr list);

		[DllImport("nativeengine", CallingConvention=CallingConvention.Cdecl)]
		private static extern NativeTextfield.SoftKeyboardType NativeTextfield_GetKeyboardType(IntPtr self);

		[DllImport("nativeengine", CallingConvention=CallingConvention.Cdecl)]
		private static extern void NativeTextfield_SetKeyboardType(IntPtr self, NativeTextfield.SoftKeyboardType type);

		/// <summary>
		/// ConstructNative is virtual and runs from this constructor, so an override executes
		/// before any derived constructor body.
		/// </summary>
		public NativeTextfield()
		{
			ConstructNative();
			Init();
		}

		[TemplateIgnore(true)]
		IntPtr INativeReference.Self
		{
			get { return self; }
		}

		protected event Action Disposing;

		/// <summary>
		/// With autoDestroy false the handle is not owned: finalization is suppressed and
		/// CloseHandle leaves the native object alone.
		/// </summary>
		protected void InitSelf(IntPtr _self, bool autoDestroy = true)
		{
			self = _self;
			this.autoDestroy = autoDestroy;
			if (!autoDestroy)
				GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Zeroing self makes later GetLiveSelf calls throw and makes repeated closes no-ops.
		/// </summary>
		private void CloseHandle()
		{
			if (self == IntPtr.Zero || !autoDestroy)
				return;
			NativeTextfield_Destruct(self);
			self = IntPtr.Zero;
		}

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
		/// The disposed flag makes a second call return early. Disposing fires only when disposing
		/// is true, which is the case on the Dispose path.
		/// </summary>
		protected virtual void Dispose2(bool disposing)
		{
			if (disposed)
				return;
			if (disposing)
			{
				Action handler = Disposing;
				if (handler != null)
					handler();
			}
			CloseHandle();
			disposed = true;
		}

		/// <summary>
		/// The finalizer only warns; it does not call Dispose2 or release the native object.
		/// </summary>
		~NativeTextfield()
		{
			Console.WriteLine("WARNING: Object of type NativeTextfield was not disposed");
		}

		protected virtual void ConstructNative()
		{
			InitSelf(NativeTextfield_Construct(), true);
		}

		/// <summary>
		/// The function name is used only in the exception message.
		/// </summary>
		private IntPtr GetLiveSelf(string function)
		{
			IntPtr ptr = ((INativeReference)this).Self;
			if (ptr == IntPtr.Zero)
				throw new ObjectDisposedException("NativeTextfield", "Failed to call " + function + ". NativeTextfield is disposed.");
			return ptr;
		}

		public void Init()
		{
			NativeTextfield_Init(GetLiveSelf("NativeTextfield_Init"));
		}

		public void SetData(IntPtr data)
		{
			NativeTextfield_SetData(GetLiveSelf("NativeTextfield_SetData"), data);
		}

		public void SetStyleSheet(string css)
		{
			NativeTextfield_SetStyleSheet(GetLiveSelf("NativeTextfield_SetStyleSheet"), css);
		}

		public void GetMetrics(IntPtr metrics)
		{
			NativeTextfield_GetMetrics(GetLiveSelf("NativeTextfield_GetMetrics"), metrics);
		}

		public void Render(RenderNativeData data)
		{
			NativeTextfield_Render(GetLiveSelf("NativeTextfield_Render"), data);
		}

		public bool GetLineMetrics(int line, IntPtr lineMetrics)
		{
			return NativeTextfield_GetLineMetrics(GetLiveSelf("NativeTextfield_GetLineMetrics"), line, lineMetrics);
		}

		public bool GetCharBoundaries(int charIndex, IntPtr bound)
		{
			return NativeTextfield_GetCharBoundaries(GetLiveSelf("NativeTextfield_GetCharBoundaries"), charIndex, bound);
		}

		public void SetFocus(bool hasFocus)
		{
			NativeTextfield_SetFocus(GetLiveSelf("NativeTextfield_SetFocus"), hasFocus);
		}

		public bool IsContentChanged()
		{
			return NativeTextfield_IsContentChanged(GetLiveSelf("NativeTextfield_IsContentChanged"));
		}

		public void ClearContentChanged()
		{
			NativeTextfield_ClearContentChanged(GetLiveSelf("NativeTextfield_ClearContentChanged"));
		}

		public string GetHyperlink(float x, float y)
		{
			IntPtr link = NativeTextfield_GetHyperlink(GetLiveSelf("NativeTextfield_GetHyperlink"), x, y);
			// The text is copied from the native pointer as ANSI, and a zero pointer gives null.
			// The native buffer is not freed here.
			return Marshal.PtrToStringAnsi(link);
		}

		public void AddFilter(IntPtr fParams, IntPtr bParams, int Id)
		{
			NativeTextfield_AddFilter(GetLiveSelf("NativeTextfield_AddFilter"), fParams, bParams, Id);
		}

		public void RemoveFilters()
		{
			NativeTextfield_RemoveFilters(GetLiveSelf("NativeTextfield_RemoveFilters"));
		}

		public bool PreloadGlyphs()
		{
			return NativeTextfield_PreloadGlyphs(GetLiveSelf("NativeTextfield_PreloadGlyphs"));
		}

		public void SetGlyphTransforms(IntPtr list)
		{
			NativeTextfield_SetGlyphTransforms(GetLiveSelf("NativeTextfield_SetGlyphTransforms"), list);
		}

		/// <summary>
		/// Unlike the methods above, this property passes Self to native without the disposed
		/// check.
		/// </summary>
		public NativeTextfield.SoftKeyboardType KeyboardType
		{
			get { return NativeTextfield_GetKeyboardType(((INativeReference)this).Self); }
			set { NativeTextfield_SetKeyboardType(((INativeReference)this).Self, value); }
		}
	}
}

namespace Ixtarex.Engine
{
	/// <summary>
	/// Extension methods that compare byte arrays through raw pointers.
	/// </summary>
	public static class ByteArrayExtentions
	{
		/// <summary>
		/// Compares the whole arrays, which therefore must have equal lengths.
		/// </summary>
		public static bool Compare(this byte[] a1, byte[] a2, int paddingSize = 0)
		{
			return UnsafeCompare(a1, a2, paddingSize: paddingSize);
		}

		/// <summary>
		/// A length of -1 compares the whole arrays and requires equal lengths; otherwise only the
		/// first length bytes of each are compared. A nonzero paddingSize compares the last byte of
		/// the range only on its masked bits.
		/// </summary>
		public unsafe static bool UnsafeCompare(this byte[] a1, byte[] a2, int length = -1, int paddingSize = 0)
		{
			// Null on either side, even both, returns false.
			if (a1 == null || a2 == null)
				return false;

			if (length == -1)
			{
				if (a1.Length != a2.Length)
					return false;
				length = a1.Length;
			}
			else
			{
				if (length > a1.Length || length > a2.Length)
					return false;
			}

			// Padding needs a last byte to mask, so an empty range with padding returns false.
			if (paddingSize != 0 && length == 0)
				return false;

			fixed (byte* p1 = a1)
			{
				fixed (byte* p2 = a2)
				{
					byte* x1 = p1, x2 = p2;
					// With padding, the last byte is held out of the bulk comparison and checked
					// afterwards under the mask.
					int l = paddingSize == 0 ? length : length - 1;
					// Compares 8 bytes at a time, then 4, 2 and 1 according to the low bits of l.
					// For l = 15: one long, then an int, a short and a byte, which gives 8 + 4 + 2
					// + 1 = 15.
					for (int i = 0; i < l / 8; i++, x1 += 8, x2 += 8)
						if (*((long*)x1) != *((long*)x2)) return false;
					if ((l & 4) != 0) { if (*((int*)x1) != *((int*)x2)) return false; x1 += 4; x2 += 4; }
					if ((l & 2) != 0) { if (*((short*)x1) != *((short*)x2)) return false; x1 += 2; x2 += 2; }
					if ((l & 1) != 0) { if (*x1 != *x2) return false; x1 += 1; x2 += 1; }

					if (paddingSize != 0)
					{
						// The mask keeps the low 8 - paddingSize bits. paddingSize 3 gives 0x1F,
						// and paddingSize 8 or more gives 0, so the last byte always matches.
						byte mask = (byte)(0xff >> paddingSize);
						return ((byte)(*x1 & mask)) == ((byte)(*x2 & mask));
					}
					return true;
				}
			}
		}
	}
}
