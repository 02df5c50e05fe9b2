/*
 * Exposes a native game-options and device-information library to managed code through static
 * P/Invoke calls into "nativeengine", using the cdecl convention and ANSI strings. Numbers and
 * Booleans come back directly, but text comes back as native string pointers. The device-text
 * properties copy each pointer into a managed string with ConvertToString and then release it. The
 * option-name, string-option and profile-name methods instead hand the raw IntPtr to the caller.
 * Options are set up from a JSON string and a client id, counted per type, listed by index and
 * read by name. Nothing is cached on the managed side, so every read calls into native code again.
 */
using System;
using System.Runtime.InteropServices;
using DESC = Ixtarex.Engine.GameOptionManager;

namespace Ixtarex.Engine
{
	/// <summary>
	/// This is a .NET wrapper class on the native C++ GameOptionManager.
	/// </summary>
	public class GameOptionManager
	{
		#region Native exported functions

		/// <summary>
		/// UnmanagedType.I1 makes the marshaller read a single byte for the Boolean result; the
		/// default bool marshalling would read a four-byte Win32 BOOL instead.
		/// </summary>
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		[return:MarshalAs(UnmanagedType.I1)]
		private static extern bool GameOptionManager_IsGameOptionEnabled();

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		[return:MarshalAs(UnmanagedType.I1)]
		private static extern bool GameOptionManager_IsGameOptionInitialized();

		/// <summary>
		/// Both strings are marshalled as null-terminated ANSI copies that last only for the call,
		/// and the JSON is passed through unparsed. A null managed string reaches native code as a
		/// null pointer.
		/// </summary>
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		private static extern void GameOptionManager_InitializeGameOption([MarshalAs(UnmanagedType.LPStr)] string gameoptionsJson, [MarshalAs(UnmanagedType.LPStr)] string clientId);

		/// <summary>
		/// The four count functions pair with the four name-by-index functions below, one pair per
		/// option type (int, float, Boolean, string).
		/// </summary>
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		private static extern int GameOptionManager_GetIntOptionsCount();

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		private static extern int GameOptionManager_GetFloatOptionsCount();

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		private static extern int GameOptionManager_GetBooleanOptionsCount();

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		private static extern int GameOptionManager_GetStringOptionsCount();

		/// <summary>
		/// The name getters return a native pointer rather than a string, so the caller decides how
		/// to turn it into text.
		/// </summary>
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		private static extern IntPtr GameOptionManager_GetIntOptionName(int index);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		private static extern IntPtr GameOptionManager_GetFloatOptionName(int index);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		private static extern IntPtr GameOptionManager_GetBooleanOptionName(int index);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		private static extern IntPtr GameOptionManager_GetStringOptionName(int index);

		/// <summary>
		/// These getters look an option up by its name string; whatever the native side returns for
		/// an unknown name is passed through unchanged.
		/// </summary>
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		private static extern int GameOptionManager_GetOptionInt([MarshalAs(UnmanagedType.LPStr)] string pref);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		private static extern float GameOptionManager_GetOptionFloat([MarshalAs(UnmanagedType.LPStr)] string pref);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		[return:MarshalAs(UnmanagedType.I1)]
		private static extern bool GameOptionManager_GetOptionBoolean([MarshalAs(UnmanagedType.LPStr)] string pref);

		/// <summary>
		/// Like the name getters, the string option value crosses back as a raw pointer instead of
		/// a marshalled string.
		/// </summary>
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		private static extern IntPtr GameOptionManager_GetOptionString([MarshalAs(UnmanagedType.LPStr)] string pref);

		/// <summary>
		/// There is no explicit MarshalAs here, but CharSet.Ansi on the import still marshals
		/// profileType as an ANSI string.
		/// </summary>
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		private static extern IntPtr GameOptionManager_GetLoadedProfileName(string profileType);

		/// <summary>
		/// Returns the device id.
		/// </summary>
		protected static IntPtr DeviceId_private
		{
			// Each read makes a fresh native call and returns the pointer as is. The public
			// DeviceId property sends it through ConvertToString, which frees it after copying. A
			// subclass reading this protected property directly gets a pointer that nothing here
			// releases.
			get{return GameOptionManager_GetDeviceId_private();}
		}
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		private static extern IntPtr GameOptionManager_GetDeviceId_private();

		/// <summary>
		/// Returns the device client id.
		/// </summary>
		protected static IntPtr DeviceClientId_private
		{
			get{return GameOptionManager_GetDeviceClientId_private();}
		}
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		private static extern IntPtr GameOptionManager_GetDeviceClientId_private();

		/// <summary>
		/// Returns the manufacturer of the device.
		/// </summary>
		protected static IntPtr DeviceManufacturer_private
		{
			get{return GameOptionManager_GetDeviceManufacturer_private();}
		}
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		private static extern IntPtr GameOptionManager_GetDeviceManufacturer_private();

		/// <summary>
		/// Returns the model of the device.
		/// </summary>
		protected static IntPtr DeviceModel_private
		{
			get{return GameOptionManager_GetDeviceModel_private();}
		}
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		private static extern IntPtr GameOptionManager_GetDeviceModel_private();

		/// <summary>
		/// Returns the platform of the device.
		/// </summary>
		protected static IntPtr DevicePlatform_private
		{
			get{return GameOptionManager_GetDevicePlatform_private();}
		}
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		private static extern IntPtr GameOptionManager_GetDevicePlatform_private();

		/// <summary>
		/// Returns the GPU of the device.
		/// </summary>
		protected static IntPtr DeviceGPU_private
		{
			get{return GameOptionManager_GetDeviceGPU_private();}
		}
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		private static extern IntPtr GameOptionManager_GetDeviceGPU_private();

		/// <summary>
		/// Returns the number of CPU cores of the device.
		/// </summary>
		public static int DeviceCPUNumCores
		{
			// Numeric device values such as this core count are returned straight from native code
			// on every read, with no conversion or caching.
			get{return GameOptionManager_GetDeviceCPUNumCores();}
		}
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		private static extern int GameOptionManager_GetDeviceCPUNumCores();

		/// <summary>
		/// Returns the maximum frequency of the CPU of the device.
		/// </summary>
		public static int DeviceCPUMaxFrequency
		{
			get{return GameOptionManager_GetDeviceCPUMaxFrequency();}
		}
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		private static extern int GameOptionManager_GetDeviceCPUMaxFrequency();

		/// <summary>
		/// Returns the build device of the device.
		/// </summary>
		protected static IntPtr DeviceBuildDevice_private
		{
			get{return GameOptionManager_GetDeviceBuildDevice_private();}
		}
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		private static extern IntPtr GameOptionManager_GetDeviceBuildDevice_private();

		/// <summary>
		/// Returns the build product of the device.
		/// </summary>
		protected static IntPtr DeviceBuildProduct_private
		{
			get{return GameOptionManager_GetDeviceBuildProduct_private();}
		}
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		private static extern IntPtr GameOptionManager_GetDeviceBuildProduct_private();

		/// <summary>
		/// Returns the chipset of the device.
		/// </summary>
		protected static IntPtr DeviceChipset_private
		{
			get{return GameOptionManager_GetDeviceChipset_private();}
		}
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		private static extern IntPtr GameOptionManager_GetDeviceChipset_private();

		/// <summary>
		/// Returns the architecture of the device.
		/// </summary>
		protected static IntPtr DeviceArchitecture_private
		{
			get{return GameOptionManager_GetDeviceArchitecture_private();}
		}
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		private static extern IntPtr GameOptionManager_GetDeviceArchitecture_private();

		/// <summary>
		/// Returns the micro architecture of the device.
		/// </summary>
		protected static IntPtr DeviceMicroArchitecture_private
		{
			get{return GameOptionManager_GetDeviceMicroArchitecture_private();}
		}
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		private static extern IntPtr GameOptionManager_GetDeviceMicroArchitecture_private();

		/// <summary>
		/// Returns the firmware of the device.
		/// </summary>
		protected static IntPtr DeviceFirmware_private
		{
			get{return GameOptionManager_GetDeviceFirmware_private();}
		}
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		private static extern IntPtr GameOptionManager_GetDeviceFirmware_private();

		/// <summary>
		/// Returns the total memory of the device.
		/// </summary>
		public static int DeviceTotalMemory
		{
			get{return GameOptionManager_GetDeviceTotalMemory();}
		}
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		private static extern int GameOptionManager_GetDeviceTotalMemory();

		/// <summary>
		/// Returns the pixel width of the device's resolution.
		/// </summary>
		public static int DevicePixelWidth
		{
			get{return GameOptionManager_GetDevicePixelWidth();}
		}
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		private static extern int GameOptionManager_GetDevicePixelWidth();

		/// <summary>
		/// Returns the pixel height of the device's resolution.
		/// </summary>
		public static int DevicePixelHeight
		{
			get{return GameOptionManager_GetDevicePixelHeight();}
		}
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		private static extern int GameOptionManager_GetDevicePixelHeight();

		/// <summary>
		/// Returns the SOC of the device.
		/// </summary>
		protected static IntPtr DeviceSOC_private
		{
			get{return GameOptionManager_GetDeviceSOC_private();}
		}
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		private static extern IntPtr GameOptionManager_GetDeviceSOC_private();

		/// <summary>
		/// Returns the graphics feature level of the device.
		/// </summary>
		public static int DeviceGraphicsFeatureLevel
		{
			get{return GameOptionManager_GetDeviceGraphicsFeatureLevel();}
		}
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		private static extern int GameOptionManager_GetDeviceGraphicsFeatureLevel();

		/// <summary>
		/// Returns the total storage size of the device.
		/// </summary>
		public static int DeviceTotalStorageSize
		{
			get{return GameOptionManager_GetDeviceTotalStorageSize();}
		}
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		private static extern int GameOptionManager_GetDeviceTotalStorageSize();
		#endregion

		#region C# Helper properties and methods

		/// <summary>
		/// Each public string property reads its protected pointer, copies it to a managed string
		/// and frees it. Two reads therefore make two native allocations and two releases.
		/// </summary>
		public static string DeviceArchitecture
		{
			get { return ConvertToString(DeviceArchitecture_private); }
		}

		public static string DeviceBuildDevice
		{
			get { return ConvertToString(DeviceBuildDevice_private); }
		}

		public static string DeviceBuildProduct
		{
			get { return ConvertToString(DeviceBuildProduct_private); }
		}

		public static string DeviceChipset
		{
			get { return ConvertToString(DeviceChipset_private); }
		}

		public static string DeviceClientId
		{
			get { return ConvertToString(DeviceClientId_private); }
		}

		public static string DeviceFirmware
		{
			get { return ConvertToString(DeviceFirmware_private); }
		}

		public static string DeviceGPU
		{
			get { return ConvertToString(DeviceGPU_private); }
		}

		public static string DeviceId
		{
			get { return ConvertToString(DeviceId_private); }
		}

		public static string DeviceManufacturer
		{
			get { return ConvertToString(DeviceManufacturer_private); }
		}

		public static string DeviceMicroArchitecture
		{
			get { return ConvertToString(DeviceMicroArchitecture_private); }
		}

		public static string DeviceModel
		{
			get { return ConvertToString(DeviceModel_private); }
		}

		public static string DevicePlatform
		{
			get { return ConvertToString(DevicePlatform_private); }
		}

		public static string DeviceSOC
		{
			get { return ConvertToString(DeviceSOC_private); }
		}
		
		/// <summary>
		/// The pointer passed in is consumed: after this call it has been handed to
		/// DestroyNativeString and must not be used again.
		/// </summary>
		private static string ConvertToString(IntPtr ptr)
		{
			// The copy has to happen before the destroy on the next line; in the other order the
			// text would be read from memory that has already been released.
			string tmp = MoreMarshal.NativeStringToString(ptr);
			MoreMarshal.DestroyNativeString(ptr);
			return tmp;
		}
		#endregion

		#region The Interface

		/// <summary>
		/// The DESC alias names this same class, so each interface method is a one-line passthrough
		/// to the matching private extern.
		/// </summary>
		public static bool IsGameOptionEnabled()
		{
			return DESC.GameOptionManager_IsGameOptionEnabled();
		}

		public static bool IsGameOptionInitialized()
		{
			return DESC.GameOptionManager_IsGameOptionInitialized();
		}

		/// <summary>
		/// No validation or parsing happens in managed code; the JSON and client id go straight to
		/// the native initializer.
		/// </summary>
		public static void InitializeGameOption(string gameoptionsJson, string clientId)
		{
			DESC.GameOptionManager_InitializeGameOption(gameoptionsJson, clientId);
		}

		public static int GetIntOptionsCount()
		{
			return DESC.GameOptionManager_GetIntOptionsCount();
		}

		public static int GetFloatOptionsCount()
		{
			return DESC.GameOptionManager_GetFloatOptionsCount();
		}

		public static int GetBooleanOptionsCount()
		{
			return DESC.GameOptionManager_GetBooleanOptionsCount();
		}

		public static int GetStringOptionsCount()
		{
			return DESC.GameOptionManager_GetStringOptionsCount();
		}

		/// <summary>
		/// The index is forwarded as is, and nothing here compares it with GetIntOptionsCount; the
		/// float, Boolean and string name getters behave the same way.
		/// </summary>
		public static IntPtr GetIntOptionName(int index)
		{
			return DESC.GameOptionManager_GetIntOptionName(index);
		}

		public static IntPtr GetFloatOptionName(int index)
		{
			return DESC.GameOptionManager_GetFloatOptionName(index);
		}

		public static IntPtr GetBooleanOptionName(int index)
		{
			return DESC.GameOptionManager_GetBooleanOptionName(index);
		}

		public static IntPtr GetStringOptionName(int index)
		{
			return DESC.GameOptionManager_GetStringOptionName(index);
		}

		/// <summary>
		/// The typed getters rely on native code for type matching; nothing here checks that pref
		/// names an option of the requested type.
		/// </summary>
		public static int GetOptionInt(string pref)
		{
			return DESC.GameOptionManager_GetOptionInt(pref);
		}

		public static float GetOptionFloat(string pref)
		{
			return DESC.GameOptionManager_GetOptionFloat(pref);
		}

		public static bool GetOptionBoolean(string pref)
		{
			return DESC.GameOptionManager_GetOptionBoolean(pref);
		}

		/// <summary>
		/// Unlike the device strings, this pointer does not go through ConvertToString. The caller
		/// receives it unconverted, and nothing in this class releases it.
		/// </summary>
		public static IntPtr GetOptionString(string pref)
		{
			return DESC.GameOptionManager_GetOptionString(pref);
		}
		/// <summary>
		/// This returns a raw native pointer just like GetOptionString, so converting it and
		/// handling its lifetime are left to the caller.
		/// </summary>
		public static IntPtr GetLoadedProfileName(string profileType)
		{
			return DESC.GameOptionManager_GetLoadedProfileName(profileType);
		}
		#endregion
	}
}
