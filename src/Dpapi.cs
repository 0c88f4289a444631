/*
 * Encrypts and decrypts byte arrays for the current Windows user through the DPAPI functions in
 * crypt32.dll. Protect and Unprotect both go through Run, which copies the input and the fixed
 * entropy into unmanaged buffers, calls the native function and copies the result back into a
 * managed array. It frees every buffer afterwards, and a failed call returns null instead of
 * throwing.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace VelreRel
{
    /// <summary>Per-user Windows encryption (DPAPI). The ciphertext only opens on this
    /// Windows account - copying the file to another PC or user reveals nothing. Uses no
    /// extra library (CryptProtectData lives in crypt32.dll, present on every supported Windows).</summary>
    internal static class Dpapi
    {
        /// <summary>
        /// Protect and Unprotect must pass the same entropy bytes, so changing this value makes
        /// data protected earlier fail to open, and Run then returns null.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("VelreRel-license-v1");
        /// <summary>
        /// With this flag DPAPI never shows a prompt; a call that would need user input fails
        /// instead.
        /// </summary>
        private const int UiForbidden = 0x1;

        /// <summary>
        /// Matches the native DATA_BLOB layout, a length followed by a pointer in that order, which
        /// Sequential layout keeps.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct Blob { public int Size; public IntPtr Data; }

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CryptProtectData(ref Blob dataIn, string description,
            ref Blob entropy, IntPtr reserved, IntPtr prompt, int flags, ref Blob dataOut);

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CryptUnprotectData(ref Blob dataIn, IntPtr description,
            ref Blob entropy, IntPtr reserved, IntPtr prompt, int flags, ref Blob dataOut);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr mem);

        public static byte[] Protect(byte[] data) { return Run(true, data); }
        public static byte[] Unprotect(byte[] data) { return Run(false, data); }

        private static byte[] Run(bool protect, byte[] data)
        {
            // Output starts zeroed so the finally block can tell whether the native call handed
            // back a buffer.
            Blob input = Alloc(data), ent = Alloc(Entropy), output = new Blob();
            try
            {
                bool ok = protect
                    ? CryptProtectData(ref input, "VelreRel", ref ent, IntPtr.Zero, IntPtr.Zero, UiForbidden, ref output)
                    : CryptUnprotectData(ref input, IntPtr.Zero, ref ent, IntPtr.Zero, IntPtr.Zero, UiForbidden, ref output);
                // Callers get null on any native failure, including a wrong account or different
                // entropy when unprotecting.
                if (!ok) return null;
                byte[] result = new byte[output.Size];
                Marshal.Copy(output.Data, result, 0, output.Size);
                return result;
            }
            finally
            {
                Marshal.FreeHGlobal(input.Data);
                Marshal.FreeHGlobal(ent.Data);
                // The output buffer is allocated by DPAPI and goes back through LocalFree, while
                // the two input buffers came from AllocHGlobal and are freed with FreeHGlobal.
                if (output.Data != IntPtr.Zero) LocalFree(output.Data);
            }
        }

        private static Blob Alloc(byte[] b)
        {
            // Allocates at least one byte so an empty array still gets a usable pointer; for
            // example, empty data gives Size 0 with a 1-byte buffer.
            Blob x = new Blob { Size = b.Length, Data = Marshal.AllocHGlobal(Math.Max(1, b.Length)) };
            Marshal.Copy(b, 0, x.Data, b.Length);
            return x;
        }
    }
}
