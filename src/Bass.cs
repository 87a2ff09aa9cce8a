/*
 * Declares the P/Invoke entry points, option and status codes, structures and callback types
 * through which the player drives the native BASS library. Handles for streams, effects and syncs
 * are plain ints. Most calls report failure by returning false or 0, and BASS_ErrorGetCode then
 * gives a code to match against the BASS_ERROR_* values here. Text that comes back inside
 * structures arrives as raw UTF-8 pointers and is turned into strings by PtrToText.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace RadioGo
{
    /// <summary>Managed wrapper for the native BASS library.</summary>
    /// <remarks>
    /// BASS is a C library, so it is reached through P/Invoke. The few structures and calls
    /// used here are described directly.
    /// </remarks>
    internal static class Bass
    {
        /// <summary>
        /// The loader resolves this library when the first extern method is called, so a missing
        /// DLL surfaces as a DllNotFoundException on that call rather than when the program starts.
        /// </summary>
        private const string Dll = "bass.dll";

        // Init flags and stream/sync codes used by the player.
        public const int BASS_UNICODE = unchecked((int)0x80000000);
        public const int BASS_SAMPLE_FLOAT = 256;
        public const int BASS_STREAM_STATUS = 0x800000;

        /// <summary>
        /// Option numbers for BASS_SetConfig. The agent string is text, so it goes through
        /// BASS_SetConfigPtr rather than the int overload.
        /// </summary>
        public const int BASS_CONFIG_NET_TIMEOUT = 11;
        public const int BASS_CONFIG_NET_AGENT = 16;
        public const int BASS_CONFIG_NET_PLAYLIST = 21;
        public const int BASS_CONFIG_NET_READTIMEOUT = 37;

        /// <summary>
        /// Attribute ids passed to BASS_ChannelSetAttribute, BASS_ChannelSlideAttribute and
        /// BASS_ChannelIsSliding.
        /// </summary>
        public const int BASS_ATTRIB_VOL = 2;
        public const int BASS_ATTRIB_PAN = 3;

        public const int BASS_SYNC_END = 2;                    // track or stream ended
        public const int BASS_SYNC_STALL = 6;                  // buffer empty / buffer refilled
        public const int BASS_SYNC_DEV_FAIL = 14;              // output device failed

        /// <summary>
        /// Possible results of BASS_ChannelIsActive.
        /// </summary>
        public const int BASS_ACTIVE_STOPPED = 0;
        public const int BASS_ACTIVE_PLAYING = 1;
        public const int BASS_ACTIVE_STALLED = 2;

        /// <summary>
        /// Bits tested in BASS_DEVICEINFO.flags. Several can be set at once, so they are tested
        /// with a bitwise AND rather than compared for equality.
        /// </summary>
        public const int BASS_DEVICE_ENABLED = 1;
        public const int BASS_DEVICE_DEFAULT = 2;
        public const int BASS_DEVICE_INIT = 4;

        /// <summary>
        /// Effect type for BASS_ChannelSetFX. Its settings are then applied with
        /// BASS_FXSetParameters and a BASS_DX8_PARAMEQ.
        /// </summary>
        public const int BASS_FX_DX8_PARAMEQ = 7;

        /// <summary>
        /// Compared against BASS_CHANNELINFO.ctype to tell which decoder a stream uses.
        /// </summary>
        public const int BASS_CTYPE_STREAM_MP3 = 0x10005;
        public const int BASS_CTYPE_STREAM_AAC = 0x10b00;      // raw AAC
        public const int BASS_CTYPE_STREAM_MP4 = 0x10b01;      // AAC / HE-AAC in an MP4 / M4A file

        public const int BASSVERSION = 0x204;                  // 2.4
        public const int BASS_ERROR_FILEOPEN = 2;              // the link could not be opened
        public const int BASS_ERROR_ALREADY = 14;              // device already initialised
        public const int BASS_ERROR_NONET = 32;                // no internet connection
        public const int BASS_ERROR_TIMEOUT = 40;              // no answer in time
        public const int BASS_ERROR_FILEFORM = 41;             // not a format BASS can play

        [DllImport(Dll)] public static extern int BASS_GetVersion();
        /// <summary>
        /// A bool return marshals by default as a 4-byte Win32 BOOL, which is what these native
        /// functions return.
        /// </summary>
        [DllImport(Dll)] public static extern bool BASS_Init(int device, int freq, int flags, IntPtr win, IntPtr clsid);
        [DllImport(Dll)] public static extern bool BASS_Free();
        [DllImport(Dll)] public static extern bool BASS_SetDevice(int device);
        [DllImport(Dll)] public static extern int BASS_GetDevice();
        [DllImport(Dll)] public static extern bool BASS_GetDeviceInfo(int device, out BASS_DEVICEINFO info);
        [DllImport(Dll)] public static extern int BASS_ErrorGetCode();

        [DllImport(Dll)] public static extern bool BASS_SetConfig(int option, int value);
        /// <summary>
        /// CharSet.Ansi passes a temporary narrow copy of the string that lasts only for the call.
        /// </summary>
        [DllImport(Dll, CharSet = CharSet.Ansi)] public static extern bool BASS_SetConfigPtr(int option, string value);

        [DllImport(Dll, CharSet = CharSet.Unicode)] public static extern int BASS_PluginLoad(string file, int flags);

        /// <summary>
        /// The DownloadProc delegate is marshalled to a native function pointer. The caller must
        /// keep the delegate referenced for as long as the stream lives, because the garbage
        /// collector cannot see references held by native code.
        /// </summary>
        [DllImport(Dll, CharSet = CharSet.Unicode)]
        public static extern int BASS_StreamCreateURL(string url, int offset, int flags, DownloadProc proc, IntPtr user);
        [DllImport(Dll, CharSet = CharSet.Unicode)]
        public static extern int BASS_StreamCreateFile(bool mem, string file, long offset, long length, int flags);
        [DllImport(Dll)] public static extern bool BASS_StreamFree(int handle);

        [DllImport(Dll)] public static extern bool BASS_ChannelPlay(int handle, bool restart);
        [DllImport(Dll)] public static extern bool BASS_ChannelStop(int handle);
        [DllImport(Dll)] public static extern int BASS_ChannelIsActive(int handle);
        [DllImport(Dll)] public static extern bool BASS_ChannelSetAttribute(int handle, int attrib, float value);
        [DllImport(Dll)] public static extern bool BASS_ChannelSlideAttribute(int handle, int attrib, float value, int time);
        [DllImport(Dll)] public static extern bool BASS_ChannelIsSliding(int handle, int attrib);
        [DllImport(Dll)] public static extern bool BASS_ChannelGetInfo(int handle, out BASS_CHANNELINFO info);
        /// <summary>
        /// The same lifetime rule applies to the SyncProc delegate: it must stay referenced while
        /// the sync is set.
        /// </summary>
        [DllImport(Dll)] public static extern int BASS_ChannelSetSync(int handle, int type, long param,
                                                                      SyncProc proc, IntPtr user);
        [DllImport(Dll)] public static extern bool BASS_ChannelSetDevice(int handle, int device);
        /// <summary>
        /// Gives a length in bytes. BASS_ChannelBytes2Seconds turns that into seconds for the same
        /// handle.
        /// </summary>
        [DllImport(Dll)] public static extern long BASS_ChannelGetLength(int handle, int mode);
        [DllImport(Dll)] public static extern double BASS_ChannelBytes2Seconds(int handle, long pos);
        /// <summary>
        /// Returns an effect handle, or 0 on failure. That handle is what BASS_FXSetParameters and
        /// BASS_ChannelRemoveFX take.
        /// </summary>
        [DllImport(Dll)] public static extern int BASS_ChannelSetFX(int handle, int type, int priority);
        [DllImport(Dll)] public static extern bool BASS_ChannelRemoveFX(int handle, int fx);
        [DllImport(Dll)] public static extern bool BASS_FXSetParameters(int fx, ref BASS_DX8_PARAMEQ par);

        /// <summary>
        /// Sequential layout keeps the fields in declaration order. That order must match the
        /// native structure exactly, or every later field is read from the wrong offset.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct BASS_CHANNELINFO
        {
            public int freq;
            public int chans;
            public int flags;
            public int ctype;
            public int origres;
            public int plugin;
            public int sample;
            public IntPtr filename;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct BASS_DEVICEINFO
        {
            public IntPtr name;       // UTF-8 device name
            public IntPtr driver;     // UTF-8 driver name
            public int flags;         // BASS_DEVICE_* plus the device type
        }

        /// <summary>
        /// Three consecutive floats, filled in before being passed by ref to BASS_FXSetParameters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct BASS_DX8_PARAMEQ
        {
            public float fCenter;
            public float fBandwidth;
            public float fGain;
        }

        /// <summary>
        /// Both callback types use StdCall so that the native side can call the marshalled delegate
        /// directly.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void DownloadProc(IntPtr buffer, int length, IntPtr user);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void SyncProc(int handle, int channel, int data, IntPtr user);

        /// <summary>Convert a UTF-8 C string pointer into a managed string; null pointers give "".</summary>
        public static string PtrToText(IntPtr p)
        {
            if (p == IntPtr.Zero) return "";
            // Counts bytes up to the terminating zero so the exact length is known before copying.
            // For example, the bytes of "Aé" followed by a zero give n = 3, since é is two UTF-8
            // bytes, and decode back to two characters.
            int n = 0;
            while (Marshal.ReadByte(p, n) != 0) n++;
            byte[] b = new byte[n];
            Marshal.Copy(p, b, 0, n);
            return Encoding.UTF8.GetString(b);
        }
    }
}
