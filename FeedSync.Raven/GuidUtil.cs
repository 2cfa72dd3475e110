/*
 * Creates sequential GUIDs by calling UuidCreateSequential in the Windows RPC runtime
 * (rpcrt4.dll).
 */
namespace FeedSync.Raven
{
    using System;
    using System.Runtime.InteropServices;
    using System.Security;

    public static class GuidUtil
    {
        [DllImport("rpcrt4.dll", SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        private static extern int UuidCreateSequential(out Guid value);

        public static Guid CreateSequential()
        {
            Guid result;
            // ThrowExceptionForHR throws only for negative codes, so a positive status code still
            // returns the GUID.
            Marshal.ThrowExceptionForHR(UuidCreateSequential(out result));
            return result;
        }
    }
}
