/*
 * Records raw IBUS bytes from a serial port with a timestamp on each byte, saves them as XML
 * (gzip-compressed by default), and later splits a recording into checksum-validated telegrams
 * that are written to three text reports with decoded annotations. While log is set, the serial
 * DataReceived handler appends each received byte both to log and to _usbreceivebuf, and a
 * background thread refreshes the counter and progress bar every interval milliseconds until
 * SaveLog aborts it. Module queries go through SendTelegram, which fills in the length and XOR
 * checksum, and WriteAndGetIndexOfAnswer, which clears _usbreceivebuf, sends, and polls it for a
 * reply header. Each query reads its payload from four bytes past that header, so queries must run
 * one after another. Reading accepts the saved XML, a text trace of received messages, or a binary
 * dump of 512-byte pages, and all three fill the shared log field that ExportLog and FindTelegram
 * work on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using System.Xml.Serialization;
using static IBUSLogger.Helper;
using Microsoft.Win32;
using System.Xml;
using IBUSLogger.Properties;
using System.Device.Location;
using System.Globalization;
using System.IO.Compression;
using System.ComponentModel;

namespace IBUSLogger
{
	public partial class MainWindow
	{

		/// <summary>
		/// Appended to the window title and placed at the top of the module info text built by
		/// GetInfo.
		/// </summary>
		protected const string Version = "V1.0.18";

		protected SerialPort _usbPort;
		protected LogData log;
		protected string portName;
		protected Thread readThread;
		protected Thread displayThread;
		/// <summary>
		/// Refresh period of the display thread in milliseconds; the constructor also sizes the
		/// progress bar from it.
		/// </summary>
		protected double interval = 500; // ms
		/// <summary>
		/// Entry count at the previous display refresh, so the progress bar shows the bytes
		/// received during one interval.
		/// </summary>
		protected int lastCount = 0;
		protected double frequency;
		protected GeoCoordinateWatcher watcher;

		/// <summary>
		/// Written by the serial DataReceived handler and read by the query methods;
		/// WriteAndGetIndexOfAnswer clears it before each request, so indexes into it refer to the
		/// latest answer only.
		/// </summary>
		protected List<byte> _usbreceivebuf = new List<byte>();

		private CultureInfo ger = new CultureInfo("de-DE");

		/// <summary>
		/// Relative names, so files are created in the process's current directory; the three
		/// report names are replaced in ExportLog with names derived from the log being exported.
		/// </summary>
		protected string logFileName = "LogData.gz";
		protected string reportFileName = "Data.log";
		protected string reportFilteredFileName = "Filtered.log";
		protected string reportFilteredAllFileName = "Interpreted.log";
		protected string infoFileName = "Info.txt";

		public MainWindow()
		{
			// The decimal point is forced to '.' so numbers written into reports and info texts,
			// such as the temperature, look the same on any system locale; DateTime.TryParse in
			// ReadPlayData also runs under this culture.
			Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
			// The continuous flag keeps the system and the display awake while recording, until
			// the execution state is changed again or the thread ends.
			SetThreadExecutionState(ExecutionState.EsDontSleep);

			// Set on each start, so saved logs are gzip streams and .gz files are decompressed
			// when read.
			Settings.Default.UseCompression = true;
			var currentCulture = (CultureInfo) System.Threading.Thread.CurrentThread.CurrentCulture.Clone();
			currentCulture.NumberFormat.NumberDecimalSeparator = ".";
			Thread.CurrentThread.CurrentCulture = currentCulture;

			InitializeComponent();
			Title += Version;
			Loaded += MainWindow_Loaded;
			Closing += MainWindow_Closing;
			frequency = Stopwatch.Frequency;

			// Maximum bytes per refresh: with 8 data bits, even parity, a start and a stop bit
			// each byte takes 11 bits, so 500 / 1000 * 9600 / 11 is about 436 bytes per interval
			// at full line load.
			pbRecord.Maximum = interval / 1000 * 9600 / 11;
		}


		[DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		internal static extern uint SetThreadExecutionState(ExecutionState esFlags);


		[FlagsAttribute]
		public enum ExecutionState : uint
		{
			EsAwaymodeRequired = 0x00000040,
			EsContinuous = 0x80000000,
			EsDisplayRequired = 0x00000002,
			EsSystemRequired = 0x00000001,
			EsDontSleep = EsContinuous | EsSystemRequired | EsDisplayRequired,
			EsSleep = 0
		};


		[StructLayout(LayoutKind.Sequential)]
		public struct SYSTEMTIME
		{
			public ushort wYear;
			public ushort wMonth;
			public ushort wDayOfWeek;
			public ushort wDay;
			public ushort wHour;
			public ushort wMinute;
			public ushort wSecond;
			public ushort wMilliseconds;
		}


		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool SetSystemTime(ref SYSTEMTIME st);

		
		[DllImport("w32time.dll")]
		public static extern uint W32TimeSyncNow([MarshalAs(UnmanagedType.LPWStr)] string computername, bool wait, uint flag);
		
		/// <summary>
		/// Starts with an empty log, so bytes arriving before recording starts are also collected
		/// by the DataReceived handler.
		/// </summary>
		private void MainWindow_Loaded(object sender, RoutedEventArgs e)
		{
			log = new LogData();
			portName = Settings.Default.ComPort;
			// Filling the list first gives the saved port name an item it can match.
			cbPort_DropDownOpened(null, null);
			cbPort.SelectedItem = portName;

			lblCount.Visibility = pbRecord.Visibility = Visibility.Hidden;

			watcher = new GeoCoordinateWatcher(GeoPositionAccuracy.Default);
			watcher.PositionChanged += watcher_PositionChanged;  // Added Position Changed Event handler
			// Passing false does not suppress a location permission prompt, and the call waits at
			// most 2000 ms; a failed start is only written to the console.
			bool started = watcher.TryStart(false, TimeSpan.FromMilliseconds(2000));
			if (!started)
			{
				Console.WriteLine("GeoCoordinateWatcher timed out on start.");
			}
		}

		/// <summary>
		/// Positions are only written to the debug output; nothing else uses them.
		/// </summary>
		private void watcher_PositionChanged(object sender, GeoPositionChangedEventArgs<GeoCoordinate> e)
		{
			Debug.WriteLine($"{e.Position.Location.Latitude} {e.Position.Location.Longitude}");
		}
		private void MainWindow_Closing(object sender, CancelEventArgs e)
		{
			// The combo box holds strings, so the cast yields the port name, or null when nothing
			// is selected.
			Settings.Default.ComPort = cbPort.SelectedItem as string;
			Settings.Default.Save();
		}

		/// <summary>
		/// Stops the display thread and serializes the whole log as indented XML into logFileName,
		/// replacing any existing file; the Stop branch closes the port before calling this.
		/// </summary>
		private void SaveLog()
		{
			if (readThread != null)
			{
				readThread.Abort();
			}

			// Both threads are stopped, and the port is closed before saving, so the log is not
			// changing while it is serialized.
			displayThread.Abort();

			// FileMode.Create truncates an existing log; btnStartStop_Click has already asked
			// before overwriting.
			using (FileStream fs = new FileStream(logFileName, FileMode.Create))
			{
				System.IO.Stream stream = fs;
				if (Settings.Default.UseCompression)
					stream = new GZipStream(fs, CompressionMode.Compress);
				// Closing the writer also closes the gzip stream, which writes out the last
				// compressed block before the file stream is disposed.
				using (XmlTextWriter writer = new XmlTextWriter(stream, Encoding.Default))
				{
					writer.Formatting = Formatting.Indented;
					writer.Indentation = 1;
					writer.IndentChar = '\t';
					XmlSerializer serializer = new XmlSerializer(typeof(LogData));
					serializer.Serialize(writer, log);
					writer.Close();
				}
				MessageBox.Show("Logfile:\r\n'" + fs.Name + "'\r\nsaved OK!", "Logfile saved", MessageBoxButton.OK, MessageBoxImage.Information);
			}
		}

		/// <summary>
		/// Runs on its own thread with no exit condition; it ends when SaveLog aborts the thread,
		/// and the empty catch absorbs what the abort raises.
		/// </summary>
		private void UpdateDisplay()
		{
			try
			{
				while (true)
				{
					// UI controls may only be touched on the dispatcher thread, so the update is
					// marshalled there and this thread waits until it has run.
					Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
					{
						lblCount.Content = log.Count;
						pbRecord.Value = log.Count - lastCount;
					}));
					// Taken after the update, so the next refresh shows only the bytes added since
					// this one.
					lastCount = log.Entries.Count;
					Thread.Sleep((int)interval);
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Rebuilds the list from the ports present now, sorted by name, and restores the previous
		/// selection if that port still exists.
		/// </summary>
		private void cbPort_DropDownOpened(object sender, EventArgs e)
		{
			var sel = cbPort.SelectedItem;
			cbPort.Items.Clear();
			string[] comports = SerialPort.GetPortNames();
			Array.Sort<string>(comports);
			foreach (string item in comports)
			{
				cbPort.Items.Add(item);
			}
			cbPort.SelectedItem = sel;
		}

		/// <summary>
		/// The button caption doubles as the recording state: "Start" means idle.
		/// </summary>
		private void btnStartStop_Click(object sender, RoutedEventArgs e)
		{
			if ((string)btnStartStop.Content == "Start")
			{
				if (File.Exists(logFileName))
				{
					var res = MessageBox.Show("Logfile: '" + logFileName + "'\r\nalready exists. Overwrite ?", "File exists", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
					// Both No and Cancel leave the existing log untouched.
					if (res != MessageBoxResult.Yes) return;
				}

				// A fresh log before opening the port, so the DataReceived handler appends to the
				// new recording from its first byte.
				log = new LogData();
				if (!OpenPort()) return;
				// The module clock is set to the PC's UTC time before its status is read back, so
				// the status time check compares against a just-set clock.
				SetTime();
				ShowStatus();

				displayThread = new Thread(UpdateDisplay);
				displayThread.Priority = ThreadPriority.Normal;
				displayThread.Start();

				btnStartStop.Content = "Stop";
				lblCount.Visibility = pbRecord.Visibility = Visibility.Visible;
				cbPort.IsEnabled = btnExport.IsEnabled = btnPlay.IsEnabled = btnConfig.IsEnabled = false;
			}
			else
			{
				cbPort.IsEnabled = btnExport.IsEnabled = btnPlay.IsEnabled = btnConfig.IsEnabled = true;
				lblCount.Visibility = pbRecord.Visibility = Visibility.Hidden;
				btnStartStop.Content = "Start";

				// Queried while the port is still open; the module's answers also land in
				// log.Entries because the handler records every received byte.
				log.Info = GetInfo(true);

				// Closing first stops the DataReceived handler from adding entries while SaveLog
				// serializes the list.
				ClosePort();
				SaveLog();
			}
		}

		/// <summary>
		/// Returns false after showing a message when no port is selected or opening fails; an
		/// already open port is reused as is.
		/// </summary>
		private bool OpenPort()
		{
			try
			{
				portName = cbPort.SelectedItem as string;
				if (String.IsNullOrEmpty(portName))
				{
					MessageBox.Show("Select a COM port first!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
					return false;
				}

				if (_usbPort == null || !_usbPort.IsOpen)
				{
					// 9600 baud, 8 data bits, even parity, one stop bit, the frame format the
					// progress bar calculation also assumes.
					_usbPort = new SerialPort(portName, 9600, Parity.Even, 8, StopBits.One);
					_usbPort.WriteBufferSize = 2;
					_usbPort.ReadBufferSize = 256;
					// A 1 ms timeout keeps a ReadByte call from blocking when BytesToRead has gone
					// stale.
					_usbPort.ReadTimeout = 1;
					_usbPort.ParityReplace = 0;
					_usbPort.DtrEnable = false;
					_usbPort.Handshake = Handshake.RequestToSend;
					_usbPort.RtsEnable = true;
					// Subscribed only when a new port object is made, so reusing an open port does
					// not add a second handler.
					_usbPort.DataReceived += _usbPort_DataReceived;
					_usbPort.Open();
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show("Error opening port " + portName + "\r\n" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
				// Cleared so the next OpenPort call builds a new port instead of reusing the
				// failed one.
				_usbPort = null;
				return false;
			}

			return true;
		}

		/// <summary>
		/// Runs on a thread-pool thread and drains everything buffered so far, one byte per log
		/// entry.
		/// </summary>
		private void _usbPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
		{
			// log is null while ReadLogData replaces it, so bytes arriving then are not recorded
			// anywhere.
			if (log != null)
			{
				while (_usbPort.BytesToRead > 0)
				{
					byte c = (byte)_usbPort.ReadByte();

					// Ticks of local time, in 100 ns units, taken when the byte is read from the
					// driver buffer.
					log.Entries.Add(new LogEntry() { Data = c, Time = DateTime.Now.Ticks });
					_usbreceivebuf.Add(c);
				}
			}
		}

		/// <summary>
		/// Setting the field to null makes the next OpenPort create a fresh port object.
		/// </summary>
		private void ClosePort()
		{
			if (_usbPort != null)
			{
				_usbPort.Close();
				_usbPort = null;
			}
		}

		/// <summary>
		/// Replaces the shared log with the contents of fileName and returns false after showing a
		/// message if the file is missing or unreadable; the type is chosen by extension: .txt, .gz
		/// or .bin, anything else fails.
		/// </summary>
		private bool ReadLogData(string fileName, out string logInfo)
		{
			logInfo = null;
			// Cleared first so a failed read leaves no stale log behind, and the DataReceived
			// handler pauses meanwhile.
			log = null;

			if (!File.Exists(fileName))
			{
				MessageBox.Show("Log data\r\n'" + fileName + "'\r\ndoes not exist.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
				return false;
			}

			// Text trace: only lines containing the received-message marker are used, each giving
			// its bytes one shared timestamp.
			if (fileName.ToUpper().EndsWith(".TXT"))
			{
				using (FileStream fs = new FileStream(fileName, FileMode.Open))
				{
					log = new LogData() { Entries = new List<LogEntry>() };
					using (StreamReader sr = new StreamReader(fs))
					{
						while (!sr.EndOfStream)
						{
							string l = sr.ReadLine();
							if (l.Contains("UsbService: received message"))
							{
								// The first 18 characters hold month, day and time; if they do not
								// parse, the out value stays DateTime.MinValue and the bytes are
								// still added.
								DateTime.TryParseExact(l.Substring(0, 18), "MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime time);

								// From column 64 on, the line is expected as space-prefixed hex
								// pairs; a line whose hex does not convert adds no entries.
								var hex = l.Substring(64);
								var bytes = StringToByteArrayFastest(hex);
								if (bytes != null)
								{
									foreach (byte b in bytes)
									{
										log.Entries.Add(new LogEntry() { Data = b, Time = time.Ticks });
									}
								}
							}
						}
					} // datafile lines
				} // file exists
				return true;
			}

			using (FileStream fs = new FileStream(fileName, FileMode.Open))
			{
				try
				{
					System.IO.Stream stream = fs;
					// .gz holds the XML written by SaveLog; UseCompression decides whether it is
					// decompressed first.
					if (fileName.ToLower().EndsWith(".gz"))
					{
						if (Settings.Default.UseCompression)
						{
							stream = new GZipStream(fs, CompressionMode.Decompress);
						}
						using (XmlTextReader reader = new XmlTextReader(stream))
						{
							XmlSerializer serializer = new XmlSerializer(typeof(LogData));
							log = serializer.Deserialize(reader) as LogData;
							if (log != null) logInfo = log.Info;
							reader.Close();
						}
					}
					else
					if (fileName.ToLower().EndsWith(".bin"))
					{
						// read from dumped members binary
						log = new LogData() { Entries = new List<LogEntry>(), Frequency = Stopwatch.Frequency };
						// Binary dump: 512-byte pages, each starting with a 4-byte header,
						// followed by 4-byte entries of a 24-bit little-endian millisecond counter
						// and one data byte.
						using (BinaryReader br = new BinaryReader(stream))
						{
							// dstart is the recording start, b the sum of header counts, ot the
							// previous entry time in ms, and tm the offset added after each
							// counter wrap.
							DateTime dstart = DateTime.MinValue;
							int b = 0;
							long dt = 0;
							uint ot = 0;
							uint tm = 0;
							// Page boundaries are detected by position, so a header is read
							// whenever the stream sits on a multiple of 512.
							while (stream.Position < stream.Length)
							{
								// read a page
								if (stream.Position % 512 != 0)
								{
									// we are in the data, read current entry
									if (stream.Position == 4)
									{
										// read start time
										dt = br.ReadByte();
										// Little-endian 32-bit seconds since 1970-01-01, read only
										// once, right after the first page header.
										dt += (br.ReadByte() << 8);
										dt += (br.ReadByte() << 16);
										dt += (br.ReadByte() << 24);
										dstart = new DateTime(1970, 1, 1).AddSeconds(dt);
									}

									// The 24-bit counter wraps every 16777216 ms, so tm is added
									// to place each value on a continuous scale.
									uint t = br.ReadByte();
									t += ((uint)br.ReadByte() << 8);
									t += ((uint)br.ReadByte() << 16);
									t += tm;
									byte val = br.ReadByte();
									if ((t - tm) >= 16777215)
									{
										Debug.WriteLine("Error: wrong t");
									}
									// A wrap is assumed when the raw value is small (under 10000)
									// and the previous one was within 300000 ms of the top; e.g.
									// previous raw 16777000 and new raw 200 give t = 16777416 and
									// tm = 16777216.
									if (t <= ot)
									{
										if (((t - tm) < 10000) && ((ot - tm) > 16477216))
										{
											// next clock wrap around
											t += 16777216;
											tm += 16777216;
										}
										Debug.WriteLine("Error: t GAP");
									}
									// Entry time is the start time plus the millisecond offset,
									// stored as ticks.
									log.Entries.Add(new LogEntry() { Data = val, Time = dstart.AddMilliseconds(t).Ticks });
									ot = t;
								}
								else
								{
									// ring buffer structures, read again
									int c1 = br.ReadByte();
									int c2 = br.ReadByte();
									int c3 = br.ReadByte();
									int c4 = br.ReadByte();
									b += c1;

									// Any header other than 127, 0, 0, 0 marks a page that is not
									// full, which is reported as the end of data.
									if ((c1 != 127) || (c2 > 0) || (c3 > 0) || (c4 > 0))
									{
										Debug.WriteLine($"EOF: {b} Entries");
									}
								}
							}

							// b is the total of the header counts, i.e. the number of recorded
							// bytes.
							log.Info = $"Log Data from IBUS-Hardware Logger\r\n{b} bytes recorded";
						}
					}
					else
						throw new InvalidDataException("Unknown file type");
				}
				catch (Exception ex)
				{
					MessageBox.Show("Logfile\r\n'" + fs.Name + "'\r\nread Error:\r\n" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Parses an exported .log report into timestamped byte arrays; the shared log is replaced
		/// by an empty one and the parsed entries are returned instead. Returns null on a missing
		/// or unreadable file.
		/// </summary>
		private List<PlayEntry> ReadPlayData(string fileName)
		{
			log = new LogData();
			if (!File.Exists(fileName))
			{
				MessageBox.Show("Log data\r\n'" + fileName + "'\r\ndoes not exist.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
				return null;
			}

			var res = new List<PlayEntry>();
			using (FileStream fs = new FileStream(fileName, FileMode.Open))
			{
				try
				{
					{
						using (StreamReader sr = new StreamReader(fs))
						{
							while(!sr.EndOfStream)
							{
								PlayEntry pe = new PlayEntry();
								var line = sr.ReadLine();

								// The first 23 characters must hold the report's date and time
								// with milliseconds; other lines are skipped.
								if (!DateTime.TryParse(line.Substring(0, 23), out pe.Time))
									continue;

								// The data follows the first ": " after the timestamp.
								int index = line.IndexOf(": ");
								string data = line.Substring(index + 2).TrimStart();
								data = data.Trim();
								// Lines whose data starts with "!", such as the info header and
								// invalid-data lines of the reports, carry no telegram.
								if (data.StartsWith("!")) continue; // comment only

								// An inline "!" starts an annotation; the hex before it is kept
								// and the entry is marked IsBad.
								var commentIndex = data.IndexOf('!');
								if (commentIndex >= 0)
								{
									// time comment
									data = data.Substring(0, commentIndex);
									pe.IsBad = true;
								}

								// Entries whose converted data is null are dropped.
								pe.Data = StringToByteArray(data);
								if (pe.Data != null)
									res.Add(pe);
							}
						} // datafile lines
					} // file exists
				}
				catch (Exception ex)
				{
					MessageBox.Show("Logfile\r\n'" + fs.Name + "'\r\nread Error:\r\n" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
					return null;
				}
			}

			return res;
		}

		private void btnExportLogger_Click(object sender, RoutedEventArgs e)
		{
			// If the dialog is cancelled, the default log file is exported instead.
			var fileName = logFileName;
			var dialog = new OpenFileDialog()
			{
				Filter = "Log files (*.bin;*.txt)|*.bin;*.txt|All files (*.*)|*.*"
			};
			if (dialog.ShowDialog() == true)
				fileName = dialog.FileName;
			ExportLog(fileName);
		}

		private void btnExport_Click(object sender, RoutedEventArgs e)
		{
			// Holding Shift opens a file picker; without Shift the default log file is exported,
			// and cancelling the picker exports nothing.
			var fileName = logFileName;
			if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
			{
				var dialog = new OpenFileDialog();
				dialog.Filter = "IBUS log files (*.gz)|*.gz|Bin files (*.bin)|*.bin|All files (*.*)|*.*";
				if (dialog.ShowDialog() == true)
					fileName = dialog.FileName;
				else return;
			}
			ExportLog(fileName);
		}
		/// <summary>
		/// Loads logfileName into the shared log, then walks it telegram by telegram and writes
		/// three reports: all telegrams, only the annotated ones, and all telegrams with
		/// annotations where one applies.
		/// </summary>
		private void ExportLog(string logfileName)
		{
			string logInfo = string.Empty;
			// Report names use only the input's base name, so they are written to the current
			// directory, not beside the input file.
			reportFileName = Path.GetFileNameWithoutExtension(logfileName) + ".log";
			reportFilteredFileName = Path.GetFileNameWithoutExtension(logfileName) + "_filtered.log";
			reportFilteredAllFileName = Path.GetFileNameWithoutExtension(logfileName) + "_interpreted.log";

			if (!ReadLogData(logfileName, out logInfo))
				return;

			// All three reports are created, and truncated, before the first telegram is known to
			// exist.
			using (FileStream fs = new FileStream(reportFileName, FileMode.Create))
			using (FileStream fsf = new FileStream(reportFilteredFileName, FileMode.Create))
			using (FileStream fsfa = new FileStream(reportFilteredAllFileName, FileMode.Create))
			{
				using (StreamWriter sw = new StreamWriter(fs))
				using (StreamWriter swf = new StreamWriter(fsf))
				using (StreamWriter swfa = new StreamWriter(fsfa))
				{
					// Used only to check that at least one telegram exists and to seed the
					// indicator and speed timers.
					var telegram = FindTelegram(0);
					if (telegram == null)
					{
						MessageBox.Show("Unexpected end of file", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
						return;
					}
					// Seeding with the first telegram's time makes the first interval of each kind
					// count from the start of the log.
					long absstart = telegram.Entries.First().Time;

					long lastLeftIndicatorTime = absstart;
					long lastIndicatorOffTime = absstart;
					long lastRightIndicatorTime = absstart;
					long lastSpeedTime = absstart;

					// Each info line is written as a "!" annotation stamped with the first
					// telegram's time, which ReadPlayData skips on reading.
					if (!String.IsNullOrEmpty(log.Info))
					{
						var info = log.Info.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
						telegram = FindTelegram(0);
						DateTime dt2 = new DateTime(telegram.Entries[0].Time);
						foreach (var l in info)
						{
							sw.Write($"{dt2:yyyy-MM-dd HH\\:mm\\:ss\\.fff}:  ! ");
							sw.WriteLine(l);
						}
					}

					// i always points at the first byte of the next telegram, good or bad, because
					// FindTelegram returns bad runs as telegrams too.
					int i = 0;
					while (i < log.Count)
					{
						telegram = FindTelegram(i);
						if (telegram == null)
							break;

						StringBuilder sb = new StringBuilder();
						StringBuilder sbComment = new StringBuilder();

						DateTime dt = new DateTime(telegram.Entries[0].Time);
						sb.Append($"{dt:yyyy-MM-dd HH\\:mm\\:ss\\.fff}:  ");

						StringBuilder sbHex = new StringBuilder();

						foreach (var le in telegram.Entries)
						{
							// converted to string hex values
							sbHex.Append($"{le.Data:X2} ");
						}

						// A run of bytes that did not start a valid frame is exported with a
						// leading marker so it stays visible in the raw report.
						if (telegram.IsBad)
						{
							sb.Append("! Invalid Data: ");
						}

						string text = sbHex.ToString();
						sb.Append(text);

						sbComment.Clear();
						// Offset 12 is the fifth byte, e.g. "00 05 BF 7A 41 ..." gives "Door 41".
						if (text.StartsWith("00 05 BF 7A "))
						{
							sbComment.Append("Door " + text.Substring(12, 2));
						}

						if (text.StartsWith("D0 07 BF 5B ") || text.StartsWith("D0 08 BF 5B "))
						{
							// Offset 12 alone is the high nibble of the fifth byte and offset 13
							// its low nibble, which is printed as Light.
							if (text.Substring(12, 1) == "2")
							{
								// link
								sbComment.Append("Indicator Left");
								long ptime = telegram.Entries.First().Time;
								double sinceLeft = TimeSpan.FromTicks(ptime - lastLeftIndicatorTime).TotalMilliseconds;
								double sinceRight = TimeSpan.FromTicks(ptime - lastRightIndicatorTime).TotalMilliseconds;
								double sinceOff = TimeSpan.FromTicks(ptime - lastIndicatorOffTime).TotalMilliseconds;
								// sinceAny is the time since the most recent indicator telegram of
								// any of the three kinds.
								double sinceAny = Math.Min(sinceOff, Math.Min(sinceLeft, sinceRight));
								sbComment.Append($" Light:{text.Substring(13, 1)}   a:{sinceAny} ms   l:{sinceLeft} ms   o:{sinceOff} ms");
								lastLeftIndicatorTime = ptime;
							}
							if (text.Substring(12, 1) == "4")
							{
								// rechts
								sbComment.Append("Indicator Right");
								long ptime = telegram.Entries.First().Time;
								double sinceLeft = TimeSpan.FromTicks(ptime - lastLeftIndicatorTime).TotalMilliseconds;
								double sinceRight = TimeSpan.FromTicks(ptime - lastRightIndicatorTime).TotalMilliseconds;
								double sinceOff = TimeSpan.FromTicks(ptime - lastIndicatorOffTime).TotalMilliseconds;
								double sinceAny = Math.Min(sinceOff, Math.Min(sinceLeft, sinceRight));
								sbComment.Append($" Light:{text.Substring(13, 1)}   a:{sinceAny} ms   r:{sinceRight} ms   o:{sinceOff} ms");
								lastRightIndicatorTime = ptime;
							}
							if (text.Substring(12, 1) == "0")
							{
								// ohne
								sbComment.Append("Indicator OFF");
								long ptime = telegram.Entries.First().Time;
								double sinceLeft = TimeSpan.FromTicks(ptime - lastLeftIndicatorTime).TotalMilliseconds;
								double sinceRight = TimeSpan.FromTicks(ptime - lastRightIndicatorTime).TotalMilliseconds;
								double sinceOff = TimeSpan.FromTicks(ptime - lastIndicatorOffTime).TotalMilliseconds;
								double sinceAny = Math.Min(sinceOff, Math.Min(sinceLeft, sinceRight));
								sbComment.Append($" Light:{text.Substring(13, 1)}   a:{sinceAny} ms   l:{sinceLeft} ms   r:{sinceRight} ms");
								lastIndicatorOffTime = ptime;
							}

						}

						// DecodeLCMMessage lists one flag name per line; the lines are joined with
						// " | " to keep the annotation on one report line.
						if (text.StartsWith("3F 0F D0 0C ") || text.StartsWith("3F 12 D0 0C "))
						{
							sbComment.Append("* " + DecodeLCMMessage(telegram.Entries).TrimEnd('\r', '\n').Replace("\r\n", " | "));

							long ptime = telegram.Entries.First().Time;
							double sinceLeft = TimeSpan.FromTicks(ptime - lastLeftIndicatorTime).TotalMilliseconds;
							double sinceRight = TimeSpan.FromTicks(ptime - lastRightIndicatorTime).TotalMilliseconds;
							double sinceOff = TimeSpan.FromTicks(ptime - lastIndicatorOffTime).TotalMilliseconds;
							double sinceAny = Math.Min(sinceOff, Math.Min(sinceLeft, sinceRight));

							sbComment.Append($" | {sinceAny} ms");
						}

						// The high nibble of the fifth byte selects the button text; other values
						// add nothing.
						if (text.StartsWith("00 04 BF 72 "))
						{
							if (text.Substring(12, 1) == "1")
								sbComment.Append("Remote Lock");
							if (text.Substring(12, 1) == "2")
								sbComment.Append("Remote Unlock");
							if (text.Substring(12, 1) == "0")
								sbComment.Append("Remote No Button");
						}

						if (text.StartsWith("80 04 BF "))
						{
							sbComment.Append("Ignition: ");
							sbComment.Append(text.Substring(12, 2));
						}

						// The fifth byte times two, e.g. 0x2D = 45 gives 90, followed by the time
						// since the previous speed telegram.
						if (text.StartsWith("80 05 BF 18 "))
						{
							sbComment.Append("Speed: ");
							int v = -1;
							// TryParse sets v to 0 when parsing fails, so the initial -1 is never
							// printed.
							int.TryParse(text.Substring(12, 2), System.Globalization.NumberStyles.HexNumber, null, out v);
							sbComment.Append((v * 2).ToString());

							long ptime = telegram.Entries.First().Time;
							double sinceLastSpeed = TimeSpan.FromTicks(ptime - lastSpeedTime).TotalMilliseconds;
							sbComment.Append($"    {sinceLastSpeed} ms");
							lastSpeedTime = ptime;
						}

						if (text.StartsWith("3F 03 D0 9F 73"))
						{
							sbComment.Append("**** DIAG OFF ****");
						}

						// Telegrams from source AB; offset 9 is the fourth byte, the command code,
						// which the switch names.
						if (text.StartsWith("AB "))
						{
							if (text.StartsWith("AA 0B AB 41"))
							{
								sbComment.Append("Read Light Data");
							}
							else if (text.StartsWith("AA 03 AB "))
							{
								// debug message: AA-04-AB-20-05
								int v = -1;
								int.TryParse(text.Substring(9, 2), System.Globalization.NumberStyles.HexNumber, null, out v);
								v = v & 0x7F;
								sbComment.Append($"DEBUG: {v:X2}");
							}
							else if (text.StartsWith("AB 0B AA 40"))
							{
								sbComment.Append("Write Light Data");
							}
							else
							{
								var command = text.Substring(9, 2);
								sbComment.Append("Radio -> Module ");
								switch (command)
								{
									case "07":
										sbComment.Append("Store Car Configuration");
										break;
									case "08":
										sbComment.Append("Read Car Configuration");
										break;
									case "0A":
										sbComment.Append("Set Green Wire State");
										break;
									case "20":
										sbComment.Append("Set GPS Position");
										break;
									case "21":
										sbComment.Append("Get Daytime Data");
										break;
									case "2C":
										sbComment.Append("Set Daytime Data");
										break;
									case "30":
										sbComment.Append("Store Heater/Vent Timer");
										break;
									case "31":
										sbComment.Append("Read Heater/Vent Timer");
										break;
									case "40":
										sbComment.Append("Store Light Data");
										break;
									case "41":
										sbComment.Append("Read Light Data");
										break;
									case "E0":
										sbComment.Append("Status Request");
										break;
									case "EC":
										sbComment.Append("Counter Request");
										break;
									case "E1":
										sbComment.Append("Status Clear Request");
										break;
									case "E2":
										sbComment.Append("Set Time Request");
										break;
									case "D0":
										sbComment.Append("Store Coming / Leaving Home Light Sequence Entry");
										break;
									case "D1":
										sbComment.Append("Read Coming / Leaving Sequence");
										break;
									default:
										break;
								}
							}
						}

						// Telegrams from source AA get the command byte printed without a name.
						if (text.StartsWith("AA "))
						{
							sbComment.Append("Module -> Radio  " + text.Substring(9, 2));
						}

						if (sbComment.Length > 0)
						{
							// Padding to 80 columns lines up the "!" annotations; ReadPlayData
							// cuts at this "!" when reading the file back.
							string s = sb.ToString().TrimEnd().PadRight(80) + "! " + sbComment.ToString().TrimEnd();
							swf.WriteLine(s);	// only my telegrams
							swfa.WriteLine(s);	// all readable data
						}
						else
							swfa.WriteLine(sb.ToString().TrimEnd());
						sw.WriteLine(sb.ToString().TrimEnd());

						// Bad runs are skipped by their length too, so every byte is exported
						// exactly once.
						i += telegram.Count;
					}
				}

				string result = "Logfile\r\n'" + fs.Name + "'\r\n";
				result += "exported OK!";
				MessageBox.Show(result, "Success", MessageBoxButton.OK, MessageBoxImage.Information);
			}
		}

		/// <summary>
		/// Find Telegram starting with index
		/// </summary>
		private Telegram FindTelegram(int index)
		{
			// Returns the telegram starting at index, or, if bytes there do not start a
			// checksum-valid frame, the run of such bytes up to the next valid frame as an IsBad
			// telegram. Returns null for an empty log or when the data ends before a complete
			// frame.
			var size = log.Entries.Count;
			var entries = log.Entries;

			// Collects bytes skipped while searching; it is returned before the valid frame that
			// ends the run.
			var bad = new Telegram() { IsBad = true };
			if (size == 0)
				return null;
			try
			{
				while (true)
				{
					int i = index;
					// Frame layout: source, length, then length bytes ending in the checksum.
					byte chk = entries[i++].Data;
					byte count = entries[i++].Data;
					// A length outside 3..42 cannot start a frame, so this byte is added to the
					// bad run.
					if (count >= 3 && count <= 42)
					{
						// XOR of source, length and all following bytes including the checksum is
						// zero for a valid frame; e.g. 80 04 BF 11 00 needs a final 2A, because
						// 80^04^BF^11^00 = 2A.
						chk ^= count;
						for (int j = 0; j < count; j++)
						{
							// A frame that runs past the end is incomplete, so the search stops
							// there.
							if (i >= size)
								return null;
							chk ^= entries[i++].Data;
						}

						if (chk == 0x00)
						{
							// Returning the bad run first makes the caller advance past it and
							// find this same valid frame on its next call.
							if (bad.Entries.Count > 0)
								return bad;

							Telegram result = new Telegram();

							// The frame spans length + 2 bytes: source, length byte and the length
							// bytes after it.
							for (int j = index; j <= index + count + 1; j++)
							{
								result.Entries.Add(entries[j]);
							}
							return result;
						}
					}

					// Indexing beyond the end throws, which the catch turns into null; a bad run
					// that reaches the end of the log is therefore dropped.
					bad.Entries.Add(entries[index]);
					index++;
				}
			}
			catch (Exception)
			{
				// reached end of file
				return null;
			}
		}

		/// <summary>
		/// Reads an exported report and writes the intervals between consecutive speed telegrams to
		/// the debug output.
		/// </summary>
		private void btnPlay_Click(object sender, RoutedEventArgs e)
		{
			var fileDialog = new OpenFileDialog();
			fileDialog.Filter = "Log files (*.log)|*.log|All files (*.*)|*.*";
			if (fileDialog.ShowDialog() != true)
			{
				return;
			}

			var fileName = fileDialog.FileName;
			var data = ReadPlayData(fileName);
			if (data == null)
				return;

			var telegrams = new List<PlayEntry>();

			foreach (var pe in data)
			{
				// Speed telegrams start with 80 05 BF 18, the same header ExportLog annotates as
				// Speed.
				if ((pe.Data[0] == 0x80) && (pe.Data[1] == 0x05) && (pe.Data[2] == 0xBF) && (pe.Data[3] == 0x18))
				{
					telegrams.Add(pe);
				}
			}

			if (telegrams.Count == 0)
				return;

			var last = telegrams[0].Time;
			for (int i = 1; i < telegrams.Count;i++)
			{
				TimeSpan diff = telegrams[i].Time - last;
				// Intervals over 3000 ms are flagged as gaps before each interval is printed.
				if (diff.TotalMilliseconds > 3000)
				{
					Debug.WriteLine($"Speed gap: {diff}ms");
				}
				Debug.WriteLine(diff.TotalMilliseconds.ToString("0.0"));
				last = telegrams[i].Time;
			}
		}

		/// <summary>
		/// Sends command EF with the mode byte and reports whether the expected 6-byte answer
		/// arrived within 300 ms.
		/// </summary>
		private bool SetTestMode(byte mode)
		{
			byte[] buffer = { 0xAB, 0x00, 0xAA, 0xEF, 0x00 };
			bool answer = false;

			buffer[4] = mode;
			var pattern = new byte[] { 0xAA, 0x04, 0xAB, 0x02, 0x00, 0x07 };

			int index = WriteAndGetIndexOfAnswer(buffer, pattern, 300);
			answer = (index >= 0);

			Debug.WriteLine("SetTestMode " + (answer ? "OK" : "NOT OK!!!"));
			return answer;
		}

		/// <summary>
		/// Asks the module for its status and formats clock, temperature, chip serial, version and
		/// IBUS line state; returns an error text when the port is not open or no answer arrives.
		/// </summary>
		private string ShowStatus()
		{
			if ((_usbPort == null) || !_usbPort.IsOpen)
			{
				return "ERROR: USB port not open!";
			}

			// Byte 1 is replaced by SendTelegram with the real length, and a checksum byte is
			// appended.
			byte[] request = { 0xAB, 0x03, 0xAA, 0xE0, 0xE2 };
			// Reply header: source AA, length 0x19 = 25, destination AB, command E0.
			var pattern = new byte[] { 0xAA, 0x19, 0xAB, 0xE0 };

			int index = WriteAndGetIndexOfAnswer(request, pattern);
			string info = "";
			if (index >= 0)
			{
				// 00 00 01 10 36 73 26 0C D2 43
				List<byte> data = new List<byte>();
				// The payload starts after the 4-byte header and is read sequentially with index.
				data.AddRange(_usbreceivebuf.GetRange(index + 4, _usbreceivebuf.Count - index - 4));

				index = 0;
				// Big-endian seconds since 1970, in UTC.
				ulong time = data[index++] * 0x1000000UL + data[index++] * 0x10000UL + data[index++] * 0x100UL + data[index++];
				DateTime dt = new DateTime(1970, 1, 1).AddSeconds(time);
				DateTime dt2 = DateTime.UtcNow;
				// A module clock more than 5 seconds away from the PC's UTC time is reported as an
				// error.
				double diff = (dt - dt2).TotalMilliseconds;
				if (Math.Abs(diff) > 5000)
					info += $"ERROR: Time differs by {diff} ms. Got {dt.ToLocalTime()}";
				else
					info += $"Time = {dt.ToLocalTime()}";

				// Big-endian value in quarter degrees, e.g. 0x00 0x64 = 100 gives 25.
				double temp = (data[index++] * 256 + data[index++])/4.0;
				info += $"\r\nTemperature = {temp}";

				string serial = string.Empty;
				// Ten bytes printed as spaced hex.
				for (int i = 0; i < 10; i++)
					serial += $"{data[index++]:X2} ";
				serial = serial.Trim();

				info += $"\r\nVersion = {data[index++]}";
				info += $".{data[index++]}";
				info += $".{data[index++]}";
				info += $".{data[index++]}";

				string state = string.Empty;
				byte state1 = data[index++];
				byte state2 = data[index++];

				info += "\r\nChipSerial = "; info += serial;

				// The first state byte maps to a text, unknown values are shown as they are; the
				// second is printed as hex.
				switch (state1)
				{
					case 0:
						state = "OK";
						break;
					case 1:
						state = "Not connected!";
						break;
					case 2:
						state = "Connected to ground";
						break;
					case 3:
						state = "No 12V";
						break;
					default:
						state = $"UNKNOWN: '{state1}'";
						break;
				}

				info += "\r\nIBUS status = " + state;
				info += $"\r\nLastRemoteByte = {state2:X2}";
			}
			else
			{
				info += $"ERROR: received:{_usbreceivebuf.Count} expected: {request.Length + 35}";
			}
			info += "\r\n";

			Debug.Write(info);
			DoEvents();
			return info;
		}

		/// <summary>
		/// Reads the stored car configuration and formats the model bytes, the switching window and
		/// five extra bytes.
		/// </summary>
		private string ShowCarModel()
		{
			if ((_usbPort == null) || !_usbPort.IsOpen)
			{
				return "ERROR: USB port not open!";
			}

			// read complete car config
			byte[] request = { 0xAB, 0x03, 0xAA, 0x08, 0x0A };
			// Reply header: source AA, length 0x0F = 15, destination AB, command 08.
			var pattern = new byte[] { 0xAA, 0x0F, 0xAB, 0x08 };

			int index = WriteAndGetIndexOfAnswer(request, pattern);
			string info = "";
			if (index >= 0)
			{
				// 00 07 DF 07 07 00 1E 00 78 02 1E 05 
				List<byte> data = new List<byte>();
				data.AddRange(_usbreceivebuf.GetRange(index + 4, _usbreceivebuf.Count - index - 4));

				index = 0;
				info += $"CarModel = {data[0]:X2} {data[1]:X2} {data[2]:X2}";

				DateTime now = DateTime.Now;

				// An hour byte above 25 means always off, exactly 25 means always on; otherwise it
				// is a UTC start time.
				if (data[3] > 25)
				{
					info += "\r\nAlways Off";
				}
				else if (data[3] > 24)
				{
					info += "\r\nAlways On";
				}
				else
				{
					// compute local time
					DateTime dt2 = new DateTime(now.Year, now.Month, now.Day, data[3], data[4], 0, DateTimeKind.Utc).ToLocalTime();
					// Start hour and minute are taken as UTC today and shown in local time; bytes
					// 5 and 6 are a big-endian duration in minutes, e.g. 6, 30, 0x00, 0x78 means
					// 06:30 UTC for 120 minutes.
					int duration = data[5] * 256 + data[6];
					DateTime end = dt2.AddMinutes(duration);
					info += $"\r\nStart= {dt2.Hour:00}:{dt2.Minute:00}  End= {end.Hour:00}:{end.Minute:00}  Duration={duration}";

					// The same two bytes are also read as an hour and minute; values that are not
					// valid times, such as a minute byte of 0x78 = 120, throw and the extra text
					// is skipped.
					try
					{
						// ... and the silly old part 2012
						end = new DateTime(now.Year, now.Month, now.Day, data[5], data[6], 0, DateTimeKind.Utc).ToLocalTime();
						info += $"  OldEndTime= {end.Hour:00}:{end.Minute:00}";
					}
					catch { }
				}

				info += $"\r\nExtra = {data[7]:X2} {data[8]:X2} {data[9]:X2} {data[10]:X2} {data[11]:X2} ";
			}
			else
			{
				info += $"ERROR: received:{_usbreceivebuf.Count} expected: {request.Length + 35}";
			}
			info += "\r\n";

			Debug.Write(info);
			DoEvents();
			return info;
		}


		/// <summary>
		/// Sends the current UTC time to the module as big-endian seconds since 1970; no answer is
		/// awaited.
		/// </summary>
		private void SetTime()
		{
			DateTime dt = DateTime.UtcNow;
			byte[] request = { 0xAB, 0x00, 0xAA, 0xE2, 0x00, 0x00, 0x00, 0x00 };

			// The cast to uint holds seconds since 1970 until early 2106.
			uint time = (uint)(dt - new DateTime(1970, 1, 1)).TotalSeconds;

			// Lowest byte goes last, e.g. 0x12345678 gives bytes 12 34 56 78 in request positions
			// 4 to 7.
			request[7] = (byte)time;
			time = time >> 8;
			request[6] = (byte)time;
			time = time >> 8;
			request[5] = (byte)time;
			time = time >> 8;
			request[4] = (byte)time;

			SendTelegram(_usbPort, request);
		}

		/// <summary>
		/// Reads two light sequence tables, selected by 0x10 and 0x20, entry by entry until an
		/// entry starting with 0xFF or a missing answer ends each table.
		/// </summary>
		private string DumpLightSequences()
		{
			string result = "";
			// b takes 0x10 and 0x20; adding 16 again gives 0x30, which ends the loop.
			for (byte b = 0x10; b <= 0x20; b += 16)
			{
				if (b == 0x10)
					result += "CH:\r\n";
				else result += "LH:\r\n";
				byte[] request = { 0xAB, 0x03, 0xAA, 0xD1, 0x10, 0x00 };
				var pattern = new byte[] { 0xAA, 0x08, 0xAB, 0xD1 };
				// Byte 4 selects the table, byte 5 the entry number, which counts up from 0.
				request[4] = b;

				byte index = 0;
				int pos = -1;
				byte[] bt = new byte[5];

				do
				{
					request[5] = index++;
					pos = WriteAndGetIndexOfAnswer(request, pattern);
					if (pos >= 0)
					{
						Array.Copy(_usbreceivebuf.ToArray(), pos + 4, bt, 0, bt.Length);

						// The last three payload bytes are printed as hex; the first two are a
						// big-endian duration in 100 ms steps, e.g. 00 05 gives 500 ms.
						string s = BitConverter.ToString(bt, 2, 3).Replace('-', ' ');
						// An entry starting with 0xFF ends the table and is not printed.
						if( bt[0] != 0xFF)
							result += $"{s}   {(bt[0] * 256 + bt[1]) * 100}ms\r\n";
					}
					else
					{
						result += "Did not receive answer\r\n";
					}
				} while ((pos >= 0) && (bt[0] != 0xFF)) ;
			}
			return result;
		}

		/// <summary>
		/// Reads the eight timers, numbers 0 to 7, one request each; a missing answer adds an error
		/// line but does not stop the loop.
		/// </summary>
		private string DumpTimers()
		{
			string result = "";
			for (byte n = 0; n < 8; n++)
			{
				byte[] request = { 0xAB, 0x04, 0xAA, 0x31, 0x00 };
				var pattern = new byte[] { 0xAA, 0x09, 0xAB, 0x31 };
				request[4] = n;

				int pos = WriteAndGetIndexOfAnswer(request, pattern);
				if (pos >= 0)
				{
					byte[] bt = new byte[6];
					// Payload: timer number, start hour, start minute, duration in minutes,
					// weekday mask, flags.
					Array.Copy(_usbreceivebuf.ToArray(), pos + 4, bt, 0, bt.Length);

					DateTime dt = DateTime.UtcNow;
					// Start hour and minute are stored as today's time. No DateTimeKind is set,
					// so it stays Unspecified and ToLocalTime treats it as UTC.
					DateTime startTime = new DateTime(dt.Year, dt.Month, dt.Day, bt[1], bt[2], 0).ToLocalTime();

					string s = "";
					// Bit 2 to bit 7 are Monday to Saturday, bit 1 Sunday, bit 0 repeat; e.g. 0x05
					// gives "MO REPEAT".
					if ((bt[4] & 0x04) != 0) s += "MO ";
					if ((bt[4] & 0x08) != 0) s += "TU ";
					if ((bt[4] & 0x10) != 0) s += "WE ";
					if ((bt[4] & 0x20) != 0) s += "TH ";
					if ((bt[4] & 0x40) != 0) s += "FR ";
					if ((bt[4] & 0x80) != 0) s += "SA ";
					if ((bt[4] & 0x02) != 0) s += "SU ";
					if ((bt[4] & 0x01) != 0) s += "REPEAT ";
					s = s.Trim();

					result += $"Timer{bt[0]}  StartTime: {startTime.Hour:00}:{startTime.Minute:00}  Duration: {bt[3]:00}min  Days: {s}  Flags:{bt[5]:X2}\r\n";
				}
				else
				{
					result += "Did not receive answer\r\n";
				}
			}
			return result;
		}

		/// <summary>
		/// Reads the stored position and delays; returns an empty string when no answer arrives.
		/// </summary>
		private string GetGPSData()
		{
			string result = "";
			byte[] request = { 0xAB, 0x00, 0xAA, 0x21 };
			var pattern = new byte[] { 0xAA, 0x0E, 0xAB, 0x21 };

			int pos = WriteAndGetIndexOfAnswer(request, pattern);
			if (pos >= 0)
			{
				var data = _usbreceivebuf.ToArray();

				// Two 4-byte floats read in the machine's byte order, which BitConverter uses.
				float lat = BitConverter.ToSingle(data, pos + 4);
				float lon = BitConverter.ToSingle(data, pos + 8);
				byte mode = data[pos + 12];
				// The delays are signed bytes, so values above 127 appear as negatives.
				sbyte startDelay = (sbyte)data[pos + 13];
				sbyte endDelay = (sbyte)data[pos + 14];

				result += $"Latitude = {lat}  Longitude = {lon}  Mode = {mode}  StartDelay = {startDelay}  EndDelay = {endDelay}\r\n";
			}
			return result;
		}

		/// <summary>
		/// Reads five light setting bytes; returns an empty string when no answer arrives.
		/// </summary>
		private string GetLightData()
		{
			string result = "";
			byte[] request = { 0xAB, 0x00, 0xAA, 0x41 };
			var pattern = new byte[] { 0xAA, 0x0B, 0xAB, 0x41 };

			int pos = WriteAndGetIndexOfAnswer(request, pattern);
			if (pos >= 0)
			{
				string blinkcount = _usbreceivebuf[pos + 4].ToString();
				// 0 - v-blb + Unlock is off
				// 1 - v-blb blinks 2 times on unlock
				string cornering = _usbreceivebuf[pos + 5].ToString("X2");

				// The delay byte is in 20 ms steps, e.g. 25 gives 500 ms.
				string delay = (_usbreceivebuf[pos + 6] * 20).ToString();
				string drl = _usbreceivebuf[pos + 7].ToString("X2");
				string light = _usbreceivebuf[pos + 8].ToString();

				result += "Blink Count = " + blinkcount + "  Cornering = 0x" + cornering + "  Delay = " + delay + "ms  DRL = 0x" + drl + "  HighwayLight = " + light + "km/h\r\n";
			}
			return result;
		}

		/// <summary>
		/// Writes the module info to infoFileName; nothing happens if the port cannot be opened.
		/// </summary>
		private void btnConfig_Click(object sender, RoutedEventArgs e)
		{
			if (OpenPort()) GetInfo(false);
		}

		/// <summary>
		/// Runs all module queries one after another and joins their texts; unless silent, it also
		/// writes the result to infoFileName and shows where. Buttons are disabled meanwhile
		/// because each query pumps the dispatcher.
		/// </summary>
		private string GetInfo(bool silent = false)
		{
			var last = Cursor;
			Cursor = Cursors.Wait;
			btnStartStop.IsEnabled = btnExport.IsEnabled = btnPlay.IsEnabled = cbPort.IsEnabled = false;
			// Lets the wait cursor and disabled buttons be drawn before the blocking queries
			// start.
			DoEvents();
			// Reuses an already open port, as during recording.
			OpenPort();

			// Sequential on purpose: each query clears the shared receive buffer, so their answers
			// must not overlap.
			var status = ShowStatus();
			var carModel = ShowCarModel();
			var gps = GetGPSData();
			var lightSequences = DumpLightSequences();
			var timers = DumpTimers();
			var lightData = GetLightData();
			// Parts are joined in a different order than they were fetched: car model before
			// status, and light sequences before GPS.
			var res = "IBUS Logger " + Version + "\r\n" + carModel + status + lightSequences + gps + timers + lightData;

			if (!silent)
			{
				File.WriteAllText(infoFileName, res);
				var fi = new FileInfo(infoFileName);
				MessageBox.Show("Info saved to:\r\n'" + fi.FullName + "'\r\n", "Module Info saved", MessageBoxButton.OK, MessageBoxImage.Information);
			}

			btnStartStop.IsEnabled = btnExport.IsEnabled = btnPlay.IsEnabled = cbPort.IsEnabled = true;
			Cursor = last;
			return res;
		}

		/// <summary>
		/// Appends an XOR checksum and overwrites byte 1 with the count of bytes after it; e.g. AB
		/// 00 AA 21 is sent as AB 03 AA 21 23, because AB^03^AA^21 = 23.
		/// </summary>
		private void SendTelegram(SerialPort port, byte[] buffer)
		{
			if (port == null)
				return;

			// One byte longer than the request, for the checksum.
			byte[] frame = new byte[buffer.Length + 1];
			Array.Copy(buffer, frame, buffer.Length);

			// add size at pos 1
			frame[1] = (byte)(buffer.Length - 1);

			// The XOR covers the already corrected length byte, so the XOR of the whole frame is
			// zero, the rule FindTelegram and UsbChk check.
			byte chk = 0;
			for (int i = 0; i < buffer.Length; i++)
				chk ^= frame[i];
			frame[buffer.Length] = chk;

			_usbPort.Write(frame, 0, frame.Length);
		}

		/// <summary>
		/// Returns the index in _usbreceivebuf where a checksum-valid frame starting with the
		/// answer header begins, or -1 when none appears within timeout milliseconds.
		/// </summary>
		private int WriteAndGetIndexOfAnswer(byte[] message, byte[] answer, long timeout = 200)
		{
			// The buffer is cleared before sending, so the returned index points into the answer
			// to this request only.
			_usbreceivebuf.Clear();
			SendTelegram(_usbPort, message);
			_usbPort.BaseStream.Flush();
			var sw = Stopwatch.StartNew();
			// Busy wait on the calling thread; DoEvents keeps the window responsive while bytes
			// arrive.
			while(sw.ElapsedMilliseconds < timeout)
			{
				DoEvents();
				// No scan until the buffer holds at least as many bytes as the request and the
				// answer header together.
				if (_usbreceivebuf.Count < message.Length + answer.Length) continue;
				var index = IndexOfAnswer(answer);
				// A matching header whose frame is not yet complete fails UsbChk and is searched
				// again on the next pass.
				if ((index >= 0) && (UsbChk(index)))
				{
					return index;
				}
			}
			return -1;
		}


		/// <summary>
		/// This is a plain forward scan. On a mismatch the current byte is tested again as the
		/// pattern's first byte, which no answer pattern repeats.
		/// </summary>
		private int IndexOfAnswer(byte[] pattern, int offset = 0)
		{
			// i counts matched pattern bytes; e.g. with pattern AA 19 AB E0 found in buffer
			// positions 6 to 9, the match completes at j = 9 and 6 is returned.
			int i = 0;
			for (int j = offset; j < _usbreceivebuf.Count; j++)
			{
				if (_usbreceivebuf[j] == pattern[i])
					i++;
				else
				{
					// not matching, reset to start
					i = (_usbreceivebuf[j] == pattern[0]) ? 1 : 0;
				}
				if (pattern.Length == i)  // index of first char
				{
					return j - pattern.Length + 1;
				}
			}

			return -1;
		}

		/// <summary>
		/// Turns the lamp bit fields of a 3F ?? D0 0C telegram into one name per line; length bytes
		/// 0x0F and 0x12 use different bit positions, and any other telegram yields null.
		/// </summary>
		private string DecodeLCMMessage(List<LogEntry> msg)
		{
			if ((msg[0].Data == 0x3F) && (msg[2].Data == 0xD0) && (msg[3].Data == 0x0C))
			{
				StringBuilder sb = new StringBuilder();
				// The shorter layout reads bytes 6 and 8 to 12.
				if (msg[1].Data == 0x0F)
				{
					if ((msg[11].Data & 0x40) != 0)
						sb.AppendLine("BLK_LV");
					if ((msg[10].Data & 0x40) != 0)
						sb.AppendLine("BLK_RV");
					if ((msg[10].Data & 0x80) != 0)
						sb.AppendLine("BLK_LH");
					if ((msg[11].Data & 0x02) != 0)
						sb.AppendLine("BLK_RH");
					if ((msg[9].Data & 0x01) != 0)
						sb.AppendLine("SL V L");
					if ((msg[10].Data & 0x20) != 0)
						sb.AppendLine("SL V R");
					if ((((msg[10].Data & 0x08) != 0) && ((msg[9].Data & 0x02) != 0)))
						sb.AppendLine("SL H L");
					if ((((msg[11].Data & 0x08) != 0) && ((msg[11].Data & 0x08) != 0)))
						sb.AppendLine("SL H R");
					if ((msg[8].Data & 0x40) != 0)
						sb.AppendLine("FL L");
					if ((msg[8].Data & 0x20) != 0)
						sb.AppendLine("FL R");
					if ((msg[9].Data & 0x10) != 0)
						sb.AppendLine("AL L");
					if ((msg[9].Data & 0x20) != 0)
						sb.AppendLine("AL R");
					if ((msg[11].Data & 0x04) != 0)
						sb.AppendLine("NSL L");
					if ((msg[9].Data & 0x80) != 0)
						sb.AppendLine("NSL R");
					if ((msg[8].Data & 0x08) != 0)
						sb.AppendLine("BRK L");
					if ((msg[8].Data & 0x10) != 0)
						sb.AppendLine("BRK R");
					if ((msg[10].Data & 0x10) != 0)
						sb.AppendLine("BL M");
					if ((msg[9].Data & 0x08) != 0)
						sb.AppendLine("RFL L");
					if ((msg[11].Data & 0x80) != 0)
						sb.AppendLine("RFL R");
					if ((msg[12].Data & 0x02) != 0)
						sb.AppendLine("Ambient");
					if ((((msg[8].Data & 0x04) != 0) && ((msg[10].Data & 0x04) != 0)))
						sb.AppendLine("KZ");
					if ((msg[9].Data & 0x04) != 0)
						sb.AppendLine("Nebel L");
					if ((msg[9].Data & 0x40) != 0)
						sb.AppendLine("Nebel R");
					if ((msg[6].Data & 0x80) != 0) sb.AppendLine("Turn L");
					if ((msg[6].Data & 0x40) != 0) sb.AppendLine("Turn R");
					return sb.ToString();
				}

				// The longer layout reads bytes 7 to 10 and 12, and matches turn signals by exact
				// byte values instead of single bits.
				if (msg[1].Data == 0x12)
				{
					if (msg[7].Data == 0x50) sb.AppendLine("Turn L");
					if (msg[7].Data == 0x80) sb.AppendLine("Turn R");

					if ((msg[10].Data & 0x01) != 0)
						sb.AppendLine("Nebel B");
					if ((msg[8].Data & 0x20) != 0)
						sb.AppendLine("BLK_LV");
					if ((msg[10].Data & 0x40) != 0)
						sb.AppendLine("BLK_RV");
					if ((msg[10].Data & 0x20) != 0)
						sb.AppendLine("BLK_LH");
					if ((msg[10].Data & 0x80) != 0)
						sb.AppendLine("BLK_RH");
					if ((msg[9].Data & 0x08) != 0)
						sb.AppendLine("SL V L");
					if ((msg[8].Data & 0x02) != 0)
						sb.AppendLine("SL V R");
					if ((((msg[8].Data & 0x04) != 0) && ((msg[9].Data & 0x40) != 0)))
						sb.AppendLine("SL H L");
					if ((((msg[9].Data & 0x81) != 0) && ((msg[10].Data & 0x08) != 0)))
						sb.AppendLine("SL H R");
					if ((msg[9].Data & 0x10) != 0)
						sb.AppendLine("FL L");
					if ((msg[9].Data & 0x20) != 0)
						sb.AppendLine("FL R");
					if ((msg[9].Data & 0x04) != 0)
						sb.AppendLine("AL L");
					if ((msg[9].Data & 0x02) != 0)
						sb.AppendLine("AL R");
					if ((msg[10].Data & 0x10) != 0)
						sb.AppendLine("NSL B");
					if ((msg[8].Data & 0x08) != 0)
						sb.AppendLine("BRK L");
					if ((msg[8].Data & 0x10) != 0)
						sb.AppendLine("BRK R");
					if ((msg[8].Data & 0x01) != 0)
						sb.AppendLine("BL M");
					if ((msg[12].Data & 0x02) != 0)
						sb.AppendLine("Ambient");

					return sb.ToString();
				}
			}
			return null;
		}

		/// <summary>
		/// Checks the XOR of the frame starting at index and returns false while the frame is still
		/// incomplete in the buffer.
		/// </summary>
		private bool UsbChk(int index)
		{
			if (index < 0)
				return false;

			byte cs = 0;
			// Bytes index .. index + length + 1 are XORed: source, length, then length bytes
			// including the checksum. If the buffer ends early, the frame is not complete yet.
			int size = _usbreceivebuf[index + 1] + 1;
			// E.g. a length byte of 3 gives size 4, so five bytes are XORed: source, length and
			// three more.
			for (int i = 0; i <= size; i++)
			{
				if (index + i >= _usbreceivebuf.Count)
					return false;
				cs ^= _usbreceivebuf[index + i];
			}
			return (cs == 0);
		}

		/// <summary>
		/// Pumps the WPF dispatcher: a synchronous Invoke at Background priority returns only after
		/// the pending higher-priority work, such as input and rendering, has run. Returns false
		/// when there is no Application.
		/// </summary>
		public bool DoEvents()
		{
			var application = Application.Current;
			if (application != null)
			{
				Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
				{
				}));
				return true;
			}
			return false;
		}

		/// <summary>
		/// Converts space-prefixed uppercase hex pairs like " 80 04" into bytes; any malformed
		/// triple makes the result null.
		/// </summary>
		public static byte[] StringToByteArrayFastest(string hex)
		{
			int size = hex.Length / 3;
			// Length is divided by 3, so leftover characters are ignored and a string shorter than
			// 3 gives null.
			byte[] result = (size > 0) ? new byte[size] : null;
			for (int i = 0, j = 0; i < size; i++)
			{
				// Each triple must begin with a space, e.g. " 80 04" has length 6 and gives 0x80,
				// 0x04.
				if (hex[j++] != ' ')
					return null;
				int val = GetHexVal(hex[j++]);
				if (val < 0)
					return null;
				int val2 = GetHexVal(hex[j++]);
				if (val2 < 0)
					return null;

				result[i] = (byte)((val << 4) + val2);
			}
			return result;
		}
		/// <summary>
		/// Accepts only '0' to '9' and uppercase 'A' to 'F'; e.g. 'C' (67) gives 12, and lowercase
		/// letters give -1.
		/// </summary>
		public static int GetHexVal(char hex)
		{
			int val = hex;
			if ((val >= 48) && (val <= 57)) return val - 48; // 0-9
			if ((val >= 65) && (val <= 70)) return val - 55; // A-F
			return -1;
		}

		/// <summary>
		/// A run of consecutive log entries: either one checksum-valid frame or, with IsBad set,
		/// the bytes skipped before the next valid frame.
		/// </summary>
		private class Telegram
		{
			public List<LogEntry> Entries;
			public bool IsBad;

			public Telegram()
			{
				Entries = new List<LogEntry>();
				IsBad = false;
			}

			public int Count
			{
				get { return Entries.Count; }
			}
		}
	}
}
