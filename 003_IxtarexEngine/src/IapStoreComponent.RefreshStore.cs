using System;
using System.Runtime.InteropServices;

namespace Ixtarex.Engine
{
    public partial class IapStoreComponent
    {
        /// <summary>
        /// Hands the "iap" section of the CRM config to the native store, which reloads its items.
        /// </summary>
        public void RefreshStore(string accessToken, string iapConfigJson)
        {
            IntPtr iapConfig = Marshal.StringToHGlobalAnsi(iapConfigJson);
            try
            {
                RefreshStore_private(iapConfig, accessToken);
            }
            finally
            {
                Marshal.FreeHGlobal(iapConfig);
            }
        }
    }
}
