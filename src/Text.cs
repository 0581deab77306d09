/*
 * Holds the user-facing strings of the programmer as static fields: status captions, progress and
 * success messages, numbered error texts, the operator instructions and a developer-mode warning.
 * The fields are public and not readonly, so any code can replace a text at run time, and the new
 * value is then seen by every later reader.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

namespace RENVABEXElectronics.DUELink.Programmer
{
    static public class Text
    {

        static public String Text_Caption_Title = "DUELink Programmer";
        static public String Text_Check_Internet = "Check Internet connection";
        static public String Text_Connect_Unknown = "No connection";
        static public String Text_Connect_DFU = "DFU mode detected";
        static public String Text_Connect_DUELink = "Firmware detected";

        static public String Text_DFU_Connecting = "Connecting...";
        static public String Text_Downloading = "Downloading...";
        static public String Text_DFU_FwWritting = "Writting firmware...";
        static public String Text_DFU_FwWrite_Success = "Firmware has been successfully programmed";
        static public String Text_DFU_OtpWritting = "Writting otp...";
        static public String Text_DFU_OtpWrite_Success = "OTP has been successfully programmed";
        /// <summary>
        /// Ends with a space so it can be joined to a number or other text without extra spacing;
        /// the erase, failure, device-count and co-processor texts are built the same way.
        /// </summary>
        static public String Text_DFU_TaskCompleted = "task(s) completed ";
        static public String Text_DFU_EraseCompleted = "Erasing completed ";
        static public String Text_DFU_TaskFailed = "Task failed ";
        
        static public String Text_PID_NotFound = "PID not found";

        static public String Text_NA = "N/A";
        static public String Text_PowerCycle = "Power cycle the board to complete process!!!";
        static public String Text_CantShownURL = " ";
        static public String Text_No_BoardSelected = "No board selected";
        static public String Text_No_TaskSelected = "No task selected";

        /// <summary>
        /// These two messages state which device mode each kind of programming needs: scripts only
        /// while firmware is running, firmware and OTP only in DFU mode.
        /// </summary>
        static public String Text_Cant_WriteDUEScript = "DUE script can be programmed only when firmware is running";
        static public String Text_Cant_WriteFirmware = "Firmware and OTP can be programmed in DFU mode only";

        static public String Text_DUE_Erasing = "Erasing script...";
        static public String Text_DUEScript_Writting = "Writing script...";
        static public String Text_CoProc_Writting = "Writing co-processor firmware...";

        

        static public String Text_DFU_WaitPowerCycle = "Waiting for power cyle the board...";
        static public String Text_DFU_WaitDFU = "Waiting for DFU mode...";
        static public String Text_No_JsonFile = "Can't get duelink.json";
        static public String Text_Device_NoReponse = "No reponse from device";
        static public String Text_HoldPort = "Cannot open the port. Access denied.";

        /// <summary>
        /// The error texts are numbered 0 through 10, with an extra 10b wording for the Test()
        /// failure. Text_Error_State_1 and Text_EnterDFUFailed hold identical text, so changing one
        /// of them leaves the other as it was.
        /// </summary>
        static public String Text_Error_State_0 = "Can't connect to device";
        static public String Text_Error_State_1 = "Waiting for DFU mode to timeout. Resetting the board may help..";
        static public String Text_Error_State_2 = "Update firmware error";
        static public String Text_Error_State_3 = "Connect to device timeout";
        static public String Text_Error_State_4 = "Writing co-processor firmware error";
        static public String Text_Error_State_5 = "Writing driver error";
        static public String Text_Error_State_6 = "Writing test error";
        static public String Text_Error_State_7 = "Program ESP error";
        static public String Text_Error_State_8 = "Set led error";
        static public String Text_Error_State_9 = "Downlink error";
        /// <summary>
        /// Two wordings of the same Test() failure; the 10b text also covers the case where Test()
        /// is already running on the device.
        /// </summary>
        static public String Text_Error_State_10 = "Run Test() error. No responsed";
        static public String Text_Error_State_10b = "Error: No response, or Test() is already running.";

        static public String Text_Dev_SelftTest_Log = "Testing... Check Readme box for next step";
        static public String Text_Staring_test = "Starting test...";
        static public String Text_Device_Count= "Device count: ";
        static public String Text_CoprocFw = "Co-processor firmware: ";

        /// <summary>
        /// Ends with a colon and a space, so the link that could not be fetched can be appended
        /// directly after it.
        /// </summary>
        static public String Text_Download_failed = "Can't download file from link: ";
        static public String Text_Convert_hex_failed = "Can't convert file to hex format";

        /// <summary>
        /// Built by concatenating lines that each end in a newline, so the steps display one per
        /// line. The quoted button name and status text use escaped double quotes, and the indented
        /// sub-points rely on leading spaces.
        /// </summary>
        static public String Text_Instruction = "We call the device to be tested is Device Under Test (DUT)\n" +
"1. Connect DUT to the test kit. The wire has knot will go to U (white) socket. If DUT doesn't have U socket, but has USB instead, connect USB cable to USB port directly. The other wire has no knot will go to D (blue) socket.\n" +
"2. Wait 1-2 seconds for the programmer detecting current mode on DUT\n" +
"3. The software will automatically select the correct device if the DUT has a product ID, and update to 'Connected device' box \n" +
"   If no product ID, select the correct device.\n" +
"      + IMPORTANT: Make sure the image shown on 'Selected device' box matched to the DUT exactly\n" +
"4. Click on \"Do it all!\" button\n" +
"5. The progress will take 10~15 seconds\n" +
"6. When done programming, the status will show: \"Testing... Check Readme box for next step\"\n" +
"7. You can now move on to the next device, and go to step #1. The software will automatically know what to do!\n";



        static public String Text_AdvConnect_MB = "Detect Microblock firmware";
        static public String Text_MB_LoadSuccess = "Custom file loaded successfully!";
        static public String Text_EnterDFUFailed = "Waiting for DFU mode to timeout. Resetting the board may help..";
        /// <summary>
        /// Phrased as a yes-or-no question, so its wording fits a confirmation prompt rather than a
        /// plain notice.
        /// </summary>
        static public String Text_EnableDev_Question = "This feature is intended for developer mode only. Enabling the wrong option may cause unexpected behavior on the device. Are you sure you want to continue?";
    }

}
