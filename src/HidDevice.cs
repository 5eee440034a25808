/*
 * Declares the P/Invoke bindings for HidDevice.dll. The sequential structs mirror native layouts:
 * per-interface state, a capture filter of vendor and product IDs with ten usage page and usage
 * pairs, and report byte lengths. Most exports take an int index as their last argument, and ID
 * arguments name one interface of a device.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace Reset
{
    /// <summary>
    /// The keyboard maker's native HID library, HidDevice.dll.
    /// </summary>
    public class HidDevice
    {
        /// <summary>
        /// Native code calls this with an interface ID, a pointer to the report bytes and their
        /// count; the delegate passed in must stay referenced so the garbage collector does not
        /// free it while native code holds its pointer.
        /// </summary>
        public delegate void CallBack(int ID, IntPtr pBuffer, int Length);

        /// <summary>
        /// Sequential layout keeps fields in declaration order, so each struct lines up field for
        /// field with its native counterpart.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct DEVICE_STATE
        {
            public uint ID;
            public uint Usage;
            public uint UsagePage;
            /// <summary>
            /// An int rather than bool, so it marshals as four bytes.
            /// </summary>
            public int bOpen;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct USAGE_DEVICE
        {
            public uint UsagePage;
            public uint Usage;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CAPTURE_HID_DEVICE
        {
            public uint ProductID;
            public uint VendorID;
            public uint DeviceNumber;
            /// <summary>
            /// ByValArray inlines the ten pairs in the struct itself rather than passing a pointer
            /// to a separate array.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
            public USAGE_DEVICE[] UsageDevice;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct HIDP_CAPS
        {
            public ushort Usage;
            public ushort UsagePage;
            public ushort InputReportByteLength;
            public ushort OutputReportByteLength;
            public ushort FeatureReportByteLength;
        }

        [DllImport("HidDevice.dll")]
        public static extern void HidDevice_Version(StringBuilder version);

        [DllImport("HidDevice.dll")]
        public static extern void HidDevice_SetCaptureDevice(ref CAPTURE_HID_DEVICE captureDevice, int index);

        [DllImport("HidDevice.dll")]
        public static extern void HidDevice_SetReadCallBack(CallBack callBack, int index);

        [DllImport("HidDevice.dll")]
        public static extern int HidDevice_Open(IntPtr hWnd, int msg, int index);

        [DllImport("HidDevice.dll")]
        public static extern void HidDevice_Close(int index);

        [DllImport("HidDevice.dll")]
        public static extern ushort HidDevice_GetDevVersion(int index);

        /// <summary>
        /// The bool return uses default marshalling, a four-byte Win32 BOOL.
        /// </summary>
        [DllImport("HidDevice.dll")]
        public static extern bool HidDevice_SetFeature(uint ID, byte[] data, int length, int index);

        /// <summary>
        /// Returns a raw pointer, which the caller must marshal itself.
        /// </summary>
        [DllImport("HidDevice.dll")]
        public static extern IntPtr HidDevice_GETCAPS(uint ID, int index);
    }
}
