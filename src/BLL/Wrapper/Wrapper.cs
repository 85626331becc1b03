/*
 * Declares P/Invoke access to crypt32.dll for setting and reading certificate context properties.
 * CRYPT_KEY_PROV_INFO is laid out sequentially with wide strings so it can be marshalled as the
 * native key-provider record. SetLastError lets callers read Marshal.GetLastWin32Error after a
 * false return.
 */
using System;
using System.Runtime.InteropServices;

namespace BLL.Wrapper
{
    public static class Wrapper
    {
        [DllImport("crypt32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool CertSetCertificateContextProperty(IntPtr pCertContext, uint dwPropId, uint dwFlags, IntPtr pvData);

        /// <summary>
        /// As usual for this Win32 call, passing IntPtr.Zero as pvData reports the size needed in
        /// pcbData; a second call then fills a buffer of that size.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool CertGetCertificateContextProperty(IntPtr pCertContext, uint dwPropId, IntPtr pvData, ref uint pcbData);

        [StructLayout(LayoutKind.Sequential)]
        public struct CRYPT_KEY_PROV_INFO
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string ContainerName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string ProvName;
            public uint ProvType;
            public uint Flags;
            public uint ProvParam;
            public IntPtr rgProvParam;
            public uint KeySpec;
        }
    }
}
