/*
 * Connects a ContainerControl's window to a native HID library so that one device with five
 * captured interfaces can be tracked and sent firmware commands. OpenUsbDriver registers the
 * vendor and product pair, five usage filters and a read callback, then opens the library against
 * this control's window handle with message 0x502. WndProc receives those messages on the window
 * thread and keeps the shared m_devList in step as interfaces come and go, and it marks the driver
 * open once a multiple of five is listed. ProcessCallBack runs on the library's callback thread
 * and passes replies from the vendor interface to waiting calls such as SetDefault through
 * m_msgFWData and m_msgEvent. SetDefault does no work until OpenUsbDriver has succeeded and
 * WndProc has set m_bOpen.
 */
using System;
using System.Collections.Generic;

using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Threading;

namespace Reset
{
    [System.ComponentModel.DesignerCategory("code")]//去掉Form1.Designer.cs文件,mouseclick
    public class UsbDriver : ContainerControl
    {
        /// <summary>
        /// Holds the most recently constructed instance; the static CallBack forwards to it, and
        /// ProcessCallBack writes m_bFinish through it.
        /// </summary>
        private static UsbDriver g_usbDriver = null;
        /// <summary>
        /// Static, so every instance shares one list of reported interfaces; WndProc edits it and
        /// the GetDeviceID overloads search it by usage and usage page.
        /// </summary>
        internal static List<HidDevice.DEVICE_STATE> m_devList = new List<HidDevice.DEVICE_STATE>();

        public readonly uint ProductID = 0x1101;
        public readonly uint VendorID = 0x28DA;

        /// <summary>
        /// Auto-reset, so one Set releases a single WaitOne; ProcessCallBack sets it after storing
        /// a reply, and SetDefault resets it before sending.
        /// </summary>
        private AutoResetEvent m_msgEvent = new AutoResetEvent(false);
        public bool m_bOpen; //初始化状态(插上设备连接驱动完)(在有新设备连接通知中设置)
        public bool m_bOpened;//打开连接驱动((在有新设备连接通知中设置)并且连接设备成功
        public bool m_bFinish;//驱动是不是已经加载完成了

        public class BtnEvent : EventArgs
        {
            public int iBtnIndex;
            public bool bPress;
            public byte[] data = new byte[2];
        }

        public class FWMsgData
        {
            public byte cmd;
            public byte res;
            public byte[] data;
        }
        /// <summary>
        /// Holds the most recent reply from the 0xFF00 interface; each new reply overwrites it, so
        /// a waiter reads it only after the event fires.
        /// </summary>
        FWMsgData m_msgFWData = new FWMsgData();

        public enum DataType
        {
            WinLock = 0x01,
            ISP_KEY = 0x02,
            AlertLedMode = 0x03,
            SleepLedMode = 0x04,
            MR_Rec = 0x05,
            MR_Rec_giveup = 0x06,
            N_6Key = 0x07,
            LedMode = 0x08,
            LedModeIntensity = 0x09,
            LaunchKey = 0x0A,
            Normal_Key = 0xFF
        }
        /// <summary>
        /// Millisecond delays used by GetVersion and SetDefault.
        /// </summary>
        public int CMD_DELAY = 25;
        public int MSG_DELAY = 2000; // wait time out for a msg

        public event EventHandler OnHwBtnPress;
        public event EventHandler OnDeviceChange;
        HidDevice m_hidDev = new HidDevice();
        HidDevice.CallBack eventCallBack;
        /// <summary>
        /// Keeps eventCallBack reachable so the garbage collector cannot collect the delegate while
        /// native code still holds its pointer; it is freed before replacement and in the
        /// finalizer.
        /// </summary>
        GCHandle gch;

        /// <summary>
        /// Forwards a native read to the most recently constructed instance and does nothing before
        /// any instance exists.
        /// </summary>
        private static void CallBack(int ID, IntPtr pBuffer, int Length)
        {
            if (g_usbDriver != null)
            {
                g_usbDriver.ProcessCallBack(ID, pBuffer, Length);
            }
        }

        private int MAKEPARAM(byte[] data, int iStart)
        {
            // Combines four bytes little-endian: the bytes 01 02 03 04 from iStart give
            // 0x04030201. A top byte of 0x80 or more shifts into the sign bit, so the result is
            // negative.
            return data[iStart] + (data[iStart + 1] << 8) + (data[iStart + 2] << 16) + (data[iStart + 3] << 24);
        }

        /// <summary>
        /// Copies the native buffer into a managed array so the bytes can outlive this call in
        /// m_msgFWData.
        /// </summary>
        internal void ProcessCallBack(int ID, IntPtr pBuffer, int Length)
        {
            byte[] data = new byte[Length];
            Marshal.Copy(pBuffer, data, 0, Length);

            Console.WriteLine("ID:" + Convert.ToString(ID) + ",pBuffer=" + Convert.ToString(pBuffer) + "Length=" + Convert.ToString(Length));

            string sData = "";
            // Logs at most the first eight bytes; a 3-byte report logs three.
            int iLen = Length < 8 ? Length : 8;
            for (int i = 0; i < iLen; i++)
            {
                sData += ("0x" + Convert.ToString(data[i], 16) + " ");
            }
            Console.WriteLine(sData + "\n");

            // Reports are ignored until WndProc has listed a multiple of five interfaces and set
            // m_bOpen.
            if (m_bOpen)
            {
                // Only reports from the vendor interface (usage and page 0xFF00) are examined;
                // reads from the other captured interfaces fall through.
                uint fDevID = GetDeviceID(0xFF00, 0xFF00);
                if (fDevID == ID)
                {
                    // Three zero bytes mark a command reply: byte 3 is the command and byte 4 the
                    // result code that SetDefault checks. The checks read up to data[4], so they
                    // rely on reports of at least five bytes.
                    if (data[0] == 0x00 && data[1] == 0x00 && data[2] == 0x00)
                    {
                        m_msgFWData.cmd = data[3];
                        m_msgFWData.res = data[4];
                        m_msgFWData.data = data;
                        m_msgEvent.Set();
                        return;
                    }
                    else if (data[0] == 0x00 && data[1] == 0x02 && data[2] == 0x04)//标志驱动初始播放完成
                    {
                        MAKEPARAM(data, 0);
                        MAKEPARAM(data, 4);
                        // Sets the flag that Isfinish returns; nothing in this class clears it
                        // again.
                        g_usbDriver.m_bFinish = true;
                        return;
                    }
                    else if (data[0] == 0x00 && data[1] == 0x00 && data[2] == 0x02 && data[3] == 0x0A)//MR按键录制
                    {
                        MAKEPARAM(data, 0);
                        MAKEPARAM(data, 4);
                        return;
                    }
                    else if (data[0] == 0x00 && data[1] == 0x02 && data[2] == 0x03 && data[3] == 0x28 && data[4] == 0xDA)
                    {
                        MAKEPARAM(data, 0);
                        MAKEPARAM(data, 4);
                    }
                }
            }
        }
        //to get active device
        private uint GetDeviceID()
        {
            // Returns the ID of the first listed interface with usage 1 on page 0xFF01, or 0 when
            // none is listed.
            uint uiDevID = 0;
            uint uiUsage = 0x01;
            uint UiUsagePage = 0xFF01;
            foreach (var item in m_devList)
            {
                if (item.Usage == uiUsage && item.UsagePage == UiUsagePage)
                {
                    uiDevID = item.ID;
                    break;
                }
            }
            return uiDevID;
        }

        private uint GetDeviceID(uint Usage, uint UsagePage)
        {
            // Returns the first match's ID, or 0 when no listed interface has this usage pair.
            uint uiDevID = 0;
            // This also runs on the callback thread while the window thread edits the list, so
            // this read and each edit hold the list's lock.
            lock (m_devList)
            {
                foreach (var item in m_devList)
                {
                    if (item.Usage == Usage && item.UsagePage == UsagePage)
                    {
                        uiDevID = item.ID;
                        break;
                    }
                }
            }
            return uiDevID;
        }
        private uint GetDeviceID(uint Usage, uint UsagePage, uint FeatureReportByteLength)
        {
            // Among interfaces with this usage pair, it queries the library for each candidate's
            // capabilities and picks the first whose feature report length matches; it returns 0
            // if none does.
            uint uiDevID = 0;
            foreach (var item in m_devList)
            {
                if (item.Usage == Usage && item.UsagePage == UsagePage)
                {
                    IntPtr p = HidDevice.HidDevice_GETCAPS(item.ID, 0);
                    HidDevice.HIDP_CAPS cap = (HidDevice.HIDP_CAPS)Marshal.PtrToStructure(p, typeof(HidDevice.HIDP_CAPS));
                    if (cap.FeatureReportByteLength == FeatureReportByteLength)
                    {
                        uiDevID = item.ID;
                        break;
                    }
                }
            }
            return uiDevID;
        }

        public UsbDriver()
        {
            // Each new instance replaces the static one that native callbacks reach.
            g_usbDriver = this;
        }

        ~UsbDriver()
        {
            // gch is only allocated together with eventCallBack, so a non-null delegate means
            // there is a handle to free.
            if (eventCallBack != null)
            {
                gch.Free();
            }
        }
        public bool Isfinish
        {
            get
            {
                return m_bFinish;
            }
        }
        public bool IsOpen
        {
            get
            {
                return m_bOpen;
            }
        }

        public bool IsOpened
        {
            get
            {
                return m_bOpened;
            }
        }

        public bool OpenUsbDriver()
        {
            if (m_bOpen)//插入设备的时候会调用该函数,再次检测一下,算法层调用时应该判断一下是无必要再次初始化
            {
                return true;
            }

            StringBuilder version = new StringBuilder(128);
            HidDevice.HidDevice_Version(version);

            HidDevice.CAPTURE_HID_DEVICE captureDevice = new HidDevice.CAPTURE_HID_DEVICE();
            // Ten slots are allocated but only five are filled, and the rest keep default values;
            // DeviceNumber 5 and these five pairs match the multiple-of-five check in WndProc.
            captureDevice.UsageDevice = new HidDevice.USAGE_DEVICE[10];
            int devSize = Marshal.SizeOf(typeof(HidDevice.CAPTURE_HID_DEVICE));

            captureDevice.ProductID = ProductID;
            captureDevice.VendorID = VendorID;
            captureDevice.DeviceNumber = 5;
            captureDevice.UsageDevice[0].UsagePage = 0xFF00;
            captureDevice.UsageDevice[0].Usage = 0xFF00;
            captureDevice.UsageDevice[1].UsagePage = 0xFF01;
            captureDevice.UsageDevice[1].Usage = 0x01;
            captureDevice.UsageDevice[2].UsagePage = 0x01;
            captureDevice.UsageDevice[2].Usage = 0x02;
            captureDevice.UsageDevice[3].UsagePage = 0x01;
            captureDevice.UsageDevice[3].Usage = 0x80;
            captureDevice.UsageDevice[4].UsagePage = 0x0C;
            captureDevice.UsageDevice[4].Usage = 0x01;
            HidDevice.HidDevice_SetCaptureDevice(ref captureDevice, 0);
            // Frees the handle from an earlier open before replacing the delegate, so repeated
            // opens do not leave the old delegate pinned.
            if (eventCallBack != null)
            {
                gch.Free();
            }
            eventCallBack = new HidDevice.CallBack(ProcessCallBack);
            gch = GCHandle.Alloc(eventCallBack);
            HidDevice.HidDevice_SetReadCallBack(eventCallBack, 0);
            // 0x502 is the message number WndProc listens for. Reading Handle creates the
            // control's window if it does not exist yet.
            int ret = HidDevice.HidDevice_Open(this.Handle, 0x502, 0);
            // Success here only means the library opened; m_bOpen becomes true later, in WndProc.
            if (ret == 0)
            {
                return false;
            }
            return true;
        }

        public void CloseUsbDriver()
        {
            HidDevice.HidDevice_Close(0);
        }

        public ushort GetVersion()
        {
            ushort version = HidDevice.HidDevice_GetDevVersion(0);
            // Pauses four command delays after the read; with CMD_DELAY at 25 that is 100 ms.
            Thread.Sleep(CMD_DELAY * 4);
            return version;
        }

        //restore keyboard fw to default.
        public bool SetDefault()
        {
            // When the device is not open this returns true, the same value used below to report
            // failure.
            if (!m_bOpen)
            {
                return true;
            }
            bool bRet = false;
            // A 264-byte feature report whose first three bytes carry the command and whose
            // remaining bytes stay zero. It goes to the usage 1, page 0xFF01 interface, while the
            // reply comes back on 0xFF00 through ProcessCallBack.
            byte[] sendData = new byte[264];
            uint uiDevID = GetDeviceID(1, 0xFF01);
            sendData[0] = 0x07;
            sendData[1] = 0x01;
            sendData[2] = 0xFF;
            // Reset before sending so that a Set left over from an earlier reply cannot satisfy
            // the wait below.
            m_msgEvent.Reset();
            bRet |= !HidDevice.HidDevice_SetFeature(uiDevID, sendData, 264, 0);
            bool bResult = m_msgEvent.WaitOne(MSG_DELAY + 3000);
            // bRet ends true if the send failed, if no reply came within MSG_DELAY + 3000 ms (5000
            // ms at the default), or if the reply's result byte was nonzero; otherwise it is
            // false.
            if (!bResult || m_msgFWData.res != 0)
            {
                bRet = true;
            }
            return bRet;
        }

        protected override void WndProc(ref Message m)//桌面监测描述的实现
        {
            if (m.Msg == 0x0502)//KERNALDATA
            {
                if (m.WParam.ToInt32() == 1)
                {
                    // WParam 1 carries a DEVICE_STATE structure at LParam that describes one
                    // interface opening or closing.
                    HidDevice.DEVICE_STATE state = (HidDevice.DEVICE_STATE)Marshal.PtrToStructure(m.LParam, typeof(HidDevice.DEVICE_STATE));
                    if (state.bOpen == 1)//open
                    {
                        //先转换处理，不然20x打印为负值
                        string sData = string.Format("MONITOROPEN:dwDeviceID={0}, usage:0x{1}, ,uagePage:0x{2}, DevNum:{3}", Convert.ToString((int)state.ID, 16), Convert.ToString((int)state.Usage, 16), Convert.ToString((int)state.UsagePage, 16), Convert.ToString(m_devList.Count));
                        Console.WriteLine(sData);
                        // deal with restart the keyboard
                        for (int i = 0; i < m_devList.Count; i++)
                        {
                            // A new open whose usage pair is already listed is treated as the same
                            // interface returning after a restart.
                            HidDevice.DEVICE_STATE item = m_devList[i];
                            if (item.Usage == state.Usage && item.UsagePage == state.UsagePage)
                            {
                                //更新
                                IntPtr cp1 = HidDevice.HidDevice_GETCAPS(item.ID, 0);
                                // If the old ID still yields capabilities and all three report
                                // lengths match the new ones, the entry keeps its place with the
                                // new ID and the method returns, so the count is unchanged and
                                // OnDeviceChange is not raised.
                                if (cp1 != IntPtr.Zero)
                                {
                                    HidDevice.HIDP_CAPS cap1 = (HidDevice.HIDP_CAPS)Marshal.PtrToStructure(cp1, typeof(HidDevice.HIDP_CAPS));
                                    IntPtr cp2 = HidDevice.HidDevice_GETCAPS(state.ID, 0);
                                    HidDevice.HIDP_CAPS cap2 = (HidDevice.HIDP_CAPS)Marshal.PtrToStructure(cp2, typeof(HidDevice.HIDP_CAPS));
                                    if (cap1.FeatureReportByteLength == cap2.FeatureReportByteLength && cap1.OutputReportByteLength == cap2.OutputReportByteLength && cap1.InputReportByteLength == cap2.InputReportByteLength)
                                    {
                                        item.ID = state.ID;
                                        lock (m_devList)
                                        {
                                            m_devList[i] = item;
                                        }
                                        return;
                                    }
                                }
                                else
                                {
                                    // A null capabilities pointer means the old ID is gone, so the
                                    // entry is dropped and i steps back to revisit the index the
                                    // next entry shifted into.
                                    lock (m_devList)
                                    {
                                        m_devList.RemoveAt(i);
                                    }
                                    i--;
                                }
                            }
                        }
                        lock (m_devList)
                        {
                            m_devList.Add(state);
                        }
                        // With five captured interfaces, the fifth add makes the count 5 and marks
                        // the driver open; a count of 10 would do so again, while 6 through 9 do
                        // not.
                        if ((m_devList.Count % 5 == 0) && m_devList.Count != 0)
                        {
                            m_bOpen = true;
                            if (OnDeviceChange != null)
                            {
                                OnDeviceChange(this, null);//桌面触发
                            }
                        }
                    }
                    else if (state.bOpen == 0)//close
                    {
                        // Removes listed entries whose ID matches the closed interface.
                        for (int i = 0; i < m_devList.Count; i++)
                        {
                            HidDevice.DEVICE_STATE item = m_devList[i];
                            if (item.ID == state.ID)
                            {
                                lock (m_devList)
                                {
                                    m_devList.RemoveAt(i);
                                }
                            }
                        }
                        //先转换处理，不然20x打印为负值
                        string sData = string.Format("MONITORCLOSE:dwDeviceID={0}, usage:0x{1}, ,uagePage:0x{2}, DevNum:{3}", Convert.ToString((int)state.ID, 16), Convert.ToString((int)state.Usage, 16), Convert.ToString((int)state.UsagePage, 16), Convert.ToString(m_devList.Count));
                        Console.WriteLine(sData);

                        // Any single interface closing clears the open flag and asks the
                        // application to exit, then still notifies listeners.
                        m_bOpen = false;
                        Application.Exit();
                        if (OnDeviceChange != null)
                        {
                            OnDeviceChange(this, null);//桌面触发
                        }
                    }
                }
            }
            // Other messages, and opens and closes that reach this point, go on to the default
            // handling.
            base.WndProc(ref m);
        }
        public const byte byModeOffset = 1;
        public const int MACRO_MAX_CONTENT = 254;

        const uint MyProductID = 0;
    }
}
