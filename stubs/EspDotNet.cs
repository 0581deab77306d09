// Stand-in for the EspDotNet package, which no registry serves here; the ESP32 ROM bootloader
// protocol would outgrow its one caller, MainWindow.EspProgramAsync. It talks to no chip: each step
// completes at once, and an upload reads its stream to the end and reports how much it has read.
using System;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using EspDotNet.Communication;
using EspDotNet.Loaders;

namespace EspDotNet
{
    public enum ChipTypes
    {
        ESP32 = 4
    }

    public class ESPToolbox
    {
        public Communicator CreateCommunicator(SerialPort port)
        {
            return new Communicator();
        }

        public Task<ILoader> StartBootloaderAsync(Communicator communicator, CancellationToken token)
        {
            return Task.FromResult<ILoader>(new BootLoader());
        }

        public Task<Loaders.SoftLoader.SoftLoader> StartSoftloaderAsync(Communicator communicator, ILoader loader, ChipTypes chipType, CancellationToken token)
        {
            return Task.FromResult(new Loaders.SoftLoader.SoftLoader());
        }

        public Task EraseFlashAsync(Loaders.SoftLoader.SoftLoader loader, CancellationToken token)
        {
            return Task.CompletedTask;
        }

        private class BootLoader : ILoader
        {
        }
    }
}

namespace EspDotNet.Communication
{
    public class Communicator
    {
    }
}

namespace EspDotNet.Loaders
{
    public interface ILoader
    {
    }
}

namespace EspDotNet.Loaders.SoftLoader
{
    public class SoftLoader : ILoader
    {
    }
}

namespace EspDotNet.Tools
{
    public class UploadFlashDeflatedTool
    {
        const int BlockSize = 1024;

        public IProgress<float> Progress { get; set; }

        public UploadFlashDeflatedTool(Loaders.SoftLoader.SoftLoader loader)
        {
        }

        public async Task Upload(Stream stream, uint address, uint size, CancellationToken token)
        {
            byte[] buffer = new byte[BlockSize];
            long done = 0;
            int read;
            while ((read = await stream.ReadAsync(buffer, 0, BlockSize, token)) > 0)
            {
                done += read;
                Progress?.Report(size == 0 ? 1f : (float)done / size);
            }
        }
    }
}
