/*
 * Describes one board and, once Build runs, holds everything downloaded for it: the picture as a
 * WPF bitmap, the driver, test and readme texts, the firmware image and an OTP image generated
 * from the hex PID. Build fetches all of these in one pass and sets its done flag only at the end,
 * so a failed fetch leaves the board to be rebuilt from the start on the next call. DfuConnect
 * separately opens the first USB device that matches a fixed vendor and product ID.
 */
using ImageMagick;
using LibUsbDfu;
using System;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Media.Imaging;

namespace RENVABEXElectronics.DUELink.Programmer
{
    public class Board
    {
        bool built = false;
        Device dfuDevice;

        public string Name { get; set; }
        public string PartNumber { get; set;}
        public string PID { get; set; }
        public string Category { get;set; }
        public string MfgNotes { get; set; }
        public string CoprocFwVer { get; set; }
        public string Esp32fwVer { get; set; }
        public string ImgLink { get; set; }
        public string CodeLink { get; set; }
        public string FirmwareLink { get; set; }

        public string LatestVer { get; set; }
        public BitmapImage BitmapImgData { get; private set; }
        public int Idx { get; set; } = 0;

        public string CodeDriver { get; set; }

        public string CodeTest { get; set; }
        public string CodeReadme { get; set; }
        public string CoProcLink { get; set; } = String.Empty;
        public string Esp32fwLink { get; set; } = String.Empty;

        public DeviceProgramming.Memory.RawMemory OtpRawMemory { get; set; }
        public DeviceProgramming.Memory.RawMemory FirmwareRawMemory { get; set; }
   
        /// <summary>
        /// Static, so this single value is shared by every Board; nothing in this class sets it.
        /// </summary>
        public static DeviceProgramming.Memory.RawMemory FirmwareRawLocalMemory { get; set; }

        /// <summary>
        /// Downloads the bytes synchronously and decodes them with ImageMagick in whatever input
        /// format it recognises, then re-encodes them as PNG in memory.
        /// </summary>
        public BitmapImage ConvertWebPToPng(Uri imageUri)
        {
            using (WebClient webClient = new WebClient())
            {
                byte[] webpData = webClient.DownloadData(imageUri);

                using (var memoryStream = new MemoryStream(webpData))
                using (MagickImage magickImage = new MagickImage(memoryStream))
                {
                    magickImage.Format = ImageMagick.MagickFormat.Png;

                    using (MemoryStream pngStream = new MemoryStream())
                    {
                        magickImage.Write(pngStream);
                        pngStream.Position = 0;

                        BitmapImage pngImage = new BitmapImage();
                        pngImage.BeginInit();
                        pngImage.StreamSource = pngStream;
                        // OnLoad makes EndInit read the whole stream immediately, which is
                        // required because pngStream is disposed as soon as the using block ends;
                        // Freeze then lets the bitmap be used on threads other than the one that
                        // created it.
                        pngImage.CacheOption = BitmapCacheOption.OnLoad;
                        pngImage.EndInit();
                        pngImage.Freeze();

                        return pngImage;
                    }
                }
            }
        }

        public void Build()
        {
            if (built) return;

             
            Uri uri = new Uri(this.ImgLink);
            this.BitmapImgData = ConvertWebPToPng(uri);

            this.CodeDriver = BoardManager.GetRawTextFromLink(this.CodeLink);
            // Drops the last four characters of CodeLink and adds a suffix, so a link ending in
            // driver.txt yields driver-test.txt; a CodeLink shorter than four characters throws.
            this.CodeTest = BoardManager.GetRawTextFromLink(this.CodeLink.Substring(0, this.CodeLink.Length - 4) + "-test.txt");
            this.CodeReadme  = BoardManager.GetRawTextFromLink(this.CodeLink.Substring(0, this.CodeLink.Length - 4) + "-readme.txt");
            this.FirmwareRawMemory = BoardManager.GetRawMemoryFromLink(this.FirmwareLink);
            // PID is parsed as hexadecimal, so "1A2B" becomes 6699; a value above 0xFFFFFF makes
            // GenerateHexOtp throw, and built then stays false.
            this.OtpRawMemory = BoardManager.GetRawMemoryFromString(Utils.GenerateHexOtp(Convert.ToInt32(PID, 16)));

            this.built = true;
        }
        public Device DfuConnect()
        {
            try
            {
                return Device.OpenFirst(LibUsbDotNet.UsbDevice.AllDevices, 0x483, 0xdf11);
            }
            catch (Exception ex)
            {
                // Any failure to open the device is shown to the user and becomes a null return,
                // so callers must check for null.
                MainWindow.MessageBoxShow(ex.Message, "DUELink", MessageBoxButton.OK, MessageBoxImage.Stop);
            }
            return null;
        }
    }
}
