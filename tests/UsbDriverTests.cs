/*
 * Tests UsbDriver against HidDevice.dll, whose Keyboard_Unplug and Keyboard_Restart exports the
 * tests call to unplug or restart the keyboard. Each test plugs in through PlugIn, then pumps
 * messages until the driver reaches the expected state, counting OnDeviceChange raises in changes.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Xunit;

namespace Reset.Tests
{
    // The device list is static, so after each test Dispose unplugs the stand-in keyboard.
    public class UsbDriverTests : IDisposable
    {
        [DllImport("HidDevice.dll")]
        static extern void Keyboard_Unplug();

        [DllImport("HidDevice.dll")]
        static extern void Keyboard_Restart();

        UsbDriver usbDriver;
        int changes;

        // The driver's window messages are handled on this thread, while it pumps them.
        static bool Pump(Func<bool> until)
        {
            // Gives up after five seconds; it checks the condition once more after the loop, so a
            // timeout returns false for the assert instead of throwing.
            DateTime end = DateTime.Now.AddSeconds(5);
            while (!until() && DateTime.Now < end)
            {
                Application.DoEvents();
            }
            return until();
        }

        // Opens the driver as Program does and waits for the keyboard's five interfaces.
        void PlugIn()
        {
            usbDriver = new UsbDriver();
            usbDriver.OnDeviceChange += delegate { changes++; };
            Assert.True(usbDriver.OpenUsbDriver());
            // OpenUsbDriver returns before any interface arrives; IsOpen turns true only while
            // messages are pumped.
            Assert.True(Pump(() => usbDriver.IsOpen));
        }

        public void Dispose()
        {
            // Tests that never call PlugIn leave usbDriver null and have nothing to unplug.
            if (usbDriver == null)
            {
                return;
            }
            Keyboard_Unplug();
            // Waits for the static list to empty so the next test starts with no interfaces.
            Pump(() => UsbDriver.m_devList.Count == 0);
            usbDriver.CloseUsbDriver();
            usbDriver.Dispose();
        }

        [Fact]
        public void SetDefaultFailsWithoutSendingWhenNotOpen()
        {
            // SetDefault returns true on failure, so a driver that was never opened reports
            // failure.
            Assert.True(new UsbDriver().SetDefault());
        }

        [Fact]
        public void KeyboardFoundOnceAllFiveInterfacesArrive()
        {
            PlugIn();
            Assert.Equal(5, UsbDriver.m_devList.Count);
            Assert.Equal(1, changes);
            // Opening again while already open still succeeds.
            Assert.True(usbDriver.OpenUsbDriver());
        }

        [Fact]
        public void RestoresDefaults()
        {
            PlugIn();
            Assert.False(usbDriver.SetDefault());
        }

        [Fact]
        public void ReadsFirmwareVersion()
        {
            PlugIn();
            Assert.Equal(0x0105, usbDriver.GetVersion());
        }

        [Fact]
        public void RestartReplacesInterfaceIDs()
        {
            PlugIn();
            // IDs are copied before the restart so the new ones can be compared against them.
            var oldIDs = UsbDriver.m_devList.ConvertAll(state => state.ID);
            Keyboard_Restart();
            Assert.True(Pump(() => UsbDriver.m_devList.TrueForAll(state => !oldIDs.Contains(state.ID))));
            Assert.Equal(5, UsbDriver.m_devList.Count);
            Assert.True(usbDriver.IsOpen);
            // The restart replaces all five IDs without raising another change or closing the
            // driver.
            Assert.Equal(1, changes);
            Assert.False(usbDriver.SetDefault());
        }

        [Fact]
        public void UnplugClosesDriver()
        {
            PlugIn();
            Keyboard_Unplug();
            Assert.True(Pump(() => UsbDriver.m_devList.Count == 0));
            Assert.False(usbDriver.IsOpen);
            // Raised once more for each interface that closes.
            Assert.Equal(6, changes);
        }

        [Fact]
        public void StartUpReportCountsOnlyFromCommandReplyInterface()
        {
            PlugIn();
            byte[] report = { 0x00, 0x02, 0x04, 0x00, 0x00, 0x00, 0x00, 0x00 };
            // Pinned so the address stays valid while ProcessCallBack reads it; it is freed at the
            // end.
            GCHandle pinned = GCHandle.Alloc(report, GCHandleType.Pinned);
            HidDevice.DEVICE_STATE other = UsbDriver.m_devList.Find(state => state.UsagePage == 0xFF01);
            HidDevice.DEVICE_STATE replies = UsbDriver.m_devList.Find(state => state.UsagePage == 0xFF00);
            // The same bytes from usage page 0xFF01 leave Isfinish false; only the reply from
            // 0xFF00 sets it.
            usbDriver.ProcessCallBack((int)other.ID, pinned.AddrOfPinnedObject(), report.Length);
            Assert.False(usbDriver.Isfinish);
            usbDriver.ProcessCallBack((int)replies.ID, pinned.AddrOfPinnedObject(), report.Length);
            Assert.True(usbDriver.Isfinish);
            pinned.Free();
        }
    }
}
