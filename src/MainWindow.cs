/*
 * Runs a WPF window that lists boards from a BoardManager, shows the connected device, and runs
 * programming jobs on background tasks. BoardManager raises connection, test-response and progress
 * events, and their handlers store the status in connectionSts and update controls through
 * Dispatcher.Invoke. ProgramAll walks a numbered state machine: erase to reach DFU, wait for DFU,
 * write firmware and OTP through LibUsbDfu, wait for the device to return, then the coprocessor,
 * recorded text, ESP32 flash, LED and test steps. Its wait loops poll connectionSts, dfuWritting
 * and IsClosing, which other threads change while they run. AdvProgram is a shorter run that
 * writes a locally chosen HEX file.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RENVABEXElectronics.DUELink.Programmer
{
	public partial class MainWindow : Window
	{
		/// <summary>
		/// The log colour comes from the Run foreground.
		/// </summary>
		private static Brush responsedColor = Brushes.Blue;

		/// <summary>
		/// Colour for the progress label and log lines on the failure paths of ProgramAll and
		/// AdvProgram.
		/// </summary>
		private static Brush failedColor = Brushes.Red;

		/// <summary>
		/// Colour for normal status text and ordinary log lines.
		/// </summary>
		private static Brush defaultColor = Brushes.Black;

		private string port;

		/// <summary>
		/// Last status from BoardManager_ConnectionChanged, or Unknown after ReloadBoardList.
		/// Background wait loops read it while the event handler writes it, so a run sees status
		/// changes as they arrive.
		/// </summary>
		private ConnectionStatus connectionSts = ConnectionStatus.Unknown;

		/// <summary>
		/// Mirrors boardsListView.SelectedIndex, with -1 for no selection. DfuDownload,
		/// DfuAdvDownload, EspProgramAsync and the DFU erase index the board list with it, so the
		/// click handlers check it is not negative before starting.
		/// </summary>
		private int device_selected_index = -1;

		private BoardManager boardManager;

		/// <summary>
		/// Label text for the DFU write in progress; it is set before each DownloadFirmware call so
		/// Device_DownloadProgressChanged shows the matching text beside the percentage.
		/// </summary>
		private string progressbarSts;

		/// <summary>
		/// Number of manufacture runs started; the log header shows it plus one before the run, so
		/// the first board is numbered 1.
		/// </summary>
		private int device_count;

		/// <summary>
		/// These five images are loaded once in the constructor and then swapped into the
		/// connection and board image boxes by status.
		/// </summary>
		private BitmapImage nodev_Image;

		private BitmapImage dfu_Image;

		private BitmapImage nopid_Image;

		private BitmapImage nosel_Image;

		private BitmapImage mb_Image;

		/// <summary>
		/// Turned on by AdvanceButtonClick after the user confirms; it gates the program, erase and
		/// force-test buttons and the task checkboxes.
		/// </summary>
		private bool enableAdvance = false;

		/// <summary>
		/// Set at the end of the constructor. MessageBoxShow does nothing while it is null, and the
		/// state machines pass it as the sender when they call EraseButton_Click.
		/// </summary>
		private static MainWindow mainwindow;

		/// <summary>
		/// Set by both Closing and Closed; every background wait loop in this class checks it so
		/// runs stop when the window goes away.
		/// </summary>
		public static bool IsClosing = false;

		/// <summary>
		/// Set to 1 synchronously before the download task is started, so the waiting state sees 1
		/// at once and cannot leave early on a stale 0.
		/// </summary>
		private int dfuWritting = 0;

		/// <summary>
		/// True while a run is active; UpdateListview reads it so an Unknown status during a run
		/// does not re-enable the board list.
		/// </summary>
		private bool isPrograming = false;

		/// <summary>
		/// Chooses the board list source passed to DoConnection and adds the " (Dev)" title suffix.
		/// </summary>
		private bool isUseDev = false;

		/// <summary>
		/// Collects characters in Print until a line break, then is flushed into the log as one
		/// Run.
		/// </summary>
		private string logTextBuf = string.Empty;

		public MainWindow()
		{
			InitializeComponent();
			// If the BoardManager cannot be built, the error is shown with the internet-check hint
			// and the window closes; the early return skips every subscription and control setup
			// below.
			try
			{
				boardManager = new BoardManager();
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message + "\n" + Text.Text_Check_Internet, Text.Text_Caption_Title, MessageBoxButton.OK, MessageBoxImage.Hand);
				Close();
				return;
			}
			// These events may be raised off the UI thread, which is why each handler reaches the
			// controls through Dispatcher.Invoke.
			boardManager.ConnectionChanged += BoardManager_ConnectionChanged;
			boardManager.TestResponseReceived += BoardManager_TestResponseReceived;
			boardManager.DUELinkProgramProgressChanged += BoardManager_DUELinkProgramProgressChanged;
			deviceNameValue.IsEnabled = false;
			devicePidValue.IsEnabled = false;
			deviceFirmwareVersionValue.IsEnabled = false;
			useDevmenu.IsEnabled = false;
			base.Closing += MainWindow_Closing;
			base.Closed += MainWindow_Closed;
			// OnLoad makes each image read its whole file when EndInit runs, so later assignments
			// to image boxes need no further file access.
			nodev_Image = new BitmapImage();
			nodev_Image.BeginInit();
			nodev_Image.UriSource = new Uri("nodev.jpg", UriKind.Relative);
			nodev_Image.CacheOption = BitmapCacheOption.OnLoad;
			nodev_Image.EndInit();
			dfu_Image = new BitmapImage();
			dfu_Image.BeginInit();
			dfu_Image.UriSource = new Uri("dfu.jpg", UriKind.Relative);
			dfu_Image.CacheOption = BitmapCacheOption.OnLoad;
			dfu_Image.EndInit();
			nopid_Image = new BitmapImage();
			nopid_Image.BeginInit();
			nopid_Image.UriSource = new Uri("nopid.jpg", UriKind.Relative);
			nopid_Image.CacheOption = BitmapCacheOption.OnLoad;
			nopid_Image.EndInit();
			nosel_Image = new BitmapImage();
			nosel_Image.BeginInit();
			nosel_Image.UriSource = new Uri("nosel.jpg", UriKind.Relative);
			nosel_Image.CacheOption = BitmapCacheOption.OnLoad;
			nosel_Image.EndInit();
			mb_Image = new BitmapImage();
			mb_Image.BeginInit();
			mb_Image.UriSource = new Uri("microblock.jpg", UriKind.Relative);
			mb_Image.CacheOption = BitmapCacheOption.OnLoad;
			mb_Image.EndInit();
			rtmVersion.IsEnabled = false;
			// Fills the board list, starts the connection with the dev flag, resets the status to
			// Unknown and clears the selection.
			ReloadBoardList(isUseDev);
			// All action buttons and checkboxes start disabled; UpdateButtons, EnableButton and
			// EnableCheckBox turn them on later from the selection, status and advanced mode.
			programButton.IsEnabled = false;
			eraseButton.IsEnabled = false;
			forceTestButton.IsEnabled = false;
			manufactureButtonProgram.IsEnabled = false;
			manufactureButtonTest.IsEnabled = false;
			checkboxDriver.IsEnabled = false;
			checkboxFirmware.IsEnabled = false;
			checkboxOtp.IsEnabled = false;
			checkboxTest.IsEnabled = false;
			advancedFileLoad.IsEnabled = false;
			mainwindow = this;
			// Switching tabs re-runs the button rules through UpdateButtons.
			tabControl.SelectionChanged += TabControl_SelectionChanged;
		}

		private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			UpdateButtons();
		}
	
		/// <summary>
		/// Device test output goes to the log in the response colour; Print splits it into lines.
		/// </summary>
		private void BoardManager_TestResponseReceived(string response)
		{
			Print(response, MainWindow.responsedColor);
		}

		/// <summary>
		/// A negative index clears the board detail panes to the cannot-show text and the
		/// no-selection image; any other index must be a valid position in the board list.
		/// </summary>
		private void SetBoardImageBox(int idx)
		{
			base.Dispatcher.Invoke(delegate
			{
				if (idx < 0)
				{
					this.lableNotes.Text = Text.Text_CantShownURL;
					this.driverTextBox.Text = Text.Text_CantShownURL;
					this.readmeTextBox.Text = Text.Text_CantShownURL;
					this.testTextBox.Text = Text.Text_CantShownURL;
					this.boardImageBox.Source = this.nosel_Image;
					return;
				}
				// Build is called before the image and text fields are read, on every call.
				Board board = this.boardManager.GetBoardList()[idx];
				board.Build();
				this.boardImageBox.Source = board.BitmapImgData;
				this.lableNotes.Text = board.MfgNotes;
				this.driverTextBox.Text = board.CodeDriver;
				this.readmeTextBox.Text = board.CodeReadme;
				this.testTextBox.Text = board.CodeTest;
			});
		}

		/// <summary>
		/// Maps a connection status to the image shown for the attached device; it reads
		/// deviceNameValue, so the labels must already be set for the new status.
		/// </summary>
		private void SetConnectionImageBox(ConnectionStatus con)
		{
			base.Dispatcher.Invoke(delegate
			{
				switch (con)
				{
				case ConnectionStatus.Unknown:
					this.connectionImageBox.Source = this.nodev_Image;
					break;
				case ConnectionStatus.DFUConnect:
					this.connectionImageBox.Source = this.dfu_Image;
					break;
				case ConnectionStatus.DUELinkConnect:
					// For DUELinkConnect, the no-PID image is used when the name label holds the
					// PID-not-found text or no device name was detected; otherwise the detected
					// name selects the board whose image is shown.
					if (this.deviceNameValue.Text.Contains(Text.Text_PID_NotFound) || this.boardManager.DetectedDeviceName == null)
					{
						this.connectionImageBox.Source = this.nopid_Image;
					}
					else
					{
						int listIndexFromBoardName = this.boardManager.GetListIndexFromBoardName(this.boardManager.DetectedDeviceName);
						Board board = this.boardManager.GetBoardList()[listIndexFromBoardName];
						board.Build();
						this.connectionImageBox.Source = board.BitmapImgData;
					}
					break;
				case ConnectionStatus.MicroBlockConnect:
					this.connectionImageBox.Source = this.mb_Image;
					break;
				// PreMicroBlockConnect and any other status leave the current image in place.
				case ConnectionStatus.PreMicroBlockConnect:
					break;
				default:
					break;
				}
			});
		}

		/// <summary>
		/// Closed repeats the flag set by Closing.
		/// </summary>
		private void MainWindow_Closed(object sender, EventArgs e)
		{
			MainWindow.IsClosing = true;
		}

		/// <summary>
		/// Closing comes before Closed, so background loops begin to stop while the window still
		/// exists.
		/// </summary>
		private void MainWindow_Closing(object sender, CancelEventArgs e)
		{
			MainWindow.IsClosing = true;
		}

		/// <summary>
		/// Progress from BoardManager arrives as a 0 to 100 value with a note and is shown with a
		/// percentage.
		/// </summary>
		private void BoardManager_DUELinkProgramProgressChanged(int progress, string note)
		{
			base.Dispatcher.Invoke(delegate
			{
				this.ProgressBarUpdate(progress, 100L, note, true, MainWindow.defaultColor);
			});
		}

		/// <summary>
		/// Handles a status change: stores it, resets the progress bar and device labels for that
		/// status, then refreshes the connection image, the buttons and the board list.
		/// </summary>
		private void BoardManager_ConnectionChanged(ConnectionStatus newStatus)
		{
			// Stored before any UI work so polling loops in a running job see the new status as
			// early as possible.
			this.connectionSts = newStatus;
			switch (this.connectionSts)
			{
			case ConnectionStatus.Unknown:
				base.Dispatcher.Invoke(delegate
				{
					this.statusProgressBar.Value = 0.0;
					this.statusProgressBarLabel.Content = Text.Text_Connect_Unknown;
					this.statusProgressBarLabel.Foreground = MainWindow.defaultColor;
					this.devicePidValue.Text = Text.Text_NA;
					this.deviceFirmwareVersionValue.Text = Text.Text_NA;
					this.deviceNameValue.Text = Text.Text_NA;
				});
				break;
			case ConnectionStatus.DFUConnect:
				base.Dispatcher.Invoke(delegate
				{
					this.statusProgressBar.Value = 0.0;
					this.statusProgressBarLabel.Content = Text.Text_Connect_DFU;
					this.statusProgressBarLabel.Foreground = MainWindow.defaultColor;
					this.devicePidValue.Text = Text.Text_NA;
					this.deviceFirmwareVersionValue.Text = Text.Text_NA;
					this.deviceNameValue.Text = Text.Text_NA;
				});
				break;
			case ConnectionStatus.DUELinkConnect:
				base.Dispatcher.Invoke(delegate
				{
					this.statusProgressBar.Value = 0.0;
					this.statusProgressBarLabel.Content = Text.Text_Connect_DUELink;
					this.statusProgressBarLabel.Foreground = MainWindow.defaultColor;
					// Only DUELinkConnect shows the detected PID, firmware and name; the other
					// listed statuses show the not-available text.
					this.devicePidValue.Text = this.boardManager.DetectedDevicePID;
					this.deviceFirmwareVersionValue.Text = this.boardManager.DetectedDeviceFirmware;
					this.deviceNameValue.Text = this.boardManager.DetectedDeviceName;
				});
				break;
			case ConnectionStatus.MicroBlockConnect:
				base.Dispatcher.Invoke(delegate
				{
					this.statusProgressBar.Value = 0.0;
					this.statusProgressBarLabel.Content = Text.Text_AdvConnect_MB;
					this.statusProgressBarLabel.Foreground = MainWindow.defaultColor;
					this.devicePidValue.Text = Text.Text_NA;
					this.deviceFirmwareVersionValue.Text = Text.Text_NA;
					this.deviceNameValue.Text = Text.Text_NA;
				});
				break;
			// Other statuses leave the labels untouched, but the image, buttons and list below are
			// still refreshed.
			default:
				break;
			}
			Thread.Sleep(10);
			// Runs after the label update because SetConnectionImageBox checks
			// deviceNameValue.Text.
			this.SetConnectionImageBox(this.connectionSts);
			this.UpdateButtons();
			this.UpdateListview();
		}

		/// <summary>
		/// Appends text to the log in the given colour, one Run per line. Characters gather in
		/// logTextBuf; each '\n' or '\r' adds "\n" and flushes the buffer to the last paragraph.
		/// For example "OK\r\n" writes a Run "OK\n" and then a Run "\n", and text with no trailing
		/// line break waits in the buffer for a later call.
		/// </summary>
		private void Print(string str, Brush color)
		{
			for (int i = 0; i < str.Length; i++)
			{
				char c = str[i];
				if (c != '\n' && c != '\r')
				{
					this.logTextBuf += str[i].ToString();
				}
				else
				{
					this.logTextBuf += "\n";
					base.Dispatcher.Invoke(delegate
					{
						// Once the document holds more than 9999 blocks, it is cleared before the
						// new text is added.
						if (this.logTextBox.Document.Blocks.Count > 9999)
						{
							this.logTextBox.Document.Blocks.Clear();
						}
						// Text goes into the last paragraph; a new one is made when the document
						// is empty or ends in another kind of block.
						Paragraph paragraph = this.logTextBox.Document.Blocks.LastBlock as Paragraph;
						if (paragraph == null)
						{
							paragraph = new Paragraph();
							this.logTextBox.Document.Blocks.Add(paragraph);
						}
						System.Windows.Documents.Run run = new System.Windows.Documents.Run(this.logTextBuf);
						run.Foreground = color;
						paragraph.Inlines.Add(run);
						this.logTextBox.ScrollToEnd();
						// The buffer is emptied inside the dispatched delegate, after its content
						// has been copied into the Run.
						this.logTextBuf = string.Empty;
					});
				}
			}
		}

		private void ClearDebugTextButton_Click(object sender, RoutedEventArgs e)
		{
		}

		/// <summary>
		/// Shows the selected board's details and recomputes which buttons are enabled.
		/// </summary>
		private void BoardsListView_DoClickUpdate(int selectIdx)
		{
			this.SetBoardImageBox(selectIdx);
			this.UpdateButtons();
		}

		/// <summary>
		/// The index is stored even when it is -1, so clearing the selection also clears
		/// device_selected_index; details and buttons are only refreshed for a real selection.
		/// </summary>
		private void BoardsListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			this.device_selected_index = boardsListView.SelectedIndex;
			if (boardsListView.SelectedIndex < 0)
			{
				return;
			}
			this.BoardsListView_DoClickUpdate(device_selected_index);
			
		}

		/// <summary>
		/// Runs a programming job as a state machine on a pool thread, one state per loop pass,
		/// from the given start state up to 13. States: 0 erase to enter DFU, 1 wait for DFU, 2 DFU
		/// write, 3 wait for the device to return, 4 coprocessor, 5 and 6 recorded text, 7 ESP32, 8
		/// and 9 LED checks, 10 test, 12 final message. It must be called on the UI thread because
		/// it reads the checkboxes and text boxes before starting the task.
		/// </summary>
		private void ProgramAll(int state, bool modeManufacture, bool calledFromBtnTest)
		{
			// The checkbox states and text are copied here, so changes made in the UI during the
			// run do not affect it.
			bool? firmwareChecked = checkboxFirmware.IsChecked;
			bool? otpChecked = checkboxOtp.IsChecked;
			bool? driverChecked = checkboxDriver.IsChecked;
			bool? testChecked = checkboxTest.IsChecked;
			string driverText = driverTextBox.Text;
			string testText = testTextBox.Text;
			// Shared by the wait states as a rough progress value; it counts up once per second
			// and wraps to 0 at 99.
			int count = 0;
			int programStateCounter = state;
			int selectedTaskCount = 0;
			if (firmwareChecked.GetValueOrDefault())
			{
				selectedTaskCount++;
			}
			if (otpChecked.GetValueOrDefault())
			{
				selectedTaskCount++;
			}
			if (driverChecked.GetValueOrDefault())
			{
				selectedTaskCount++;
			}
			if (testChecked.GetValueOrDefault())
			{
				selectedTaskCount++;
			}
			// Set before the task starts so a status change arriving early already sees a running
			// job.
			isPrograming = true;
			Task.Run(delegate
			{
				// The loop ends when a state sets 13, either by success in state 12 or by the
				// catch block, or when the window is closing.
				while (programStateCounter < 13 && !IsClosing)
				{
					// A fresh 5000 ms deadline is computed on every pass, so each wait state has
					// about five seconds. With one-second polls that is about five updates,
					// showing 0% to 4%.
					DateTime now = DateTime.UtcNow;
					DateTime deadline = now.Add(new TimeSpan(0, 0, 0, 0, 5000));
					long end = deadline.Ticks;
					// Controls are disabled again at the start of every pass, since status events
					// may have re-enabled them in between.
					base.Dispatcher.Invoke(delegate
					{
						EnableButton(false);
						EnableButtonAdv(false);
						EnableListview(false);
						EnableCheckBox(false);
					});
					try
					{
						switch (programStateCounter)
						{
						// An existing DFU connection skips the erase. DUELinkConnect and
						// MicroBlockConnect start an erase, which runs on its own task and returns
						// at once; any other status fails with the state 0 error.
						case 0:
							if (connectionSts == ConnectionStatus.DFUConnect)
							{
								programStateCounter++;
							}
							else if (connectionSts == ConnectionStatus.DUELinkConnect)
							{
								EraseButton_Click(MainWindow.mainwindow, null);
								programStateCounter++;
							}
							else
							{
								if (connectionSts != ConnectionStatus.MicroBlockConnect)
								{
									throw new Exception("");
								}

								EraseButton_Click(MainWindow.mainwindow, null);
								programStateCounter++;
							}
							break;
						// Polls once a second for DFUConnect until the five-second deadline;
						// passing the deadline fails with the state 1 error.
						case 1:
							count = 0;
							while (connectionSts != ConnectionStatus.DFUConnect && !IsClosing && DateTime.UtcNow.Ticks < end)
							{
								base.Dispatcher.Invoke(delegate
								{
									ProgressBarUpdate(count, 100L, Text.Text_DFU_WaitDFU, showPercent: true, defaultColor);
								});
								Thread.Sleep(1000);
								count++;
								if (count == 99)
								{
									count = 0;
								}
							}
							if (DateTime.UtcNow.Ticks > end)
							{
								throw new Exception("");
							}
							programStateCounter++;
							base.Dispatcher.Invoke(delegate
							{
								ProgressBarUpdate(0L, 100L, Text.Text_DFU_FwWritting, showPercent: false, defaultColor);
							});
							break;
						case 2:
							// DfuDownload signals through dfuWritting: 1 while writing, 2 when no
							// DFU device could be opened or a write failed, and 0 when finished.
							// The loop below spins on that flag with no sleep.
							_ = DfuDownload(firmwareChecked, otpChecked);
							// If the connection status leaves DFUConnect while the write is still
							// marked as running, the state fails with the state 2 error.
							while (dfuWritting == 1 && !IsClosing)
							{
								if (connectionSts != ConnectionStatus.DFUConnect)
								{
								dfuWritting = 0;
								throw new Exception("");
								}
							}
							if (dfuWritting == 2)
							{
								dfuWritting = 0;
							throw new Exception("");
							}
							// After the DFU write, the job goes on to state 3 only when driver or
							// test text is to be recorded; otherwise it jumps to state 12,
							// skipping the coprocessor, ESP32, LED and test states.
							if (driverChecked.GetValueOrDefault() || testChecked.GetValueOrDefault())
							{
								programStateCounter++;
							}
							else
							{
							programStateCounter = 12;
							}
							break;
						// Waits for the device to come back as DUELinkConnect and then syncs with
						// it. ProgramButton_Click starts here when only driver or test text is
						// selected, and the wait ends at once if the device is already connected.
						case 3:
							count = 0;
							while (connectionSts != ConnectionStatus.DUELinkConnect && !IsClosing && DateTime.UtcNow.Ticks < end)
							{
								base.Dispatcher.Invoke(delegate
								{
									ProgressBarUpdate(count, 100L, Text.Text_DFU_WaitPowerCycle, showPercent: true, defaultColor);
								});
								Thread.Sleep(1000);
								count++;
								if (count == 99)
								{
									count = 0;
								}
							}
							if (DateTime.UtcNow.Ticks > end)
							{
								throw new Exception("");
							}
							boardManager.SyncDUELink();
							programStateCounter++;
							base.Dispatcher.Invoke(delegate
							{
								ProgressBarUpdate(0L, 100L, "", showPercent: false, defaultColor);
							});
							break;
						case 4:
						{
							// The board comes from the detected PID rather than the list
							// selection. A board with a non-empty CoProcLink is given to
							// ProgramCoproc with 3000, and an empty version string from it fails
							// the state.
							Board boardFromPID = boardManager.GetBoardFromPID(boardManager.DetectedDevicePID);
							if (boardFromPID.CoProcLink != string.Empty)
							{
								base.Dispatcher.Invoke(delegate
								{
									ProgressBarUpdate(0L, 100L, Text.Text_CoProc_Writting, showPercent: false, defaultColor);
								});
								string coprocVersion = boardManager.ProgramCoproc(boardFromPID, 3000);
								if (coprocVersion != string.Empty)
								{
									Print(Text.Text_CoprocFw + coprocVersion + "\n", MainWindow.responsedColor);
									programStateCounter++;
									break;
								}
								throw new Exception("");
							}
							else
							{
							programStateCounter++;
							}
							break;
						}
						case 5:
							// Driver text is recorded with transceiver true, and state 6 records
							// test text with transceiver false; each happens only when its
							// checkbox was ticked at the start.
							if (driverChecked.GetValueOrDefault())
							{
								boardManager.DUELinkRecord(transceiver: true, driverText);
							}
							programStateCounter++;
							break;
						case 6:
							if (testChecked.GetValueOrDefault())
							{
								boardManager.DUELinkRecord(transceiver: false, testText);
							}
							// Both modes go on to the ESP32 step 7. Developer mode (modeManufacture
							// false) then skips the LED and test steps through step 7's own branch.
							programStateCounter++;
							break;
							case 7:
							// The board is looked up by the detected PID, not by the list
							// selection. EspProgramAsync, however, reads its firmware link from the
							// selected list entry.
							Board espBoard = boardManager.GetBoardFromPID(boardManager.DetectedDevicePID);
							// Boards with an ESP32 firmware link are flashed, blocking this
							// thread; a failure from EspProgram fails the state with the state 7
							// error.
							if (espBoard.Esp32fwLink != string.Empty)
							{
								EspProgram();
								// Waits up to 10 x 1000 ms for the serial port to close, pauses 2
								// s, marks the connection Reset unless it is Undefine or Unknown,
								// then waits up to another 10 s for the port to reopen; neither
								// wait fails the state when it runs out.
								int retries = 10;
								while (boardManager.GetSerialPort().IsOpen && retries > 0)
								{
									Thread.Sleep(1000);
									retries--;
								}
								Thread.Sleep(2000);
								if (connectionSts != ConnectionStatus.Undefine && connectionSts != ConnectionStatus.Unknown)
								{
									boardManager.SetConnectionStatus(ConnectionStatus.Reset);
								}
								retries = 10;
								while (!boardManager.GetSerialPort().IsOpen && retries > 0)
								{
									Thread.Sleep(1000);
									retries--;
								}
							}
							// Manufacture runs go on to the LED and test states; developer runs
							// finish at state 12.
							if (modeManufacture)
							{
								programStateCounter++;
							}
							else
							{
								programStateCounter = 12;
							}
							break;

						// Waits for DUELinkConnect. Runs started from a test button then reset the
						// board, ignoring its errors, and wait for it to reconnect.
						case 8:
						{
							while (connectionSts != ConnectionStatus.DUELinkConnect && !IsClosing && DateTime.UtcNow.Ticks < end)
							{
								base.Dispatcher.Invoke(delegate
								{
									ProgressBarUpdate(count, 100L, Text.Text_DFU_WaitPowerCycle, showPercent: true, defaultColor);
								});
								Thread.Sleep(1000);
								count++;
								if (count == 99)
								{
									count = 0;
								}
							}
							if (DateTime.UtcNow.Ticks > end)
							{
								throw new Exception("");
							}
							if (calledFromBtnTest)
							{
								try
								{
									boardManager.ResetAll();
								}
								catch
								{
								}
								// The new 5000 ms deadline is set before the 2000 ms sleep, so
								// only about 3 s remain for the reconnect polls.
								now = DateTime.UtcNow;
								deadline = now.Add(new TimeSpan(0, 0, 0, 0, 5000));
								end = deadline.Ticks;
								boardManager.SetConnectionStatus(ConnectionStatus.Reset);
								Thread.Sleep(2000);
								while (connectionSts != ConnectionStatus.DUELinkConnect && !IsClosing && DateTime.UtcNow.Ticks < end)
								{
									base.Dispatcher.Invoke(delegate
									{
										ProgressBarUpdate(count, 100L, Text.Text_DFU_WaitPowerCycle, showPercent: true, defaultColor);
									});
									Thread.Sleep(1000);
									count++;
									if (count == 99)
									{
										count = 0;
									}
								}
								if (DateTime.UtcNow.Ticks > end)
								{
									throw new Exception("");
								}
							}
							// A TurnLed(1) failure fails the state.
							if (boardManager.TurnLed(1))
							{
								programStateCounter++;
								// When the test-button flag is set in developer mode, state 9 is
								// skipped and the job goes straight to the test in state 10.
								if (calledFromBtnTest && !modeManufacture)
								{
									programStateCounter++;
								}
							}
							else
							{
								throw new Exception("");
							}
							break;
						}
						// The second LED step; a TurnLed(2) failure fails the state with the state
						// 9 error.
						case 9:
							if (boardManager.TurnLed(2))
							{
								programStateCounter++;
							}
							else
							{
							throw new Exception("");
							}
							break;
						// For test-button runs in developer mode, the board is reset and
						// reconnected first, as in state 8; in this wait the deadline check is
						// inside the loop.
						case 10:
							if (calledFromBtnTest && !modeManufacture)
							{
								try
								{
									boardManager.ResetAll();
								}
								catch
								{
								}
								now = DateTime.UtcNow;
								deadline = now.Add(new TimeSpan(0, 0, 0, 0, 5000));
								end = deadline.Ticks;
								boardManager.SetConnectionStatus(ConnectionStatus.Reset);
								Thread.Sleep(2000);
								while (connectionSts != ConnectionStatus.DUELinkConnect && !IsClosing)
								{
									if (DateTime.UtcNow.Ticks > end)
									{
										break;
									}
									base.Dispatcher.Invoke(delegate
									{
										ProgressBarUpdate(count, 100L, Text.Text_DFU_WaitPowerCycle, showPercent: true, defaultColor);
									});
									Thread.Sleep(1000);
									count++;
									if (count == 99)
									{
										count = 0;
									}
								}
								if (DateTime.UtcNow.Ticks > end)
								{
									throw new Exception("");
								}
							}
							// A passing RunTest moves on and sets EnableRawResponse; the catch
							// block below sets it back to false on any failure.
							if (boardManager.RunTest())
							{
								programStateCounter++;
								boardManager.EnableRawResponse = true;
							}
							else
							{
							throw new Exception("");
							}
							break;
						// State 11 does no work and moves straight to 12.
						case 11:
							programStateCounter++;
							break;
						// Final message, chosen by mode; setting 13 afterwards ends the loop.
						case 12:
							base.Dispatcher.Invoke(delegate
							{
								if (!modeManufacture)
								{
									ProgressBarUpdate(100L, 100L, "Developer mode: " + Text.Text_DFU_TaskCompleted, showPercent: true, defaultColor);
									Print("Developer mode: " + Text.Text_DFU_TaskCompleted + "\n", defaultColor);
								}
								else
								{
									ProgressBarUpdate(100L, 100L, Text.Text_Dev_SelftTest_Log, showPercent: false, defaultColor);
									Print(Text.Text_Dev_SelftTest_Log + "\n", defaultColor);
								}
							});
							programStateCounter++;
							break;
						}
					}
					catch (Exception)
					{
						// Every failure, whether an empty Exception thrown as a signal or an error
						// from BoardManager, is reported with the text for the state that was
						// running. States 11 and 12 have no entry, so their failures show an empty
						// text.
						Dispatcher.Invoke(delegate
						{
							boardManager.EnableRawResponse = false;
							string errorText = string.Empty;
							switch (programStateCounter)
							{
							case 0:
								errorText = Text.Text_Error_State_0;
								break;
							case 1:
								errorText = Text.Text_Error_State_1;
								break;
							case 2:
								errorText = Text.Text_Error_State_2;
								break;
							case 3:
								errorText = Text.Text_Error_State_3;
								break;
							case 4:
								errorText = Text.Text_Error_State_4;
								break;
							case 5:
								errorText = Text.Text_Error_State_5;
								break;
							case 6:
								errorText = Text.Text_Error_State_6;
								break;
							case 7:
								errorText = Text.Text_Error_State_7;
								break;
							case 8:
								errorText = Text.Text_Error_State_8;
								break;
							case 9:
								errorText = Text.Text_Error_State_9;
								break;
							// State 10 has a separate message for test-button runs in developer
							// mode.
							case 10:
								if (calledFromBtnTest && !modeManufacture)
								{
									errorText = Text.Text_Error_State_10b;
								}
								else
								{
									errorText = Text.Text_Error_State_10;
								}
								break;
							}
							ProgressBarUpdate(0L, 100L, errorText, showPercent: false, failedColor);
							Print(Text.Text_DFU_TaskFailed + ": " + errorText + "\n", failedColor);
							isPrograming = false;
						});
						// Dispatcher.Invoke has already returned, so the error is shown before the
						// loop sees 13 and exits.
						programStateCounter = 13;
					}
				}
				// Runs after success, failure or closing. EnableButton still applies its own
				// status and advanced-mode rules, so not every button comes back on.
				base.Dispatcher.Invoke(delegate
				{
					EnableButton(enable: true);
					EnableButtonAdv(enable: true);
					EnableListview(enable: true);
					EnableCheckBox(enable: true);
					isPrograming = false;
				});
			});
		}


		/// <summary>
		/// Checks that a task is chosen, a DFU or DUELink device is attached and a board is
		/// selected, each with its own message box, before starting a developer-mode run.
		/// </summary>
		private void ProgramButton_Click(object sender, RoutedEventArgs e)
		{
			if (checkboxDriver.IsChecked == false && checkboxTest.IsChecked == false && checkboxFirmware.IsChecked == false && checkboxOtp.IsChecked == false)
			{
				MessageBoxShow(Text.Text_No_TaskSelected, Text.Text_Caption_Title, MessageBoxButton.OK, MessageBoxImage.Hand);
				return;
			}
			if (connectionSts != ConnectionStatus.DFUConnect && connectionSts != ConnectionStatus.DUELinkConnect)
			{
				MessageBoxShow(Text.Text_Connect_Unknown, Text.Text_Caption_Title, MessageBoxButton.OK, MessageBoxImage.Hand);
				return;
			}
			if (device_selected_index < 0)
			{
				MessageBoxShow(Text.Text_No_BoardSelected, Text.Text_Caption_Title, MessageBoxButton.OK, MessageBoxImage.Hand);
				return;
			}
			// Firmware or OTP needs the full path from state 0 with erase and DFU; driver or test
			// text alone starts at state 3 and skips both.
			if (checkboxFirmware.IsChecked == true || checkboxOtp.IsChecked == true)
			{
				ProgramAll(0, modeManufacture: false, calledFromBtnTest: false);
				return;
			}
			if (checkboxDriver.IsChecked == true || checkboxTest.IsChecked == true)
			{
				ProgramAll(3, modeManufacture: false, calledFromBtnTest: false);
			}
		}

		/// <summary>
		/// Shows a value against a total on the progress bar and label; it touches controls, so
		/// callers run it on the UI thread. Every call in this class passes total 100.
		/// </summary>
		private void ProgressBarUpdate(long value, long total, string text, bool showPercent, Brush color)
		{
			// Integer percentage, with 99 and above shown as 100. For example, 45 of 100 shows
			// "45%", and 99 of 100 shows "100%".
			long num = value * 100 / total;
			if (num >= 99)
			{
				num = 100L;
			}
			statusProgressBarLabel.Foreground = color;
			statusProgressBarLabel.Content = text + (showPercent ? (num.ToString() + "%") : "");
			// The bar holds the raw value and total, not the percentage shown in the label.
			statusProgressBar.Value = (int)value;
			statusProgressBar.Maximum = (int)total;
		}

		private void ResetStatusProgressBar()
		{
			base.Dispatcher.Invoke(delegate
			{
			});
		}

		/// <summary>
		/// Writes the selected board's firmware and OTP images over DFU on a pool thread and
		/// reports the outcome through dfuWritting for state 2 of ProgramAll.
		/// </summary>
		private Task DfuDownload(bool? firmware, bool? otp)
		{
			dfuWritting = 1;
			return Task.Run(delegate
			{
				// The board is read by the selection at the moment the task runs.
				Board board = boardManager.GetBoardList()[device_selected_index];
				LibUsbDfu.Device device = board.DfuConnect();
				int writeResult = 0;
				if (device != null)
				{
					device.DownloadProgressChanged += new EventHandler<ProgressChangedEventArgs>(Device_DownloadProgressChanged);
					try
					{
						if (firmware == true)
						{
							progressbarSts = Text.Text_DFU_FwWritting;
							base.Dispatcher.Invoke(delegate
							{
								ProgressBarUpdate(0L, 100L, progressbarSts, showPercent: true, defaultColor);
							});
							device.DownloadFirmware(board.FirmwareRawMemory);
						}
						if (otp == true)
						{
							progressbarSts = Text.Text_DFU_OtpWritting;
							base.Dispatcher.Invoke(delegate
							{
								ProgressBarUpdate(0L, 100L, progressbarSts, showPercent: true, defaultColor);
							});
							Thread.Sleep(1000);
							device.DownloadFirmware(board.OtpRawMemory);
							Thread.Sleep(1000);
						}
						// An exception from Go is swallowed and does not mark the write as failed.
						try
						{
							device.Go();
						}
						catch (Exception)
						{
						}
					}
					catch (Exception)
					{
						// A failed write is reported as 2, as a missing device is, once the
						// device below is closed and disposed.
						writeResult = 2;
					}
					// The progress handler is detached before the device is closed, so later
					// progress events from this device reach nothing.
					device.DownloadProgressChanged -= new EventHandler<ProgressChangedEventArgs>(Device_DownloadProgressChanged);
					device.Close();
					device.Dispose();
				}
				else
				{
					dfuWritting = 2;
					return;
				}
				// 0 or 2 is written only after the device is closed and disposed, so the waiting
				// step never goes on while the USB handle is still held.
				dfuWritting = writeResult;
			});
		}

		/// <summary>
		/// Progress events from the DFU device may come from a worker thread, so the update is
		/// marshalled; the label uses progressbarSts, set for the current image.
		/// </summary>
		private void Device_DownloadProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			base.Dispatcher.Invoke(delegate
			{
				ProgressBarUpdate(e.ProgressPercentage, 100L, progressbarSts, showPercent: true, defaultColor);
			});
		}

		/// <summary>
		/// Erases the attached device. It serves as the Erase button handler and is also called
		/// from state 0 of both state machines with null arguments. An Unknown status returns
		/// silently, a missing selection shows a message, and the erase runs on its own task so
		/// this method returns at once.
		/// </summary>
		private void EraseButton_Click(object sender, RoutedEventArgs e)
		{
			if (connectionSts == ConnectionStatus.Unknown)
			{
				return;
			}
			if (device_selected_index < 0)
			{
				MessageBoxShow(Text.Text_No_BoardSelected, Text.Text_Caption_Title, MessageBoxButton.OK, MessageBoxImage.Hand);
				return;
			}
			// The status is read again inside the task, so the branch taken follows the status at
			// that moment.
			Task.Run(delegate
			{
				base.Dispatcher.Invoke(delegate
				{
					ProgressBarUpdate(0L, 100L, Text.Text_DUE_Erasing, showPercent: true, defaultColor);
				});
				if (connectionSts == ConnectionStatus.DUELinkConnect)
				{
					boardManager.EraseAll();
				}
				else if (connectionSts == ConnectionStatus.MicroBlockConnect)
				{
					boardManager.EraseAll();
				}
				else if (connectionSts == ConnectionStatus.DFUConnect)
				{
					// In DFU mode, the selected board's DFU device is opened, erased and started;
					// errors are ignored, and the device is closed and disposed afterwards.
					LibUsbDfu.Device device = boardManager.GetBoardList()[device_selected_index].DfuConnect();
					if (device != null)
					{
						try
						{
							device.EraseAll();
							device.Go();
						}
						catch (Exception)
						{
						}
						device.Close();
						device.Dispose();
					}
				}
				// Busy-waits up to 2000 ms for DFUConnect, then reports the erase as completed
				// whether or not DFU appeared.
				DateTime now = DateTime.UtcNow;
				DateTime deadline = now.Add(new TimeSpan(0, 0, 0, 0, 2000));
				long end = deadline.Ticks;
				while (!MainWindow.IsClosing && connectionSts != ConnectionStatus.DFUConnect)
				{
					now = DateTime.UtcNow;
					if (now.Ticks > end)
					{
						break;
					}
				}
				base.Dispatcher.Invoke(delegate
				{
					ProgressBarUpdate(100L, 100L, Text.Text_DFU_EraseCompleted, showPercent: true, defaultColor);
					Print(Text.Text_DFU_EraseCompleted + "\n", MainWindow.defaultColor);
				});
			});
		}

		private void AboutButtonClick(object sender, RoutedEventArgs e)
		{
			Window window = new AboutWindow
			{
				ResizeMode = ResizeMode.NoResize
			};
			window.ShowDialog();
		}

		/// <summary>
		/// Re-enables the board list according to the status. Unknown re-enables it only when no
		/// job is running, DFU and DUELink re-enable it, and other statuses leave it as it is.
		/// </summary>
		private void UpdateListview()
		{
			base.Dispatcher.Invoke(delegate
			{
				switch (connectionSts)
				{
				case ConnectionStatus.Unknown:
					if (!isPrograming)
					{
						EnableListview(enable: true);
					}
					break;
				case ConnectionStatus.DFUConnect:
					EnableListview(enable: true);
					break;
				case ConnectionStatus.DUELinkConnect:
					EnableListview(enable: true);
					break;
				default:
					break;
				}
			});
		}

		/// <summary>
		/// Recomputes button state from the selection and status. No selection or Unknown disables
		/// every button; DFU and MicroBlock enable them within EnableButton's own rules.
		/// </summary>
		private void UpdateButtons()
		{
			base.Dispatcher.Invoke(delegate
			{
				if (boardsListView.SelectedIndex < 0)
				{
					EnableButtonAdv(enable: false);
					EnableButton(enable: false);
				}
				else
				{
					switch (connectionSts)
					{
					case ConnectionStatus.Unknown:
						EnableButton(enable: false);
						EnableButtonAdv(enable: false);
						break;
					case ConnectionStatus.DFUConnect:
						EnableButton(enable: true);
						EnableButtonAdv(enable: true);
						break;
					case ConnectionStatus.DUELinkConnect:
						// When the attached DUELink device is not the selected board, only
						// advanced mode keeps program and erase on; they are set directly, outside
						// EnableButton's rules, and the manufacture buttons keep their previous
						// state. For example, with the device at index 2, selection 5 and advanced
						// mode off, all five buttons are disabled.
						if (boardManager.GetListIndexFromBoardName(boardManager.DetectedDeviceName) != boardsListView.SelectedIndex)
						{
							if (!enableAdvance)
							{
								EnableButton(enable: false);
							}
							else
							{
								eraseButton.IsEnabled = true;
								programButton.IsEnabled = true;
							}
						}
						else
						{
							EnableButton(enable: true);
						}
						EnableButtonAdv(enable: true);
						break;
					case ConnectionStatus.MicroBlockConnect:
						EnableButton(enable: true);
						EnableButtonAdv(enable: true);
						break;
					case ConnectionStatus.PreMicroBlockConnect:
						break;
					}
				}
			});
		}

		/// <summary>
		/// Each button is enabled only when enable is true and its own conditions hold, so
		/// EnableButton(true) can still leave some buttons off.
		/// </summary>
		private void EnableButton(bool enable)
		{
			base.Dispatcher.Invoke(delegate
			{
				// Program and erase need advanced mode and a known status; program is also off for
				// MicroBlockConnect.
				programButton.IsEnabled = (enableAdvance && connectionSts != ConnectionStatus.Unknown && connectionSts != ConnectionStatus.MicroBlockConnect && enable);
				eraseButton.IsEnabled = (enableAdvance && connectionSts != ConnectionStatus.Unknown && enable);
				manufactureButtonProgram.IsEnabled = (connectionSts != ConnectionStatus.Unknown && enable);
				// Manufacture test and force test are off for Unknown, MicroBlockConnect and
				// DFUConnect; force test also needs advanced mode.
				manufactureButtonTest.IsEnabled = (connectionSts != ConnectionStatus.Unknown && connectionSts != ConnectionStatus.MicroBlockConnect && connectionSts != ConnectionStatus.DFUConnect && enable);
				forceTestButton.IsEnabled = (enableAdvance && connectionSts != ConnectionStatus.Unknown && connectionSts != ConnectionStatus.MicroBlockConnect && connectionSts != ConnectionStatus.DFUConnect && enable);
			});
		}

		private void EnableButtonAdv(bool enable)
		{
			base.Dispatcher.Invoke(delegate
			{
				advancedFileLoad.IsEnabled = enable;
			});
		}

		private void EnableListview(bool enable)
		{
			base.Dispatcher.Invoke(delegate
			{
				boardsListView.IsEnabled = enable;
			});
		}

		/// <summary>
		/// Without advanced mode this call changes nothing, so the task checkboxes stay disabled.
		/// </summary>
		private void EnableCheckBox(bool enable)
		{
			base.Dispatcher.Invoke(delegate
			{
				if (enableAdvance)
				{
					checkboxDriver.IsEnabled = enable;
					checkboxFirmware.IsEnabled = enable;
					checkboxOtp.IsEnabled = enable;
					checkboxTest.IsEnabled = enable;
				}
			});
		}

		/// <summary>
		/// After the user confirms, turns on advanced mode, sets the program, erase and force-test
		/// buttons, enables the dev menu and checkboxes, marks the group red and disables
		/// enDevMode.
		/// </summary>
		private void AdvanceButtonClick(object sender, RoutedEventArgs e)
		{
			if (MessageBox.Show(Text.Text_EnableDev_Question, Text.Text_Caption_Title, MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.Yes)
			{
				enableAdvance = true;
				programButton.IsEnabled = (!(connectionSts == ConnectionStatus.Unknown) && connectionSts != ConnectionStatus.MicroBlockConnect);
				eraseButton.IsEnabled = (connectionSts != ConnectionStatus.Unknown);
				// On tab 1 force test is switched off; on tab 0 it is on only for DUELinkConnect.
				// UpdateButtons below may change it again.
				int selectedIndex = tabControl.SelectedIndex;
				if (selectedIndex != 1)
				{
					if (selectedIndex == 0)
					{
						forceTestButton.IsEnabled = (enableAdvance && connectionSts == ConnectionStatus.DUELinkConnect);
					}
				}
				else
				{
					forceTestButton.IsEnabled = false;
				}
				UpdateButtons();
				useDevmenu.IsEnabled = true;
				EnableCheckBox(enable: true);
				advanceGroupBox.BorderBrush = Brushes.Red;
				advanceGroupBoxText.Foreground = Brushes.Red;
				enDevMode.IsEnabled = false;
			}
		}

		/// <summary>
		/// Starts a manufacture run from state 0 after clearing the log and printing the board
		/// number. The task checkboxes still count here, even while they are disabled outside
		/// advanced mode.
		/// </summary>
		private void ManufactureButtonProgram_Click(object sender, RoutedEventArgs e)
		{
			if (device_selected_index < 0)
			{
				MessageBoxShow(Text.Text_No_BoardSelected, Text.Text_Caption_Title, MessageBoxButton.OK, MessageBoxImage.Hand);
			}
			else
			{
				MainWindow.mainwindow.Dispatcher.Invoke(delegate
				{
					logTextBox.Document.Blocks.Clear();
					Print(Text.Text_Device_Count + (device_count + 1) + "\n", MainWindow.defaultColor);
				});
				ProgramAll(0, modeManufacture: true, calledFromBtnTest: false);
				// ProgramAll returns as soon as its task starts, so the counter goes up at the
				// start of a run, not at its end.
				device_count++;
			}
		}
		
		/// <summary>
		/// Starts a manufacture test run at state 8 with the test-button flag, so the board is
		/// reset and reconnected before the LED and test states.
		/// </summary>
		private void ManufactureButtonTest_Click(object sender, RoutedEventArgs e)
		{
			if (device_selected_index < 0)
			{
				MessageBoxShow(Text.Text_No_BoardSelected, Text.Text_Caption_Title, MessageBoxButton.OK, MessageBoxImage.Hand);
			}
			else
			{
				MainWindow.mainwindow.Dispatcher.Invoke(delegate
				{
					logTextBox.Document.Blocks.Clear();
					Print(Text.Text_Device_Count + (device_count + 1) + "\n", MainWindow.defaultColor);
				});
				ProgramAll(8, modeManufacture: true, calledFromBtnTest: true);
				device_count++;
			}
		}

		/// <summary>
		/// Can be called from any thread, since it marshals to the main window's dispatcher; Invoke
		/// blocks the caller until the box is closed.
		/// </summary>
		public static void MessageBoxShow(string message, string caption, MessageBoxButton button, MessageBoxImage image)
		{
			if (mainwindow != null)
			{
				mainwindow.Dispatcher.Invoke(() => MessageBox.Show(mainwindow, message, caption, button, image));
			}
		}

		/// <summary>
		/// A developer-mode test run: state 10 resets and reconnects the board, runs the test, and
		/// state 12 prints the developer-mode completion text.
		/// </summary>
		private void ForceTest_Click(object sender, RoutedEventArgs e)
		{
			ProgramAll(10, modeManufacture: false, calledFromBtnTest: true);
		}

		/// <summary>
		/// Toggling the dev menu rebuilds the board list from the other source and resets the
		/// connection state.
		/// </summary>
		private void MenuItem_Checked(object sender, RoutedEventArgs e)
		{
			isUseDev = true;
			ReloadBoardList(isUseDev);
		}

		private void MenuItem_Unchecked(object sender, RoutedEventArgs e)
		{
			isUseDev = false;
			ReloadBoardList(isUseDev);
		}

		/// <summary>
		/// Rebuilds the board list and starts a new connection with the given flag, then resets
		/// status, images, selection, the RTM label and the title.
		/// </summary>
		private void ReloadBoardList(bool useDev)
		{
			boardManager.ClearBoardList();
			boardsListView.ItemsSource = boardManager.GetBoardList();
			boardManager.DoConnection(useDev);
			boardsListView.ItemsSource = boardManager.GetBoardList();
			// Groups the list entries by their Category property through the default collection
			// view.
			CollectionViewSource.GetDefaultView(boardsListView.ItemsSource).GroupDescriptions.Add(new PropertyGroupDescription("Category"));
			// Both this window and BoardManager are set to Unknown, so the button and image state
			// start from no device.
			connectionSts = ConnectionStatus.Unknown;
			boardManager.SetConnectionStatus(connectionSts);
			SetConnectionImageBox(connectionSts);
			SetBoardImageBox(-1);
			// Clearing the selection raises SelectionChanged, which sets device_selected_index to
			// -1.
			boardsListView.SelectedIndex = -1;
			rtmVersion.Content = "RTM: " + boardManager.LatestRtm;
			base.Title = Text.Text_Caption_Title + (isUseDev ? " (Dev)" : "");
			
		}

		private void InstructionClick(object sender, RoutedEventArgs e)
		{
			MessageBoxShow(Text.Text_Instruction, Text.Text_Caption_Title, MessageBoxButton.OK, MessageBoxImage.Asterisk);
		}

		/// <summary>
		/// This blocks the caller by polling every 1 ms until EspProgramAsync has finished, and then
		/// throws its error, if any. It must not be called on the UI thread, because EspProgramAsync
		/// uses Dispatcher.Invoke.
		/// </summary>
		private void EspProgram()
		{
			bool cmdin = true;
			Task espTask = Task.Run(async delegate
			{
				await EspProgramAsync();
				cmdin = false;
			});
			// The loop ends when the flashing task finishes or faults. GetResult then rethrows the
			// task's exception, which state 7 of ProgramAll reports as its error.
			while (cmdin && !espTask.IsFaulted)
			{
				Thread.Sleep(1);
			}
			Thread.Sleep(1);
			espTask.GetAwaiter().GetResult();
		}

		/// <summary>
		/// Flashes the ESP32 through BoardManager's serial port: starts the bootloader, loads the
		/// soft loader for the ESP32 chip type, erases the flash, and uploads the selected board's
		/// firmware from its Esp32fwLink. It returns an empty string, and any step that throws ends
		/// it with that exception.
		/// </summary>
		private async Task<string> EspProgramAsync()
		{
			CancellationTokenSource cts = new CancellationTokenSource();
			CancellationToken token = cts.Token;
			EspDotNet.ESPToolbox toolbox = new EspDotNet.ESPToolbox();
			// The same SerialPort object BoardManager uses is handed to the communicator, and the
			// "*" writes at the end also go to it.
			System.IO.Ports.SerialPort tempSerial = boardManager.GetSerialPort();
			EspDotNet.Communication.Communicator communicator = toolbox.CreateCommunicator(tempSerial);
			EspDotNet.Loaders.ILoader loader = await toolbox.StartBootloaderAsync(communicator, token);
			EspDotNet.ChipTypes chipType = EspDotNet.ChipTypes.ESP32;
			base.Dispatcher.Invoke(delegate
			{
				ProgressBarUpdate(0L, 100L, "Connecting to ESP32 bootloader...", showPercent: false, defaultColor);
			});
			EspDotNet.Loaders.SoftLoader.SoftLoader softloader = await toolbox.StartSoftloaderAsync(communicator, loader, chipType, default(CancellationToken));
			base.Dispatcher.Invoke(delegate
			{
				ProgressBarUpdate(0L, 100L, "Erasing ESP32 (up to 25 seconds)...", showPercent: false, defaultColor);
			});
			await Task.Delay(1);
			Thread.Sleep(1);
			// Flash erase must finish before the upload starts.
			await toolbox.EraseFlashAsync(softloader, default(CancellationToken));
			Board board = boardManager.GetBoardList()[device_selected_index];
			// Result blocks this thread until the firmware stream has been fetched from the link.
			System.IO.Stream firmware_stream = BoardManager.GetStreamFromLink(board.Esp32fwLink).Result;
			EspDotNet.Tools.UploadFlashDeflatedTool uploadFlashDeflatedTool = new EspDotNet.Tools.UploadFlashDeflatedTool(softloader)
			{
				Progress = new Progress<float>(delegate (float p)
				{
					// The reported fraction is scaled to a percentage. For example, 0.375 becomes
					// 37.5, the bar gets 37 and the label shows "37%".
					float done = p * 100f;
					Console.WriteLine($"Progress: {done}%");
					base.Dispatcher.Invoke(delegate
					{
						ProgressBarUpdate((int)done, 100L, "Download ESP32 firmware...", showPercent: true, defaultColor);
					});
				})
			};
			// The stream is uploaded at address 0, with its full length given as the deflated
			// size.
			uint startAddress = 0u;
			uint deflatedSize = (uint)firmware_stream.Length;
			await uploadFlashDeflatedTool.Upload(firmware_stream, startAddress, deflatedSize, token);
			firmware_stream.Dispose();
			firmware_stream.Close();
			// After the upload, "*" is written to the serial port 100 times, with a short delay
			// between writes.
			for (int i = 0; i < 100; i++)
			{
				tempSerial.Write("*");
				await Task.Delay(1);
				Thread.Sleep(1);
			}
			return "";
		}

		/// <summary>
		/// Runs the ESP32 flash by itself on a pool thread, outside ProgramAll, so no other steps
		/// run before or after it.
		/// </summary>
		private void EspButtonClick(object sender, RoutedEventArgs e)
		{
			Task.Run(() => EspProgramAsync());
		}
		/// <summary>
		/// Works like DfuDownload, but the firmware image is the static
		/// Board.FirmwareRawLocalMemory loaded from the chosen HEX file; the OTP image still comes
		/// from the selected board.
		/// </summary>
		private Task DfuAdvDownload(bool? firmware, bool? otp)
		{
			dfuWritting = 1;
			return Task.Run(delegate
			{
				Board board = boardManager.GetBoardList()[device_selected_index];
				LibUsbDfu.Device device = board.DfuConnect();
				int writeResult = 0;
				if (device != null)
				{
					device.DownloadProgressChanged += new EventHandler<ProgressChangedEventArgs>(Device_DownloadProgressChanged);
					try
					{
						if (firmware == true)
						{
							progressbarSts = Text.Text_DFU_FwWritting;
							base.Dispatcher.Invoke(delegate
							{
								ProgressBarUpdate(0L, 100L, progressbarSts, showPercent: true, defaultColor);
							});
							device.DownloadFirmware(Board.FirmwareRawLocalMemory);
						}
						if (otp == true)
						{
							progressbarSts = Text.Text_DFU_OtpWritting;
							base.Dispatcher.Invoke(delegate
							{
								ProgressBarUpdate(0L, 100L, progressbarSts, showPercent: true, defaultColor);
							});
							Thread.Sleep(1000);
							device.DownloadFirmware(board.OtpRawMemory);
							Thread.Sleep(1000);
						}
						try
						{
							device.Go();
						}
						catch (Exception)
						{
						}
					}
					catch (Exception)
					{
						// A failed write is reported as 2, as a missing device is, once the
						// device below is closed and disposed.
						writeResult = 2;
					}
					device.DownloadProgressChanged -= new EventHandler<ProgressChangedEventArgs>(Device_DownloadProgressChanged);
					device.Close();
					device.Dispose();
				}
				else
				{
					dfuWritting = 2;
					return;
				}
				dfuWritting = writeResult;
			});
		}

		/// <summary>
		/// A four-state job for the local HEX file: 0 erase to enter DFU, 1 wait for DFU, 2 write
		/// the file over DFU, 3 report success. Any failure prints the enter-DFU-failed text and
		/// ends the loop.
		/// </summary>
		private void AdvProgram(int state, bool manufacture)
		{
			isPrograming = true;
			int count = 0;
			int programStateCounter = state;
			// The deadline is computed once, before the task starts, so the single 5000 ms window
			// covers states 0 and 1 together.
			DateTime now = DateTime.UtcNow;
			DateTime deadline = now.Add(new TimeSpan(0, 0, 0, 0, 5000));
			long end = deadline.Ticks;
			// The controls are disabled on the calling thread before the task starts.
			base.Dispatcher.Invoke(delegate
			{
				EnableButton(enable: false);
				EnableButtonAdv(enable: false);
				EnableListview(enable: false);
				EnableCheckBox(enable: false);
			});
			Task.Run(delegate
			{
				while (programStateCounter < 4 && !IsClosing)
				{
					try
					{
						switch (programStateCounter)
						{
						case 0:
							if (connectionSts == ConnectionStatus.DFUConnect)
							{
								programStateCounter++;
							}
							else if (connectionSts == ConnectionStatus.DUELinkConnect)
							{
								EraseButton_Click(MainWindow.mainwindow, null);
								programStateCounter++;
							}
							else
							{
								if (connectionSts != ConnectionStatus.MicroBlockConnect)
								{
									throw new Exception("");
								}
								EraseButton_Click(MainWindow.mainwindow, null);
								programStateCounter++;
							}
							break;
						case 1:
							count = 0;
							while (connectionSts != ConnectionStatus.DFUConnect && !IsClosing && DateTime.UtcNow.Ticks < end)
							{
								base.Dispatcher.Invoke(delegate
								{
									ProgressBarUpdate(count, 100L, Text.Text_DFU_WaitDFU, showPercent: true, defaultColor);
								});
								Thread.Sleep(1000);
								count++;
								if (count == 99)
								{
									count = 0;
								}
							}
							if (DateTime.UtcNow.Ticks > end)
							{
								throw new Exception("");
							}
							programStateCounter++;
							base.Dispatcher.Invoke(delegate
							{
								ProgressBarUpdate(0L, 100L, Text.Text_DFU_FwWritting, showPercent: false, defaultColor);
							});
							break;
						case 2:
							// Only the firmware image is written; OTP is left alone.
							_ = DfuAdvDownload(firmware: true, otp: false);
							while (dfuWritting == 1 && !IsClosing)
							{
								if (connectionSts != ConnectionStatus.DFUConnect)
								{
									dfuWritting = 0;
									throw new Exception("");
								}
							}
							if (dfuWritting == 2)
							{
								dfuWritting = 0;
								throw new Exception("");
							}
							programStateCounter = 3;
							break;
						case 3:
							base.Dispatcher.Invoke(delegate
							{
								ProgressBarUpdate(100L, 100L, Text.Text_MB_LoadSuccess, showPercent: true, defaultColor);
								Print(Text.Text_MB_LoadSuccess + "\n", MainWindow.defaultColor);
							});
							programStateCounter++;
							break;
						}
					}
					catch
					{
						// The state is set to 4 inside the dispatched delegate, so the loop ends
						// once Invoke returns.
						base.Dispatcher.Invoke(delegate
						{
							ProgressBarUpdate(0L, 100L, Text.Text_EnterDFUFailed, showPercent: false, failedColor);
							Print(Text.Text_EnterDFUFailed + "\n", MainWindow.failedColor);
							programStateCounter = 4;
						});
					}
				}
				// Controls are re-enabled after success, failure or closing, within the usual
				// button rules.
				base.Dispatcher.Invoke(delegate
				{
					EnableButton(enable: true);
					EnableButtonAdv(enable: true);
					EnableListview(enable: true);
					EnableCheckBox(enable: true);
					isPrograming = false;
				});
			});
		}
		/// <summary>
		/// Picks a HEX file and loads its contents into the static Board.FirmwareRawLocalMemory for
		/// AdvProgram.
		/// </summary>
		private void AdvancedBrowseButton_Click(object sender, RoutedEventArgs e)
		{
			string text = string.Empty;
			OpenFileDialog openFileDialog = new OpenFileDialog();
			openFileDialog.Filter = "HEX files (*.hex)|*.hex";
			openFileDialog.Title = "Select a HEX File";
			if (openFileDialog.ShowDialog() == true)
			{
				text = openFileDialog.FileName;
				advancedFilePathText.FlowDirection = FlowDirection.RightToLeft;
				advancedFilePathText.TextAlignment = TextAlignment.Right;
				advancedFilePathText.Text = text;
				// The image is loaded as soon as the file is chosen, so later edits to the file
				// are not seen until it is browsed again.
				Board.FirmwareRawLocalMemory = BoardManager.GetRawHexMemoryFromLocal(text);
				UpdateButtons();
			}
			else
			{
				// Cancelling only resets the path alignment; any image loaded earlier stays in
				// place.
				advancedFilePathText.FlowDirection = FlowDirection.LeftToRight;
				advancedFilePathText.TextAlignment = TextAlignment.Left;
			}
		}
		/// <summary>
		/// Requires a loaded HEX image, then starts AdvProgram at state 0.
		/// </summary>
		private void AdvancedProgram_Click(object sender, RoutedEventArgs e)
		{
			if (Board.FirmwareRawLocalMemory == null)
			{
				MainWindow.MessageBoxShow("No HEX file found.", Text.Text_Caption_Title, MessageBoxButton.OK, MessageBoxImage.Hand);
				return;
			}
			AdvProgram(0, manufacture: true);
		}

		private void advancedFilePathText_TextChanged(object sender, TextChangedEventArgs e)
		{

		}
	}
}
