/*
 * Wraps native exports of userdata.dll, bound by their decorated names, that report the current
 * product name and whether this is a secondary install.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Autodesk.AutoCAD.AcSeamless.NativeMethods
{
    static class UserData
    {
        [DllImport("userdata.dll", EntryPoint = "?acudGetCurrentProduct@@YAIPEA_WK_N@Z", CallingConvention = CallingConvention.StdCall)]
        private static extern uint acudGetCurrentProduct([MarshalAs(UnmanagedType.LPWStr)] StringBuilder sb, int size, [MarshalAs(UnmanagedType.I1)] bool flag);


        [DllImport("userdata.dll", EntryPoint = "?acudIsSecondaryInstall@@YA_NXZ", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool acudIsSecondaryInstall();

        public static string GetProductName()
        {
            // The 100-character buffer's capacity is passed as the size. The native return value
            // is discarded and whatever text was written is returned.
            StringBuilder sbProd = new StringBuilder(100);
            acudGetCurrentProduct(sbProd, 100, false);
            return sbProd.ToString();
        }
    }
}
