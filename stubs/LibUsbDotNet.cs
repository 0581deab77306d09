// Stand-in for the LibUsbDotNet package, which no registry serves here. It reaches no USB bus:
// its device list holds one board in STM32 DFU mode, so that the DFU steps can run through it.
using System.Collections.Generic;

namespace LibUsbDotNet
{
    public class UsbDevice
    {
        public int Vid { get; }
        public int Pid { get; }

        public UsbDevice(int vid, int pid)
        {
            Vid = vid;
            Pid = pid;
        }

        public static List<UsbDevice> AllDevices { get; } = new List<UsbDevice> { new UsbDevice(0x0483, 0xDF11) };
    }
}
