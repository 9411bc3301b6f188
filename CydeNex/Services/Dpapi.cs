/*
 * Encrypts and decrypts bytes with the Windows data-protection API through P/Invoke. Both public
 * methods go through Run, which copies the managed input into an unmanaged buffer and calls the
 * native function with prompts forbidden. It then copies the output back and frees both buffers,
 * even when the call fails.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace CydeNex;

/// <summary>
/// Windows DPAPI (CurrentUser) wrapper without a dependency on the ProtectedData class library.
/// Data can only be read by the same user on the same machine.
/// </summary>
internal static class Dpapi
{
    /// <summary>
    /// This flag makes the call fail instead of showing any user prompt.
    /// </summary>
    private const int CRYPTPROTECT_UI_FORBIDDEN = 0x1;

    [StructLayout(LayoutKind.Sequential)]
    private struct DATA_BLOB
    {
        public int cbData;
        public IntPtr pbData;
    }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref DATA_BLOB pDataIn, string szDataDescr, IntPtr pOptionalEntropy,
        IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags, out DATA_BLOB pDataOut);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(ref DATA_BLOB pDataIn, IntPtr ppszDataDescr, IntPtr pOptionalEntropy,
        IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags, out DATA_BLOB pDataOut);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr hMem);

    public static byte[] Protect(byte[] plain) => Run(plain, protect: true);

    public static byte[] Unprotect(byte[] cipher) => Run(cipher, protect: false);

    private static byte[] Run(byte[] input, bool protect)
    {
        var inBlob = new DATA_BLOB();
        var outBlob = new DATA_BLOB();
        try
        {
            inBlob.cbData = input.Length;
            // Allocating at least one byte gives empty input a valid pointer, while cbData stays
            // 0.
            inBlob.pbData = Marshal.AllocHGlobal(Math.Max(1, input.Length));
            if (input.Length > 0)
                Marshal.Copy(input, 0, inBlob.pbData, input.Length);

            bool ok = protect
                ? CryptProtectData(ref inBlob, "CydeNex", IntPtr.Zero, IntPtr.Zero, IntPtr.Zero,
                    CRYPTPROTECT_UI_FORBIDDEN, out outBlob)
                : CryptUnprotectData(ref inBlob, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero,
                    CRYPTPROTECT_UI_FORBIDDEN, out outBlob);

            // SetLastError = true on the imports is what makes GetLastWin32Error report the native
            // failure.
            if (!ok)
                throw new Win32Exception(Marshal.GetLastWin32Error());

            var result = new byte[outBlob.cbData];
            Marshal.Copy(outBlob.pbData, result, 0, outBlob.cbData);
            return result;
        }
        finally
        {
            if (inBlob.pbData != IntPtr.Zero)
                Marshal.FreeHGlobal(inBlob.pbData);
            // The output buffer is allocated by the native API, so it is released with LocalFree
            // instead of FreeHGlobal.
            if (outBlob.pbData != IntPtr.Zero)
                LocalFree(outBlob.pbData);
        }
    }
}
