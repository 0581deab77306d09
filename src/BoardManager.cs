/*
 * Builds a catalog of boards from two JSON documents fetched over HTTP. It also watches which USB
 * device is attached, and it talks to that device over a serial port using newline-terminated text
 * commands. DoConnection fills `boards` and then sets ConnectionReady. The constructor starts a
 * background loop, and that loop does nothing until ConnectionReady is true and the list has
 * entries. After that, the loop polls WMI once a second, picks a ConnectionStatus, reopens
 * serialPort whenever the status changes, and raises ConnectionChanged. The command methods share
 * serialPort and the cmdResponsed flag through SendDUELinkCommand, so each method reads that flag
 * right after its own command. Static helpers download text, binary or Intel HEX content with
 * small retry loops.
 */
using DeviceProgramming.Memory;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace RENVABEXElectronics.DUELink.Programmer
{
    internal class BoardManager
    {
        /// <summary>
        /// These hex strings are matched against WMI device IDs and registry key names.
        /// IsUsbDeviceConnected uppercases them, and GetConnectionPort compares them ignoring case.
        /// </summary>
        const string RENVABEX_VID_STR = "1B9F";
        const string STM32_VID_STR = "0483";
        const string STM32_PID_STR = "DF11";
        const string DL_PID_STR = "F300";
        const string MB_PID_STR = "F301";

        /// <summary>
        /// DoConnection appends to this list without clearing it, so calling it twice gives
        /// duplicate entries unless ClearBoardList runs first. Each entry's Idx equals its position
        /// at the time it was added.
        /// </summary>
        public List<Board> boards;
        public delegate void ConnectionChangeDelegate(ConnectionStatus newStatus);
        public delegate void DUELinkProgramProgressChangeDelegate(int progress, string note);
        public delegate void TestResponseReceivedDelegate(string response);
        /// <summary>
        /// These are set by the polling loop from the info(0) and info(1) replies when a device
        /// with DL_PID_STR appears. All three become null when parsing the reply fails, and
        /// otherwise they keep the last device's values.
        /// </summary>
        public string DetectedDeviceName { get;  private set; }
        public string DetectedDevicePID { get; private set; }
        public string DetectedDeviceFirmware { get; private set; }

        /// <summary>
        /// This is the port name the polling loop last got from GetConnectionPort. It is an empty
        /// string when no matching port was found.
        /// </summary>
        public string DetectedCOMPort { get { return comPort; } }

        /// <summary>
        /// Holds the rtm-fw value from the last entry of the index's boards array, or the literal
        /// fallback when any key on that path is missing.
        /// </summary>
        public string LatestRtm { get; private set; }
        /// <summary>
        /// The polling loop may close, dispose and replace this port on any status change, so a
        /// reference obtained here is only good until the next change.
        /// </summary>
        public SerialPort GetSerialPort()
        {
            return serialPort;
        }

        /// <summary>
        /// Starts false and becomes true only at the end of a full DoConnection pass.
        /// ThreadConnection does no detection until it is true.
        /// </summary>
        public bool ConnectionReady { get; private set; }

        /// <summary>
        /// The firmware index is read before the board list because its version and hex link are
        /// copied into every Board. useDev switches both requests to the alternate host. Any
        /// network or JSON failure throws out of the method and leaves ConnectionReady false. After
        /// one full pass the flag is true, so the loop body runs once.
        /// </summary>
        public void DoConnection(bool useDev)
        {
            ConnectionReady = false;
            while (ConnectionReady == false)
            {

                HttpWebRequest rq;
                if(useDev == true)
                    rq = (HttpWebRequest)WebRequest.Create("https://dev.boards.example/static/fw-index.json");
                else
                    rq = (HttpWebRequest)WebRequest.Create("https://www.boards.example/fw-index.json");

                rq.UserAgent = "RENVABEX";
                rq.Timeout = 10000;
                var resp = rq.GetResponse();
                Stream resStream = resp.GetResponseStream();

                string firmwareLink = string.Empty;
                string latestVer = string.Empty;

                using (var streamReader = new StreamReader(resStream))
                {
                    JObject fwOb = JObject.Parse(streamReader.ReadToEnd());

                    // A missing key anywhere on this null-conditional path yields null, and then
                    // the fallback version is used.
                    string latest_rtm = fwOb["DUELink"]?["boards"]?.Last()?["rtm-fw"]?.ToString() ?? "v048";
                    LatestRtm = latest_rtm;
                    latestVer = latest_rtm;

                    // The hex file name is "fw-" plus the version plus ".hex". For example,
                    // version v050 gives fw-v050.hex under the chosen host.
                    firmwareLink = useDev
                        ? $"https://dev.boards.example/static/bin/fw/fw-{latest_rtm}.hex"
                        : $"https://www.boards.example/bin/fw/fw-{latest_rtm}.hex";
                }
                if(useDev == true)
                    rq = (HttpWebRequest)WebRequest.Create("https://dev.boards.example/static/boards.json");
                else
                    rq = (HttpWebRequest)WebRequest.Create("https://www.boards.example/boards.json");
                    rq.UserAgent = "RENVABEX";
                rq.Timeout = 10000;
                using (var respBoards = rq.GetResponse())
                {
                    using (var resStreamBoards = respBoards.GetResponseStream())
                    {
                        using (var streamReaderBoards = new StreamReader(resStreamBoards))
                        {
                            JObject boardsOb = JObject.Parse(streamReaderBoards.ReadToEnd());
                            string fw_url_base = boardsOb["metadata"]?["fw_url_base"]?.ToString();
                            string codeurl_base = boardsOb["metadata"]?["code_url_base"]?.ToString();
                            string imageurl_base = boardsOb["metadata"]?["image_url_base"]?.ToString();
                            // fw_url_base is read twice on purpose. One copy is rewritten for
                            // coprocessor files and the other for ESP32 files.
                            string esp32_fw_url_base = boardsOb["metadata"]?["fw_url_base"]?.ToString();

                            // Drops the last three characters and appends a folder name. For
                            // example, a base ending in "/fw/" becomes one ending in "/coproc/". A
                            // missing fw_url_base makes this line throw.
                            fw_url_base = fw_url_base.Substring(0, fw_url_base.Length - 3) + "coproc/";
                            esp32_fw_url_base = esp32_fw_url_base.Substring(0, esp32_fw_url_base.Length - 3) + "esp32/";

                         JArray arr = boardsOb["products"] as JArray;

                            int count = 0;
                            foreach (var jobj in arr)
                            {
                                Board newBoard = jobj.ToObject<Board>();
                                // The image name is the part number without its first four
                                // characters plus "-1.webp", and the whole link is lowercased. For
                                // example, "ABCD1234" gives "1234-1.webp". A part number shorter
                                // than four characters throws here.
                                newBoard.ImgLink = string.Concat(imageurl_base, newBoard.PartNumber.Substring(4, newBoard.PartNumber.Length - 4), "-1.webp").ToLower();
                                newBoard.CodeLink = string.Concat(codeurl_base, newBoard.PartNumber, ".txt").ToLower();
                                // GetListIndexFromBoardName returns this value, so it must match
                                // the order boards are appended in.
                                newBoard.Idx = count;
                                newBoard.FirmwareLink = firmwareLink;
                                newBoard.LatestVer = latestVer;

                                // The coprocessor link is only built when the board lists a
                                // version. Otherwise CoProcLink is left as deserialized, and
                                // ProgramCoproc downloads from it.
                                if (newBoard.CoprocFwVer != null && newBoard.CoprocFwVer.Length > 0)
                                    newBoard.CoProcLink = string.Concat(fw_url_base, newBoard.PartNumber, "-coproc-v", newBoard.CoprocFwVer, ".bin").ToLower();

                                // Same rule for the ESP32 image: the link is only built when a
                                // version string is present.
                                if (newBoard.Esp32fwVer != null && newBoard.Esp32fwVer.Length > 0)
                                    newBoard.Esp32fwLink = string.Concat(esp32_fw_url_base, newBoard.PartNumber, "-esp32-v", newBoard.Esp32fwVer, ".bin").ToLower();

                                boards.Add(newBoard);
                                count++;
                            }
                        }
                    }
                }

                ConnectionReady = true;
            }

        }


        /// <summary>
        /// Written only by the polling loop when a device with DL_PID_STR or MB_PID_STR is found.
        /// </summary>
        private string comPort = string.Empty;

        /// <summary>
        /// Written by the polling loop and by SetConnectionStatus, and read by EraseAll to choose
        /// the erase protocol.
        /// </summary>
        private ConnectionStatus connectionStatus;
        private SerialPort serialPort;
        /// <summary>
        /// SendDUELinkCommand resets this to false before sending. It becomes true when a leading
        /// '&gt;' or a line ending arrives within the timeout.
        /// </summary>
        private bool cmdResponsed = false;
        /// <summary>
        /// ThreadConnection is async void and is not awaited, so the constructor returns at once
        /// while detection runs on a pool thread.
        /// </summary>
        public BoardManager()
        {
            this.boards = new List<Board>();
            this.ThreadConnection();
        }
        public List<Board> GetBoardList()
        {
            return this.boards;
        }
        /// <summary>
        /// Swaps in a new list, so a list a caller got earlier from GetBoardList is left empty
        /// rather than refilled.
        /// </summary>
        public void ClearBoardList()
        {
            this.boards.Clear();
            this.boards = new List<Board>();
        }
        /// <summary>
        /// Comparison is ordinal and case-sensitive. The first matching name wins, and -1 means no
        /// match.
        /// </summary>
        public int GetListIndexFromBoardName(string boardname)
        {
            foreach (Board b in this.boards)
            {
                if (b.Name.Equals(boardname, System.StringComparison.Ordinal))
                {
                    return b.Idx;
                }
            }
            return -1;
        }
        /// <summary>
        /// Matches the PID string exactly. The polling loop passes values shaped like "0x" plus six
        /// uppercase hex digits, so board PIDs must be written the same way to match.
        /// </summary>
        public string GetBoardNameFromPID(string pid)
        {
            foreach (Board b in this.boards)
            {
                if (b.PID == pid)
                {
                    return b.Name;
                }
            }
            return Text.Text_PID_NotFound;
        }
        /// <summary>
        /// Returns the first board with an exactly equal PID, or null when none matches.
        /// </summary>
        public Board GetBoardFromPID(string pid)
        {
            foreach (Board b in this.boards)
            {
                if (b.PID == pid)
                {
                    return b;
                }
            }
            return null;
        }
        /// <summary>
        /// retryCount 2 allows two attempts: the first failure decrements it to 1 and retries, and
        /// the second decrements it to 0 and stops. An empty result therefore means either both
        /// attempts failed or the body was empty.
        /// </summary>
        public static string GetRawTextFromLink(string link)
        {
            int retryCount = 2;
            while (true)
            {
                try
                {
                    HttpWebRequest rq = (HttpWebRequest)WebRequest.Create(link);
                    rq.Timeout = 10000;
                    using (WebResponse resp = rq.GetResponse())
                    {
                        using (Stream resStream = resp.GetResponseStream())
                        {
                            using (StreamReader readStream = new StreamReader(resStream))
                            {
                                string text = readStream.ReadToEnd();
                                resp.Close();
                                resp.Dispose();
                                return text;
                            }
                        }

                    }
                    
                }
                catch
                {
                    if (--retryCount > 0)
                        continue;
                    break;
                }
            }

            return string.Empty;
        }
        /// <summary>
        /// Blocks on the async download. The buffer is padded with zeros up to the next multiple of
        /// 1024 bytes, so 1500 downloaded bytes give (1500 + 1023) / 1024 = 2 blocks, 2048 bytes in
        /// all, with the last 548 bytes zero.
        /// </summary>
        public static byte[] GetRawBinFromLink(string link)
        {
            using (var httpClient = new HttpClient())
            {
                try
                {
                    var dwlTask = httpClient.GetByteArrayAsync(link);
                    byte[] data = new byte[((dwlTask.Result.Length + 1024 - 1) / 1024) * 1024];
                    Array.Copy(dwlTask.Result, data, dwlTask.Result.Length);
                    return data;
                }
                catch (Exception ex)
                {
                    // The original exception only reaches the console. Callers receive a new
                    // exception whose message is the download-failed text followed by the link.
                    Console.WriteLine("Error downloading file: " + ex.Message);
                    throw new Exception(Text.Text_Download_failed + link);
                }
            }
        }
        /// <summary>
        /// Downloads into a temp file because IntelHex.ParseFile reads from a path. Download and
        /// parse failures are both retried, two attempts in total, before throwing.
        /// </summary>
        public static RawMemory GetRawMemoryFromLink(string link)
        {
            var retryCounter = 2;
            while(true)
            {
                try
                {
                    WebClient client = new WebClient();
                    // The tick count keeps successive temp files from colliding between attempts.
                    string path = Path.Combine(Path.GetTempPath(), string.Format("tmp{0}.hex", DateTime.Now.Ticks));
                    client.DownloadFile(link, path);
                    try
                    {
                        return DeviceProgramming.FileFormat.IntelHex.ParseFile(path);
                    }
                    finally
                    {
                        // Runs whether parsing succeeded or threw, so the temp file is removed
                        // before a retry.
                        File.Delete(path);
                    }
                }
                catch
                {
                    if (--retryCounter <= 0)
                        break;
                }
            }
            throw new Exception(Text.Text_Download_failed + link);
        }

        /// <summary>
        /// No retry here, and parse errors reach the caller unchanged.
        /// </summary>
        public static RawMemory GetRawHexMemoryFromLocal(string path)
        {
            return DeviceProgramming.FileFormat.IntelHex.ParseFile(path);
        }
        /// <summary>
        /// Contains no await, so the download runs synchronously. The returned FileStream uses
        /// DeleteOnClose, so the temp file disappears when the caller disposes the stream, and the
        /// caller must dispose it.
        /// </summary>
        public static async Task<Stream> GetStreamFromLink(string link)
        {
            var retryCounter = 2;
            while (true)
            {
                try
                {
                    WebClient client = new WebClient();
                    string path = Path.Combine(Path.GetTempPath(), string.Format("tmp{0}.hex", DateTime.Now.Ticks));
                    client.DownloadFile(link, path);
                    var readStr = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.DeleteOnClose);
                    return readStr;
                }
                catch
                {
                    if (--retryCounter <= 0)
                        break;
                }
            }
            throw new Exception(Text.Text_Download_failed + link);
        }

        /// <summary>
        /// Writes the text to a temp file so the path-based IntelHex parser can be reused. It
        /// allows two attempts and then throws the conversion-failed text.
        /// </summary>
        public static RawMemory GetRawMemoryFromString(string str)
        {
            var retryCounter = 2;
            while (true)
            {
                try
                {
                    string path = Path.Combine(Path.GetTempPath(), string.Format("tmp{0}.hex", DateTime.Now.Ticks));
                    File.WriteAllText(path, str);
                    RawMemory _rawMemory = DeviceProgramming.FileFormat.IntelHex.ParseFile(path);
                    File.Delete(path);
                    return _rawMemory;
                }
                catch
                {
                    if (--retryCounter <= 0)
                        break;
                }
            }
            throw new Exception(Text.Text_Convert_hex_failed);
        }
        /// <summary>
        /// Does nothing when the port is missing or closed. It sends the three-byte command, waits
        /// about a second, then discards any reply without checking it.
        /// </summary>
        private void EraseAllMB()
        {
            if (this.serialPort != null && this.serialPort.IsOpen == true)
            {
                this.serialPort.DiscardInBuffer();
                this.serialPort.DiscardOutBuffer();
                this.serialPort.Write(new byte[] { 0xFA, 0x0F, 0xC7 }, 0, 3);//format cmd
                Thread.Sleep(1001);
                try
                {
                    if (this.serialPort != null && this.serialPort.IsOpen == true)
                    {
                        this.serialPort.DiscardInBuffer();
                        this.serialPort.DiscardOutBuffer();
                    }
                }
                catch (Exception)
                {
                }
            }
        }
        /// <summary>
        /// The erase protocol depends on the last detected status. Any status other than the two
        /// connected ones throws. On the text path, the second reset(1) passes timeout 0, so it
        /// waits only the fixed 200 ms inside SendDUELinkCommand.
        /// </summary>
        public void EraseAll()
        {
            if (connectionStatus == ConnectionStatus.DUELinkConnect)
            {
                this.SyncDUELink();
                this.SendDUELinkCommand("reset(1)", 100);
                System.Threading.Thread.Sleep(100);
                this.SendDUELinkCommand("reset(1)", 0);
                System.Threading.Thread.Sleep(100);
            }
            else if (connectionStatus == ConnectionStatus.MicroBlockConnect)
            {
                EraseAllMB();
            }
            else
            {
                throw new Exception("Invalid mode.");
            }
        }
        /// <summary>
        /// Sends data in 16-byte chunks with a 10 ms pause after each. Progress runs from 15 toward
        /// 95 during the chunks and then jumps to 100. For example, 100 bytes give 6 chunks
        /// reported as 15, 28, 41, 55, 68 and 81, then a 4-byte tail and 100. The return value is
        /// the number of bytes written.
        /// </summary>
        private int WriteRawData(byte[] data, int offset, int length)
        {
            int loop_count = length / 16;
            int remainder = length % 16;
            int count = 15;
            int index = 0;
            for (int i = 0; i < loop_count; i++)
            {
                this.DUELinkProgramProgressChanged?.Invoke(count + (i * 80 / loop_count), Text.Text_DUEScript_Writting);
                this.serialPort.Write(data, index, 16);
                index += 16;
                Thread.Sleep(10);
            }
            if (remainder > 0)
            {
                this.serialPort.Write(data, index, remainder);
                index += remainder;
            }
            this.DUELinkProgramProgressChanged?.Invoke(100, Text.Text_DUEScript_Writting);
            Thread.Sleep(10);
            return index;
        }
        /// <summary>
        /// Clears stored code first: "new all" when transceiver is true, otherwise "Region(1)"
        /// followed by "new". It then sends pgmbrst() and streams the script bytes raw. Replies are
        /// never checked, and the method always returns true.
        /// </summary>
        public bool DUELinkRecord(bool transceiver, string script)
        {
            string cmd = string.Empty;
            this.DUELinkProgramProgressChanged?.Invoke(0, Text.Text_DUE_Erasing);
            if (transceiver == true)
            {
                cmd = "new all";
                this.SendDUELinkCommand(cmd, 100);
            }
            else
            {
                cmd = "Region(1)";
                this.SendDUELinkCommand(cmd, 100);

                cmd = "new";
                this.SendDUELinkCommand(cmd, 100);
            }

            this.DUELinkProgramProgressChanged?.Invoke(5, Text.Text_DUEScript_Writting);

            cmd = "pgmbrst()";
            byte[] char_arr = System.Text.Encoding.UTF8.GetBytes(script);
            // A trailing zero byte follows the UTF-8 script bytes.
            byte[] data = new byte[char_arr.Length + 1];
            Array.Copy(char_arr, data, char_arr.Length);
            data[char_arr.Length] = 0;

            this.SendDUELinkCommand(cmd, 100);
            this.WriteRawData(data, 0, data.Length);
            System.Threading.Thread.Sleep(100);
            // Discards whatever the device echoed during the raw write so it does not become the
            // next command's reply.
            this.serialPort.DiscardInBuffer();
            this.serialPort.DiscardOutBuffer();

            return true;
        }

        /// <summary>
        /// The result is cmdResponsed from Rset(), meaning a prompt or a line ending came back
        /// within 1000 ms.
        /// </summary>
        public bool ResetAll()
        {
            this.SyncDUELink();
            this.SendDUELinkCommand("Rset()", 1000);
            return this.cmdResponsed;
        }
        /// <summary>
        /// Selects the device with sel(devId) and sets its status LED: statled(50,50,0) for device
        /// 1 and statled(1,0,0) for any other id. After device 2, sel(1) is sent on both paths so
        /// later commands go to device 1 again. On success, the return value reflects the LED
        /// command's reply, not the sel(1) that may follow it.
        /// </summary>
        public bool TurnLed(int devId)
        {

            string cmd = string.Format("sel({0})", devId);
            this.SendDUELinkCommand(cmd, 1000);

            if (this.cmdResponsed == true)
            {
                if (devId == 1)
                {
                    this.SendDUELinkCommand("statled(50,50,0)", 1000);
                }
                else
                {
                    this.SendDUELinkCommand("statled(1,0,0)", 1000);
                }
                if (devId == 2)
                {
                    this.SendDUELinkCommand("sel(1)", 1000);
                }
                return this.cmdResponsed;
            }
            else
            {
                if (devId == 2)
                {
                    this.SendDUELinkCommand("sel(1)", 1000);
                }
                return false;
            }
        }
        /// <summary>
        /// Runs stored code on device 1, waiting up to 7000 ms for run to answer. It then issues
        /// Test() and returns true only when the reply contains the expected start text. Otherwise
        /// it sends statled(0,1,0) and returns false.
        /// </summary>
        public bool RunTest()
        {
            this.SendDUELinkCommand("sel(1)", 1000);
            System.Threading.Thread.Sleep(100);
            if (this.cmdResponsed == true)
            {
                this.SendDUELinkCommand("run", 7000);
                if (this.cmdResponsed == true)
                {
                    System.Threading.Thread.Sleep(1500);
                    // Reads byte by byte with 10 ms pauses so output from the running program is
                    // drained before Test() is sent.
                    while (this.serialPort.BytesToRead > 0)
                    {
                        this.serialPort.ReadByte();
                        System.Threading.Thread.Sleep(10);
                    }

                    string result = this.SendDUELinkCommand("Test()", 3000);

                    if (result != null && result.Contains(Text.Text_Staring_test) == true)
                    {
                        return this.cmdResponsed;
                    }
                    else
                    {
                        this.SendDUELinkCommand("statled(0,1,0)", 100);
                    }
                }
            }
            return false;
        }
        public event ConnectionChangeDelegate ConnectionChanged;

        public event DUELinkProgramProgressChangeDelegate DUELinkProgramProgressChanged;

        public event TestResponseReceivedDelegate TestResponseReceived;

        /// <summary>
        /// The polling loop resets this to false on every status change.
        /// </summary>
        public bool EnableRawResponse { get; set; } = false;
        /// <summary>
        /// Runs on the serial port's event thread and only does anything while EnableRawResponse is
        /// true. It keeps printable ASCII 0x20 to 0x7E plus line feed and drops everything else,
        /// including carriage return. It raises TestResponseReceived even with an empty string.
        /// While it is enabled, it consumes bytes that SendDUELinkCommand would otherwise read.
        /// </summary>
        private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (this.EnableRawResponse == true)
            {
                string resp = string.Empty;

                while ((this.serialPort != null) && this.serialPort.IsOpen == true && this.serialPort.BytesToRead > 0)
                {
                    var chInt = this.serialPort.ReadByte();
                    if (chInt >= 0x20 && chInt < 0x7F)
                        resp += new string((char)chInt, 1);
                    else if (chInt == 0x0A)
                        resp += new string((char)chInt, 1);
                }
                this.TestResponseReceived?.Invoke(resp);
            }
        }
        /// <summary>
        /// Open failures are swallowed, so callers must check IsOpen themselves.
        /// </summary>
        private void TryOpenPort()
        {
            if(this.serialPort != null && this.serialPort.IsOpen == false)
            {
                try
                {
                    this.serialPort.Open();
                }
                catch
                {
                    
                }
            }
        }
        /// <summary>
        /// Sends a single 0x1B byte, waits 100 ms and discards both buffers. If the port cannot be
        /// opened it sends nothing.
        /// </summary>
        public void SyncDUELink()
        {
            this.TryOpenPort();
            if (this.serialPort != null && this.serialPort.IsOpen == true)
            {
                this.serialPort.Write(new byte[] { 0x1B }, 0, 1);
                Thread.Sleep(100);
                try
                {
                    this.serialPort.DiscardInBuffer();
                    this.serialPort.DiscardOutBuffer();
                }
                catch (Exception)
                {
                }
            }
        }
        /// <summary>
        /// Requires serialPort to exist. Buffers are discarded first so earlier output is not taken
        /// as this reply, then cmd plus "\n" is sent. Reading starts after a fixed 200 ms wait. CR
        /// or LF ends the read: the rest is drained and cmdResponsed is set. A '&gt;' counts only
        /// when nothing has been collected yet, and a later '&gt;' is kept as text. For example, a
        /// reply of "1\r\n&gt;" returns "1".
        /// </summary>
        private string SendDUELinkCommand(string cmd, int timeout_ms)
        {
            this.TryOpenPort();
            this.cmdResponsed = false;
            byte[] cmd_buffer = Encoding.UTF8.GetBytes(cmd + "\n");
            
            this.serialPort.DiscardInBuffer();
            this.serialPort.DiscardOutBuffer();
            this.serialPort.Write(cmd_buffer, 0, cmd_buffer.Length);

            Thread.Sleep(200); // wait while the target respon to the cmd

            string result = string.Empty;
            // The deadline is counted from this point, after the 200 ms sleep, so the total wait
            // is about 200 + timeout_ms.
            long timeout = DateTime.UtcNow.AddMilliseconds(timeout_ms).Ticks;
            while ((this.serialPort.IsOpen == true) && DateTime.UtcNow.Ticks < timeout)
            {
                if(this.serialPort.BytesToRead > 0)
                {
                    byte ch;
                    var chInt = this.serialPort.ReadByte();
                    ch = (byte)chInt;
                    if (ch == 0x0D) // [/r]
                    {
                        Thread.Sleep(10);
                        while (this.serialPort.BytesToRead > 0)
                        {
                            this.serialPort.ReadByte();
                        }
                        this.cmdResponsed = true;
                        break;
                    }
                    else if (ch == 0x0A) // [/n]
                    {
                        Thread.Sleep(10);
                        while (this.serialPort.BytesToRead > 0)
                        {
                            this.serialPort.ReadByte();
                        }
                        this.cmdResponsed = true;
                        break;
                    }
                    else if (ch == '>' && result == string.Empty)
                    {
                        this.cmdResponsed = true;
                    }
                    else
                    {
                        result += ((char)ch).ToString();
                    }
                }
                

            }
            return result;
        }
        /// <summary>
        /// Downloads the coprocessor binary padded to 1 KB blocks. Unless CoprocE() answers exactly
        /// "1", the method returns empty before anything is written. After CoprocP(), it waits for
        /// a 'C' byte and hands the data to modem.Transmit. CoprocS() follows, then Coprocv() reads
        /// the version back. An empty return means some step failed or no version came back.
        /// </summary>
        public string ProgramCoproc(Board board, int timeout)
        {
            byte[] firmware = GetRawBinFromLink(board.CoProcLink);

            XModem modem = new XModem(this.serialPort);

            string response = this.SendDUELinkCommand("CoprocE()", timeout);
            if (response != "1")
            {
                return string.Empty;
            }

            this.serialPort.DiscardInBuffer();
            this.serialPort.DiscardOutBuffer();

            this.serialPort.Write("CoprocP()\n");

            // Converts packet counts to a percentage. For example, 30 of 120 packets reports 25.
            modem.PacketSent += (int value, int total) =>
            {
                this.DUELinkProgramProgressChanged?.Invoke(value * 100 / total, Text.Text_CoProc_Writting);
            };

            int t = timeout;

            // ReadByte runs only when bytes are waiting, and any byte other than 'C' is consumed.
            // Each pass sleeps 1 ms, so timeout counts passes, and Transmit still runs if no 'C'
            // arrives before t reaches zero.
            while ((this.serialPort.BytesToRead == 0 || this.serialPort.ReadByte() != 'C') && t > 0)
            {
                Thread.Sleep(1);
                t--;
            }
            if (modem.Transmit(firmware, timeout) == false)
            {
                return string.Empty;
            }
            // cmd to update
            this.serialPort.Write("CoprocS()\n");
            Thread.Sleep(500);

            this.serialPort.DiscardInBuffer();
            this.serialPort.DiscardOutBuffer();

            string ver = this.SendDUELinkCommand("Coprocv()", 100);

            this.serialPort.DiscardInBuffer();
            this.serialPort.DiscardOutBuffer();

            if (ver != null && ver != string.Empty && ver.Length > 0)
                return ver;
            else
                return string.Empty;
        }
        /// <summary>
        /// The polling loop overwrites this on its next pass. Setting a value different from the
        /// detected one, such as Reset, makes that pass see a change and reopen the port.
        /// </summary>
        public void SetConnectionStatus(ConnectionStatus sts)
        {
            this.connectionStatus = sts;
        }
        /// <summary>
        /// Runs until MainWindow.IsClosing is true. The `continue` paths skip the one-second sleep,
        /// so the next pass follows immediately.
        /// </summary>
        private async void ThreadConnection()
        {
            await Task.Run(() =>
            {
                while (MainWindow.IsClosing == false)
                {
                    // Snapshot of the previous status. A port rebuild happens only when the newly
                    // detected status differs from it.
                    ConnectionStatus conSts = this.connectionStatus;
                    if (this.ConnectionReady == true && boards != null && this.boards.Count > 0)
                    {
                        // Checks run in a fixed order: the DL_PID_STR device, then the DFU IDs,
                        // then MB_PID_STR. If more than one is attached, the earlier check wins.
                        if (IsUsbDeviceConnected(RENVABEX_VID_STR, DL_PID_STR))
                        {
                            connectionStatus = ConnectionStatus.DUELinkConnect;
                            comPort = GetConnectionPort("VID_" + RENVABEX_VID_STR, "PID_" + DL_PID_STR);
                        }
                        else if (IsUsbDeviceConnected(STM32_VID_STR, STM32_PID_STR))
                        {
                            connectionStatus = ConnectionStatus.DFUConnect;
                        }else if(IsUsbDeviceConnected(RENVABEX_VID_STR, MB_PID_STR))
                        {
                            comPort = GetConnectionPort("VID_" + RENVABEX_VID_STR, "PID_" + MB_PID_STR);
                            connectionStatus = ConnectionStatus.MicroBlockConnect;
                        }
                        else
                        {
                            connectionStatus = ConnectionStatus.Unknown;
                        }

                        if (conSts != connectionStatus)
                        {
                            conSts = connectionStatus;
                            this.EnableRawResponse = false;
                            if (this.serialPort != null)
                            {
                                try
                                {
                                    // The handler is detached before closing so it does not run
                                    // against a port that is being disposed.
                                    this.serialPort.DataReceived -= new SerialDataReceivedEventHandler(this.SerialPort_DataReceived);
                                    if (this.serialPort.IsOpen == true)
                                    {
                                        this.serialPort.Close();
                                    }
                                    this.serialPort.Dispose();
                                }
                                catch
                                {

                                }
                                finally
                                {
                                    this.serialPort.Dispose();
                                }
                            }
                            if (connectionStatus == ConnectionStatus.DUELinkConnect)
                            {
                                try
                                {
                                    // Opens the port at 115200 baud, 8 data bits, no parity, one
                                    // stop bit. The MicroBlockConnect branch uses the same
                                    // settings.
                                    this.serialPort = new SerialPort(comPort, 115200, Parity.None, 8, StopBits.One);
                                    this.serialPort.Open();
                                    this.serialPort.DataReceived += new SerialDataReceivedEventHandler(this.SerialPort_DataReceived);
                                }
                                catch (Exception)
                                {
                                    MainWindow.MessageBoxShow(Text.Text_HoldPort, Text.Text_Caption_Title, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                    // Reset differs from every detected status, so the next pass opens the port again.
                                    connectionStatus = ConnectionStatus.Reset;
                                    continue;
                                }

                                // Sends the same single 0x1B byte and buffer discard as
                                // SyncDUELink before the first query.
                                this.serialPort.Write(new byte[] { 0x1B }, 0, 1);
                                Thread.Sleep(100);
                                try
                                {
                                    this.serialPort.DiscardInBuffer();
                                    this.serialPort.DiscardOutBuffer();
                                }
                                catch (Exception)
                                {
                                    continue;
                                }

                                // The first info(0) only checks that the device answers. A second
                                // info(0) is parsed as a decimal integer.
                                string respId = this.SendDUELinkCommand("info(0)", 100);
                                if (respId != null && respId != string.Empty && respId.Length > 0)
                                {

                                    try
                                    {
                                        // For example, a reply of "4660" is 0x1234 and becomes
                                        // "0x001234". A non-numeric reply throws and lands in the
                                        // catch below.
                                        int pid = int.Parse(this.SendDUELinkCommand("info(0)", 100));

                                        // Firmware ID hex leading w 0's to be 6 digits
                                        this.DetectedDevicePID = "0x" + pid.ToString("x6").ToUpper();
                                        this.DetectedDeviceFirmware = this.SendDUELinkCommand("info(1)", 100);

                                        //Board get the board name
                                        this.DetectedDeviceName = GetBoardNameFromPID(DetectedDevicePID);
                                    }
                                    catch
                                    {
                                        this.DetectedDevicePID = null;
                                        this.DetectedDeviceFirmware = null;
                                        this.DetectedDeviceName = null;
                                    }
                                }
                                else
                                {
                                    // With no reply, the status stays DUELinkConnect and the port
                                    // stays open, so the loop does not retry until the status
                                    // changes again.
                                    MainWindow.MessageBoxShow(Text.Text_Device_NoReponse, Text.Text_Caption_Title, MessageBoxButton.OK, MessageBoxImage.Error);
                                    try
                                    {
                                        this.serialPort.DiscardInBuffer();
                                        this.serialPort.DiscardOutBuffer();
                                        
                                    }
                                    catch(Exception)
                                    {
                                        
                                    }
                                }
                            }
                            else if (connectionStatus == ConnectionStatus.MicroBlockConnect)
                            {
                                try
                                {
                                    this.serialPort = new SerialPort(comPort, 115200, Parity.None, 8, StopBits.One);
                                    this.serialPort.Open();
                                    this.serialPort.DataReceived += new SerialDataReceivedEventHandler(this.SerialPort_DataReceived);
                                }
                                catch (Exception)
                                {
                                    MainWindow.MessageBoxShow(Text.Text_HoldPort, Text.Text_Caption_Title, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                    // Reset differs from every detected status, so the next pass opens the port again.
                                    connectionStatus = ConnectionStatus.Reset;
                                    continue;
                                }
                                try
                                {
                                    this.serialPort.DiscardInBuffer();
                                    this.serialPort.DiscardOutBuffer();
                                }
                                catch (Exception)
                                {
                                    continue;
                                }

                            }
                            // The new status is reported only after the port work has finished
                            // without taking a `continue` path.
                            this.ConnectionChanged?.Invoke(conSts);
                        }
                    }
                    Thread.Sleep(1000);

                }
            });
        }

        public ConnectionStatus ConnectionSts
        {
            get
            {
                return this.connectionStatus;
            }
        }

        public string COMPort
        {
            get
            {
                return comPort;
            }
            
        }
        /// <summary>
        /// Matches any Win32_PnPEntity whose DeviceID contains "VID_xxxx&amp;PID_yyyy". The first
        /// row returned is enough to report true.
        /// </summary>
        private static bool IsUsbDeviceConnected(string vid, string pid)
        {
            string query = "SELECT * FROM Win32_PnPEntity WHERE DeviceID LIKE '%VID_" + vid.ToUpper() + "&PID_" + pid.ToUpper() + "%'";
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
            {
                foreach (ManagementObject device in searcher.Get())
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Yields subkeys lazily and disposes each one when iteration moves on, so a subkey must
        /// only be used inside the loop body that receives it.
        /// </summary>
        private static IEnumerable<Microsoft.Win32.RegistryKey> GetSubKeys(Microsoft.Win32.RegistryKey key)
        {
            foreach (var name in key.GetSubKeyNames())
                using (var subKey = key.OpenSubKey(name))
                    yield return subKey;
        }
        /// <summary>
        /// Returns an empty string on any platform other than Windows. The first pass collects
        /// PortName values from USB enumeration keys whose path contains both the VID and PID text.
        /// The second pass returns the first port listed under SERIALCOMM that is also in that
        /// collection. A port recorded for a device that is no longer attached is therefore
        /// skipped. Errors in the second pass are swallowed.
        /// </summary>
        private static string GetConnectionPort(string vid, string pid)
        {
            if(RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {

                var list_port = new ArrayList();
                using (Microsoft.Win32.RegistryKey USBSERKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB"))
                    if (USBSERKey != null)
                    {
                        foreach (Microsoft.Win32.RegistryKey childKey in GetSubKeys(USBSERKey))
                        {
                            foreach (Microsoft.Win32.RegistryKey deviceParamsKey in GetSubKeys(childKey))
                            {
                                using (Microsoft.Win32.RegistryKey logConfigKey = deviceParamsKey.OpenSubKey("Device Parameters"))
                                {
                                    string PortName = (string)logConfigKey?.GetValue("PortName");

                                    // vid and pid arrive already prefixed with "VID_" and "PID_",
                                    // so each match is against that text anywhere in the full key
                                    // path, ignoring case.
                                    if (PortName != null && deviceParamsKey.Name.IndexOf(vid, StringComparison.InvariantCultureIgnoreCase) >= 0 && deviceParamsKey.Name.IndexOf(pid, StringComparison.InvariantCultureIgnoreCase) >= 0)
                                    {
                                        list_port.Add(PortName);
                                    }
                                }

                            }
                        }
                    }



                try
                {
                    using (Microsoft.Win32.RegistryKey serialcomm = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM"))
                    {
                        if (serialcomm != null)
                        {
                            var _ports = serialcomm.GetValueNames();
                            foreach (string _port in _ports)
                            {
                                if (_port != null)
                                {
                                    string name = (string)serialcomm.GetValue(_port);
                                    if (name != null && name != string.Empty)
                                    {
                                        foreach (var x in list_port)
                                        {
                                            // CompareTo returning 0 means the SERIALCOMM port name
                                            // is equal to a collected PortName.
                                            if (x.ToString().CompareTo(name) == 0)
                                            {
                                                return name;
                                            }
                                        }
                                    }
                                }
                            }

                        }
                    }


                }
                catch
                {
                }
            }
             
            return string.Empty;
        }

        public class Root
        {
            public List<LibUsbDfu.Device> Element { get; set; }
        }
    }
}
