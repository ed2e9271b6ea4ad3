// Stand-in for Vanara.PInvoke.CldApi (Windows' Cloud Files API), compiled into the overlay only off Windows:
// a placeholder's state is kept in the extended attributes user.cf.pinstate and user.cf.insyncstate of the
// file or folder, each holding the enum's number as text (set them with setfattr).
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace Vanara.PInvoke
{
    internal static class CldApi
    {
        internal enum CF_PIN_STATE
        {
            CF_PIN_STATE_UNSPECIFIED = 0,
            CF_PIN_STATE_PINNED = 1,
            CF_PIN_STATE_UNPINNED = 2,
            CF_PIN_STATE_EXCLUDED = 3,
            CF_PIN_STATE_INHERIT = 4
        }

        internal enum CF_IN_SYNC_STATE
        {
            CF_IN_SYNC_STATE_NOT_IN_SYNC = 0,
            CF_IN_SYNC_STATE_IN_SYNC = 1
        }

        /// <summary>
        /// Carries only the two states; the Windows struct also holds data sizes, file ids and the
        /// file identity.
        /// </summary>
        internal struct CF_PLACEHOLDER_BASIC_INFO
        {
            public CF_PIN_STATE PinState;
            public CF_IN_SYNC_STATE InSyncState;
        }

        internal static T CfGetPlaceholderInfo<T>(HFILE FileHandle) where T : struct
        {
            int fd = ((IntPtr)FileHandle).ToInt32();
            var basic = new CF_PLACEHOLDER_BASIC_INFO
            {
                PinState = (CF_PIN_STATE)ReadState(fd, "user.cf.pinstate"),
                InSyncState = (CF_IN_SYNC_STATE)ReadState(fd, "user.cf.insyncstate")
            };
            return (T)(object)basic;
        }

        private static int ReadState(int fd, string attributeName)
        {
            byte[] value = new byte[32];
            nint length = fgetxattr(fd, attributeName, value, value.Length);
            if (length < 0)
            {
                throw new Win32Exception(Marshal.GetLastPInvokeError());
            }

            return int.Parse(Encoding.ASCII.GetString(value, 0, (int)length));
        }

        [DllImport("libc", SetLastError = true)]
        private static extern nint fgetxattr(int fd, string name, byte[] value, nint size);
    }
}
