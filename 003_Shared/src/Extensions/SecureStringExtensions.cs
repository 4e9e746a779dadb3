/*
 * Converts between SecureString and plain strings or encoded bytes. Both conversions out of a
 * SecureString copy it into an unmanaged Unicode buffer, read it back, and zero and free the
 * buffer in a finally block. Null input yields null, except in ToByteArray, which throws.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;

namespace Shared.Extensions
{
    public static class SecureStringExtensions
    {
        /// <summary>
        /// The encoding defaults to UTF-8, so the bytes are the UTF-8 form of the secret unless
        /// another encoding is given.
        /// </summary>
        public static byte[] ToByteArray(this SecureString secureString, Encoding encoding = null)
        {
            ArgumentNullException.ThrowIfNull(secureString);

            encoding = encoding ?? Encoding.UTF8;

            var intPtr = IntPtr.Zero;
            try
            {
                intPtr = Marshal.SecureStringToGlobalAllocUnicode(secureString);
                return encoding.GetBytes(Marshal.PtrToStringUni(intPtr) ?? "");
            }
            finally
            {
                if (intPtr != IntPtr.Zero)
                {
                    Marshal.ZeroFreeGlobalAllocUnicode(intPtr);
                }
            }
        }

        /// <summary>
        /// Copies the characters one at a time; the result is not made read-only.
        /// </summary>
        public static SecureString? ToSecureString(this string? plainString)
        {
            if (plainString == null)
            {
                return null;
            }

            var secureString = new SecureString();
            foreach (var c in plainString.ToCharArray())
            {
                secureString.AppendChar(c);
            }

            return secureString;
        }

        public static string? ToSystemString(this SecureString? value)
        {
            if (value == null)
            {
                return null;
            }

            var valuePtr = IntPtr.Zero;
            try
            {
                valuePtr = Marshal.SecureStringToGlobalAllocUnicode(value);
                return Marshal.PtrToStringUni(valuePtr);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(valuePtr);
            }
        }
    }
}
