/*
 * Opens the keyboard driver, runs a message loop, and each time a device change leaves the driver
 * open, prints the firmware version and tries to restore the defaults.
 */
using System;
using System.Windows.Forms;

namespace Reset
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            UsbDriver usbDriver = new UsbDriver();
            usbDriver.OnDeviceChange += delegate(object sender, EventArgs e)
            {
                if (usbDriver.IsOpen)
                {
                    // Base 16 drops leading zeros, so version 0x0105 prints as 0x105.
                    Console.WriteLine("Firmware version: 0x" + Convert.ToString(usbDriver.GetVersion(), 16));
                    // SetDefault returns true on failure.
                    Console.WriteLine(usbDriver.SetDefault() ? "Restoring the defaults failed" : "Defaults restored");
                }
            };
            // The handler is attached before opening, so it is already in place for changes raised
            // once the driver is open.
            if (!usbDriver.OpenUsbDriver())
            {
                Console.WriteLine("Opening the USB driver failed");
                return;
            }
            // UsbDriver ends the application when the keyboard is unplugged.
            Application.Run();
            usbDriver.CloseUsbDriver();
        }
    }
}
