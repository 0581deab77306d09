// Stand-in for the LibUsbDfu package, which no registry serves here. It sends nothing over USB:
// a download goes through the image's blocks in DFU-sized transfers and reports its progress.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using DeviceProgramming.Memory;
using LibUsbDotNet;

namespace LibUsbDfu
{
    public class Device : IDisposable
    {
        const int TransferSize = 2048;

        public event EventHandler<ProgressChangedEventArgs> DownloadProgressChanged;

        private Device()
        {
        }

        public static Device OpenFirst(IEnumerable<UsbDevice> devices, int vid, int pid)
        {
            foreach (UsbDevice device in devices)
            {
                if (device.Vid == vid && device.Pid == pid)
                {
                    return new Device();
                }
            }
            throw new InvalidOperationException($"No DFU device {vid:X4}:{pid:X4} found");
        }

        /// <summary>
        /// This stub only reports progress; the real package also writes each transfer to the
        /// device.
        /// </summary>
        public void DownloadFirmware(RawMemory memory)
        {
            int total = memory.Size;
            int done = 0;
            foreach (byte[] block in memory.Blocks.Values)
            {
                for (int offset = 0; offset < block.Length; offset += TransferSize)
                {
                    done += Math.Min(TransferSize, block.Length - offset);
                    DownloadProgressChanged?.Invoke(this, new ProgressChangedEventArgs(done * 100 / total, null));
                }
            }
        }

        /// <summary>
        /// Empty here, unlike the real package, which erases device memory.
        /// </summary>
        public void EraseAll()
        {
        }

        public void Go()
        {
        }

        public void Close()
        {
        }

        public void Dispose()
        {
        }
    }
}
