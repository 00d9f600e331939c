//
// Tornado PowerControl 1.4
// Brighten / Dim the screen at the press of a key
// (useful if it's hard to press the Bight/Dim/Toggle buttons on the edges)
// 1: Toggle       2: Dim      3: Brighten
//
// Optional: Change CPU speed on the application's menu
//

using System;
using System.Drawing;
using System.Reflection;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Windows.Forms;
using System.Security;
using OpenNETCF.Win32;
using OpenNETCF.Diagnostics;
using System.IO;
using System.Threading;

namespace PowerAwareApp {
	/// <summary>
	/// Main form of a Windows CE backlight and CPU-clock controller. A worker thread reads
	/// power-transition messages from a named queue and hands them to the UI thread, which
	/// reapplies the chosen backlight level, reruns the stored clock speed and launches optional
	/// shortcut files from the program folder.
	/// </summary>
	public class Form1 : System.Windows.Forms.Form {
		#region Declarations
		/// <summary>
		/// Sequential layout matches the native process-information record: two handles followed by
		/// two ids, in this order.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public class ProcessInfo {
			public nint hProcess;
			public nint hThread; 
			public int ProcessId; 
			public int ThreadId; 
		} 
		[DllImport("coredll.dll", EntryPoint="CreateProcess", SetLastError=true) ]

		private static extern bool CreateProcess(
			string imageName, 
			string cmdLine, 
			nint lpProcessAttributes, 
			nint lpThreadAttributes, 
			bool boolInheritHandles,
			int dwCreationFlags, 
			nint lpEnvironment, 
			nint lpszCurrentDir, 
			Byte[] si, 
			ProcessInfo pi
			);

		[DllImport("aygshell.dll")]
		static extern void SHNavigateBack();
		
		[DllImport("coredll.dll")]
		public static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, uint dwExtraInfo);

		[DllImport("coredll.dll")]
		public static extern nint FindWindow(string lpClassName, string lpWindowName);

		[DllImport("coredll.dll")]
		public static extern int SetWindowText(nint hWnd, string lpString);
		[DllImport("coredll.dll")]
		private static extern nint GetDesktopWindow();

		[DllImport("coredll.dll")]
		private static extern bool SetForegroundWindow(nint hWnd);

		const uint VK_SHIFT = 16;
		const uint KEYEVENTF_EXTENDEDKEY = 1;
		const uint KEYEVENTF_KEYUP = 2;
		const uint KEYEVENTF_SILENT = 4;
		/// <summary>
		/// Passed as dwDeviceFlags so that Get/SetDevicePower treat their first argument, here
		/// always "BKL1:", as a device name.
		/// </summary>
		const int POWER_NAME = 1;
		/// <summary>
		/// WaitForSingleObject returns this value when the handle is signalled; the worker compares
		/// against it for both the quit event and the queue.
		/// </summary>
		const int WAIT_OBJECT_0 = 0;
		/// <summary>
		/// Function code for EventModify, used in Form1_Closed to signal the quit event.
		/// </summary>
		const int EVENT_SET = 3;
		/// <summary>
		/// Window title that a running instance gives its park window, so a later launch can find
		/// it in Main.
		/// </summary>
		const string alarmGUID = "D6928B16-AB0E-11DA-B012-B622A1EF5492";
		const string appTitle = "Tornado PowerControl";

		#region Powerstate
		/// <summary>
		/// Because of FlagsAttribute, ToString on a combined value lists every set flag, which is
		/// what systemPowerStateFlag shows.
		/// </summary>
		[FlagsAttribute]
			private enum PowerState {
			POWER_STATE_ON =       0x00010000,   // full on: full price!
			POWER_STATE_OFF =      0x00020000,   // device is off but can be resumed or resetted.
			POWER_STATE_CRITICAL = 0x00040000,   // critical off: don't resume without external intervention
			POWER_STATE_BOOT =     0x00080000,   // boot state is set after RESET
			POWER_STATE_IDLE =     0x01000000,   // idle is on: device will resume on user input.
			POWER_STATE_SUSPEND =  0x00200000,   // some devices may differentiate between sleep and suspend, on CEPC they are the same.
			POWER_STATE_RESET =    0x00800000    // device RESET (warc- or cold-boot). 
		};

		/// <summary>
		/// The form uses D0 for full brightness, D3 for dim and backlight-off, D4 for user idle,
		/// and Unspecified when the form closes.
		/// </summary>
		[FlagsAttribute]
			private enum DevicePowerState {
			Unspecified = -1,
			D0 = 0,
			D1 = 1,
			D2 = 2,
			D3 = 3,
			D4 = 4
		};

		/// <summary>
		/// Only PBT_TRANSITION is requested in Form1_Load and tested in WaitThreadProc.
		/// </summary>
		[FlagsAttribute]
			private enum PowerEventType {
			PBT_TRANSITION =        0x00000001,
			PBT_RESUME =            0x00000002,
			PBT_POWERSTATUSCHANGE = 0x00000004,
			PBT_POWERINFOCHANGE =   0x00000008
		};

		/// <summary>
		/// Both Form1_Load and WaitThreadProc open "PowerEventWaitQueue" by name, so their two
		/// handles share one queue.
		/// </summary>
		[DllImport("coredll")]
		private static extern nint CreateMsgQueue(string  Name, MSGQUEUEOPTIONS Options);
        [DllImport("coredll")]
		private static extern bool ReadMsgQueue(nint hMsgQ, byte[] lpBuffer, int cbBufferSize,    out int lpNumberOfBytesRead, int dwTimeout,  out int pdwFlags);
		[DllImport("coredll")]
		private static extern int GetDevicePower(string pvDevice, int dwDeviceFlags,  out DevicePowerState DeviceState);
		[DllImport("coredll.dll", SetLastError=true)]
		private static extern int SetDevicePower(string pvDevice, int dwDeviceFlags, DevicePowerState DeviceState);
		[DllImport("coredll.dll")]
		private static extern int GetSystemPowerState (out byte[] pBuffer, int Length, out PowerState pFlags);
		[DllImport("coredll.dll", SetLastError = true)]
		private static extern int SetSystemPowerState (string psState, PowerState StateFlags, int Options);
		[DllImport("coredll")]
		private static extern nint CreateEvent(int dwReserved1, bool bManualReset, bool bInitialState, string Name);
		[DllImport("coredll")]
		private static extern bool EventModify(nint hEvent, int func);
		[DllImport("coredll")]
		private static extern bool CloseHandle(nint h);
		[DllImport("coredll")]
		private static extern nint RequestPowerNotifications(nint hMsgQ, PowerEventType Flags);
		[DllImport("coredll")]
		private static extern int WaitForSingleObject(nint hHandle, int dwMilliseconds);

		/// <summary>
		/// Five ints make dwSize 20 bytes. The queue holds up to 20 messages of up to 100 bytes
		/// each. A bReadAccess of 0 opens a write handle; the worker sets it to 1 for its read
		/// handle.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		private class MSGQUEUEOPTIONS {
			public int dwSize;
			public int dwFlags;
			public int dwMaxMessages;
			public int cbMaxMessage;
			public int bReadAccess;
			public MSGQUEUEOPTIONS() {
				dwSize = Marshal.SizeOf(typeof(MSGQUEUEOPTIONS));
				dwFlags = 0;
				dwMaxMessages = 20;
				cbMaxMessage = 100;
				bReadAccess = 0;
			}
		}
		
		/// <summary>
		/// Wraps the raw queue message as int32 fields: event type at offset 0, state flags at 4,
		/// the byte length of the state name at 8, and the name bytes from offset 12.
		/// </summary>
		class POWER_BROADCAST {
			private byte[] m_data;
			public POWER_BROADCAST(int size) {
				m_data = new byte[size];
			}
			public byte[] Data {
				get { return m_data; }
			}

			public PowerEventType Message {
				get { return (PowerEventType) BitConverter.ToInt32(m_data, 0); }
			}

			public PowerState Flags {
				get { return (PowerState) BitConverter.ToInt32(m_data, 4); }
			}

			public int Length {
				get { return BitConverter.ToInt32(m_data, 8); }
			}

			/// <summary>
			/// Copies exactly Length bytes after the header. For a state name of "on" in UTF-16,
			/// Length is 4, so bytes 12 to 15 are returned.
			/// </summary>
			public byte[] SystemPowerState {
				get {
					byte[] result = new byte[Length];
                    System.Buffer.BlockCopy(m_data, 12, result, 0, Length);
					return result;
				}
			}
		}
		#endregion

		private MainMenu mainMenu1;
		private static string   appPath = "";
		/// <summary>
		/// Manual-reset event, so once Form1_Closed signals it, every later poll in WaitThreadProc
		/// sees it as set.
		/// </summary>
		private nint m_hEvtQuit;
		private Thread m_th;
		private static string[] cmdArgs;
		private MenuItem menuExit;
		private Label systemPowerStateFlag;
		private Label label3;
		private Label label4;
		private Label appStatus;
		private Label devicePowerStateFlag;
		private Label label9;
		private MenuItem menuItem2;
		private MenuItem menuItem1;
		private MenuItem menuToggle;
		private MenuItem menuItem5;
		private MenuItem menuLowLight;
		private MenuItem menuFullPower;
		private MenuItem menuItem3;
		private MenuItem CPU116;
		private MenuItem CPU132;
		private MenuItem CPU180;
		private MenuItem CPU204;
		private MenuItem CPU228;
		/// <summary>
		/// Static because Main sets it before any form exists, and the registry helpers and
		/// handlers read and change it afterwards.
		/// </summary>
		private static bool lowLight = false;
		private static bool formHide = false;
		private Label cpuSpeed;
		/// <summary>
		/// Written by the worker thread just before Invoke and read by PowerTransitionEventHandler
		/// on the UI thread.
		/// </summary>
		private static PowerState PState;
		private static string PStateS = "";
		/// <summary>
		/// Form1_Closing cancels any close request while this is false.
		/// </summary>
		private static bool timeToExit = false;
		/// <summary>
		/// Set by the menu handlers so the next transition message is passed on even if the flags
		/// and state name have not changed. The worker clears it.
		/// </summary>
		private static bool updateRequested = false;
		#endregion

		private MenuItem menuItem4;				// spaces between separators
		private MenuItem aboutTPC;
		private Label systemPowerStateString;
		private Label label2;
		/// <summary>
		/// Write handle to the shared queue; it receives power notifications and is closed in
		/// Form1_Closed.
		/// </summary>
		private nint m_hQueue;
		private Label tpcDisplayState;
		private Label label5;
        
		public Form1() {
			InitializeComponent();
		}

		protected override void Dispose( bool disposing ) {
			base.Dispose( disposing );
		}

		/// <summary>
		/// Builds an Exit item and a Settings menu (Display, CPU Speed, About). The labels are
		/// stacked in 18-pixel rows, and the "?" placeholders stay until the first transition
		/// reaches PowerTransitionEventHandler.
		/// </summary>
		void InitializeComponent() {
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
            this.menuExit = new System.Windows.Forms.MenuItem();
            this.menuItem2 = new System.Windows.Forms.MenuItem();
            this.menuItem1 = new System.Windows.Forms.MenuItem();
            this.menuToggle = new System.Windows.Forms.MenuItem();
            this.menuItem5 = new System.Windows.Forms.MenuItem();
            this.menuLowLight = new System.Windows.Forms.MenuItem();
            this.menuFullPower = new System.Windows.Forms.MenuItem();
            this.menuItem3 = new System.Windows.Forms.MenuItem();
            this.CPU180 = new System.Windows.Forms.MenuItem();
            this.CPU116 = new System.Windows.Forms.MenuItem();
            this.CPU132 = new System.Windows.Forms.MenuItem();
            this.CPU204 = new System.Windows.Forms.MenuItem();
            this.CPU228 = new System.Windows.Forms.MenuItem();
            this.systemPowerStateFlag = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.appStatus = new System.Windows.Forms.Label();
            this.devicePowerStateFlag = new System.Windows.Forms.Label();
            this.label9 = new System.Windows.Forms.Label();
            this.cpuSpeed = new System.Windows.Forms.Label();
            this.menuItem4 = new System.Windows.Forms.MenuItem();
            this.aboutTPC = new System.Windows.Forms.MenuItem();
            this.systemPowerStateString = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.tpcDisplayState = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            // 
            // mainMenu1
            // 
            this.mainMenu1.MenuItems.Add(this.menuExit);
            this.mainMenu1.MenuItems.Add(this.menuItem2);
            // 
            // menuExit
            // 
            this.menuExit.Text = "Exit";
            this.menuExit.Click += new System.EventHandler(this.menuExit_Click);
            // 
            // menuItem2
            // 
            this.menuItem2.MenuItems.Add(this.menuItem1);
            this.menuItem2.MenuItems.Add(this.menuItem3);
            this.menuItem2.MenuItems.Add(this.menuItem4);
            this.menuItem2.MenuItems.Add(this.aboutTPC);
            this.menuItem2.Text = "Settings";
            // 
            // menuItem1
            // 
            this.menuItem1.MenuItems.Add(this.menuToggle);
            this.menuItem1.MenuItems.Add(this.menuItem5);
            this.menuItem1.MenuItems.Add(this.menuLowLight);
            this.menuItem1.MenuItems.Add(this.menuFullPower);
            this.menuItem1.Text = "Display";
            // 
            // menuToggle
            // 
            this.menuToggle.Text = "Toggle";
            this.menuToggle.Click += new System.EventHandler(this.menuToggle_Click);
            // 
            // menuItem5
            // 
            this.menuItem5.Text = "-";
            // 
            // menuLowLight
            // 
            this.menuLowLight.Text = "Dim";
            this.menuLowLight.Click += new System.EventHandler(this.menuLowLight_Click);
            // 
            // menuFullPower
            // 
            this.menuFullPower.Text = "Bright";
            this.menuFullPower.Click += new System.EventHandler(this.menuFullPower_Click);
            // 
            // menuItem3
            // 
            this.menuItem3.MenuItems.Add(this.CPU116);
            this.menuItem3.MenuItems.Add(this.CPU132);
            this.menuItem3.MenuItems.Add(this.CPU180);
            this.menuItem3.MenuItems.Add(this.CPU204);
            this.menuItem3.MenuItems.Add(this.CPU228);
            this.menuItem3.Text = "CPU Speed";
            // 
            // CPU116
            // 
            this.CPU116.Text = "Ultra-Slow (116 MHz)";
            this.CPU116.Click += new System.EventHandler(this.CPU116_Click);
            // 
            // CPU132
            // 
            this.CPU132.Text = "Slow (132 MHz)";
            this.CPU132.Click += new System.EventHandler(this.CPU132_Click);
            // 
            // CPU180
            // 
            this.CPU180.Text = "Normal (180 MHz)";
            this.CPU180.Click += new System.EventHandler(this.CPU180_Click);
            // 
            // CPU204
            // 
            this.CPU204.Text = "Fast (204 MHz)";
            this.CPU204.Click += new System.EventHandler(this.CPU204_Click);
            // 
            // CPU228
            // 
            this.CPU228.Text = "Ultra-Fast (228 MHz)";
            this.CPU228.Click += new System.EventHandler(this.CPU228_Click);
            // 
            // systemPowerStateFlag
            // 
            this.systemPowerStateFlag.Font = new System.Drawing.Font("Segoe Condensed", 8F, System.Drawing.FontStyle.Regular);
            this.systemPowerStateFlag.Location = new System.Drawing.Point(3, 18);
            this.systemPowerStateFlag.Size = new System.Drawing.Size(234, 18);
            this.systemPowerStateFlag.Text = "?";
            // 
            // label3
            // 
            this.label3.Font = new System.Drawing.Font("Segoe Condensed", 8F, System.Drawing.FontStyle.Bold);
            this.label3.Location = new System.Drawing.Point(3, 0);
            this.label3.Size = new System.Drawing.Size(234, 18);
            this.label3.Text = "System Power State (Flag):";
            // 
            // label4
            // 
            this.label4.Font = new System.Drawing.Font("Segoe Condensed", 8F, System.Drawing.FontStyle.Bold);
            this.label4.Location = new System.Drawing.Point(3, 144);
            this.label4.Size = new System.Drawing.Size(234, 18);
            this.label4.Text = "CPU Speed:";
            // 
            // appStatus
            // 
            this.appStatus.Font = new System.Drawing.Font("Segoe Condensed", 8F, System.Drawing.FontStyle.Regular);
            this.appStatus.Location = new System.Drawing.Point(-3, 206);
            this.appStatus.Size = new System.Drawing.Size(240, 60);
            this.appStatus.Text = "Waiting for status change...";
            this.appStatus.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // devicePowerStateFlag
            // 
            this.devicePowerStateFlag.Font = new System.Drawing.Font("Segoe Condensed", 8F, System.Drawing.FontStyle.Regular);
            this.devicePowerStateFlag.Location = new System.Drawing.Point(3, 90);
            this.devicePowerStateFlag.Size = new System.Drawing.Size(234, 18);
            this.devicePowerStateFlag.Text = "?";
            // 
            // label9
            // 
            this.label9.Font = new System.Drawing.Font("Segoe Condensed", 8F, System.Drawing.FontStyle.Bold);
            this.label9.Location = new System.Drawing.Point(3, 72);
            this.label9.Size = new System.Drawing.Size(234, 18);
            this.label9.Text = "Device Power State (Flag):";
            // 
            // cpuSpeed
            // 
            this.cpuSpeed.Font = new System.Drawing.Font("Segoe Condensed", 8F, System.Drawing.FontStyle.Regular);
            this.cpuSpeed.Location = new System.Drawing.Point(3, 162);
            this.cpuSpeed.Size = new System.Drawing.Size(234, 18);
            this.cpuSpeed.Text = "?";
            // 
            // menuItem4
            // 
            this.menuItem4.Text = "-";
            // 
            // aboutTPC
            // 
            this.aboutTPC.Text = "About TPC";
            this.aboutTPC.Click += new System.EventHandler(this.aboutTPC_Click);
            // 
            // systemPowerStateString
            // 
            this.systemPowerStateString.Font = new System.Drawing.Font("Segoe Condensed", 8F, System.Drawing.FontStyle.Regular);
            this.systemPowerStateString.Location = new System.Drawing.Point(3, 54);
            this.systemPowerStateString.Size = new System.Drawing.Size(234, 18);
            this.systemPowerStateString.Text = "?";
            // 
            // label2
            // 
            this.label2.Font = new System.Drawing.Font("Segoe Condensed", 8F, System.Drawing.FontStyle.Bold);
            this.label2.Location = new System.Drawing.Point(3, 36);
            this.label2.Size = new System.Drawing.Size(234, 18);
            this.label2.Text = "System Power State (String):";
            // 
            // tpcDisplayState
            // 
            this.tpcDisplayState.Font = new System.Drawing.Font("Segoe Condensed", 8F, System.Drawing.FontStyle.Regular);
            this.tpcDisplayState.Location = new System.Drawing.Point(3, 126);
            this.tpcDisplayState.Size = new System.Drawing.Size(234, 18);
            this.tpcDisplayState.Text = "?";
            // 
            // label5
            // 
            this.label5.Font = new System.Drawing.Font("Segoe Condensed", 8F, System.Drawing.FontStyle.Bold);
            this.label5.Location = new System.Drawing.Point(3, 108);
            this.label5.Size = new System.Drawing.Size(234, 18);
            this.label5.Text = "TPC Display State:";
            // 
            // Form1
            //
            this.ClientSize = new System.Drawing.Size(240, 266);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.systemPowerStateFlag);
            this.Controls.Add(this.appStatus);
            this.Controls.Add(this.label9);
            this.Controls.Add(this.devicePowerStateFlag);
            this.Controls.Add(this.cpuSpeed);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.systemPowerStateString);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.tpcDisplayState);
            this.Menu = this.mainMenu1;
            this.Text = appTitle;
            this.Closed += new System.EventHandler(this.Form1_Closed);
            this.Closing += new System.ComponentModel.CancelEventHandler(this.Form1_Closing);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.Form1_KeyDown);
            this.Load += new System.EventHandler(this.Form1_Load);
		}

		/// <summary>
		/// Decides the backlight mode before any form exists: the registry first, then the command
		/// line, then writes the result back and applies it. The window checks then decide whether
		/// to start a new form.
		/// </summary>
		static void Main(string[] args) {
			cmdArgs = args;
			int i;
		
			// Initial Display State
	
			string dspMode = RegistryGetValue("Display");
			if (dspMode != null) {
				if (dspMode == "Dim") {
					lowLight = true;
				}
			}

			// A missing CPUSpeed value is seeded with 180 so later reads find a value.
			string CPUSpeed = RegistryGetValue("CPUSpeed");

			if (CPUSpeed == null) {
				RegistrySetValue("CPUSpeed", "180");
			}
						
			// Arguments apply in order and the last one wins. For example, with the stored mode
			// Bright, the arguments "dim toggle" set lowLight to true and then back to false, so
			// Bright is stored.
			if (cmdArgs.Length > 0) {
				for(i=0;i<cmdArgs.Length;i++) {
					if(cmdArgs[i].ToLower()=="dim") {
						lowLight=true;
					} else if(cmdArgs[i].ToLower() == "bright") {
						lowLight=false;
					} else if(cmdArgs[i].ToLower() == "hide") {
						formHide=true;
					} else if(cmdArgs[i].ToLower() == "show") {
						formHide=false;
					} else if(cmdArgs[i].ToLower() == "toggle") {
						if(lowLight == true) {
							lowLight = false;
						} else {
							lowLight = true;
						}
					} else { }
				}
			}

			// The chosen mode is saved before the form starts because RegistryEventHandler reloads
			// lowLight from this value on every transition.
			if(lowLight==true) {
				RegistrySetValue("Display", "Dim");
			} else {
				RegistrySetValue("Display", "Bright");
			}

			SetSystemPowerState(null, PowerState.POWER_STATE_ON, 0);
			// The backlight goes to D0 first and only then to D3 when dim, the same order the dim
			// menu handler uses.
			SetDevicePower("BKL1:", POWER_NAME, DevicePowerState.D0);
			if (lowLight == true) {
				SetDevicePower("BKL1:", POWER_NAME, DevicePowerState.D3);
			}

			// Finds a running instance through its renamed park window.
			nint alarmWND = FindWindow(@"#NETCF_AGL_PARK_", alarmGUID);

			// If a copy is found and "hide" was not given, the copy's main window is brought
			// forward. In every case where a copy is found, no second form is started; only the
			// backlight settings above take effect.
			if (alarmWND != System.IntPtr.Zero) {
				if(formHide == false) {
					alarmWND = FindWindow(@"#NETCF_AGL_BASE_", appTitle);
					if (alarmWND != System.IntPtr.Zero) {
						// bring to foreground
						SetForegroundWindow(alarmWND);
						return;
					}
				}
			} else {
				// A form is started only when no running copy was found.
				Application.Run(new Form1());
			}
		}

		// Set alarm window name to UNIQUE handle
		private void Form1_Load(object sender, EventArgs e) {
			// The park window is looked up by the full executable path and then retitled with
			// alarmGUID, which Main searches for on the next launch.
			string EXEpath = Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName;
			nint alarmWND = FindWindow(@"#NETCF_AGL_PARK_", EXEpath);

			if (alarmWND != System.IntPtr.Zero) {
				SetWindowText(alarmWND, alarmGUID);
			}
			
			this.Text = appTitle;

			// create quit event and pass it to the watching thread
			m_hEvtQuit = CreateEvent(0, true, false, null);
			// The thread object is created here but started only after the queue has been opened
			// successfully.
			m_th = new Thread(new ThreadStart(WaitThreadProc));

			try {
				m_hQueue = CreateMsgQueue("PowerEventWaitQueue", new MSGQUEUEOPTIONS());
			} catch (MissingMethodException) {
				MessageBox.Show("This application uses API not available on current platform. Supported platforms are Windows CE.NET 4.1 devices, such as Windows Mobile 2003", "Error");
				timeToExit = true;
				this.Close();
				return;
			}
			
			// With "hide", the desktop is brought to the foreground so the form stays behind it.
			if (formHide == true) {
				SetForegroundWindow(GetDesktopWindow());
			}
	
			appPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			// A trailing backslash is added so that shortcut and OmapClock file names can be
			// appended directly.
			if (!appPath.EndsWith("\\"))
				appPath = appPath + "\\";

			// The reader thread starts before notifications are requested, so it is already
			// waiting on the queue.
			m_th.Start();
			RequestPowerNotifications(m_hQueue, PowerEventType.PBT_TRANSITION);

			// Pumps messages for about one second, sleeping 25 ms per pass, before requesting the
			// ON state.
			int tick = Environment.TickCount + 1000;
			while (Environment.TickCount < tick) {
				Application.DoEvents();
				Thread.Sleep(25);
			}

			SetSystemPowerState(null, PowerState.POWER_STATE_ON, 0);
		}

		/// <summary>
		/// CreateSubKey opens or creates the key, so the read does not fail on a missing key. An
		/// absent value comes back as null, which callers treat as unset.
		/// </summary>
		static string RegistryGetValue(string vName) {
			string cKey = "Software\\TornadoPowerControl";
			string vVal = "";

			RegistryKey iKey = Registry.LocalMachine.CreateSubKey(cKey);
			vVal = (string)iKey.GetValue(vName);

			iKey.Close();
			return vVal;
		}

		static bool RegistrySetValue(string vName, string vValue) { 
			string cKey = "Software\\TornadoPowerControl";

			RegistryKey iKey = Registry.LocalMachine.CreateSubKey(cKey);
			iKey.SetValue(vName, vValue, RegistryValueKind.String);
			iKey.Close();

			return true;
		}

		/// <summary>
		/// Flips the stored mode and lowLight together: Dim becomes Bright, Bright becomes Dim, and
		/// a missing or unknown value becomes Bright.
		/// </summary>
		static bool RegistryToggleDisplay() {
			string cKey = "Software\\TornadoPowerControl";
			string vVal = "";

			RegistryKey iKey = Registry.LocalMachine.CreateSubKey(cKey);
			vVal = (string)iKey.GetValue("Display");
			if(vVal != null) {
				if(vVal == "Dim") {
					RegistrySetValue("Display", "Bright");
					lowLight=false;
				} else if(vVal == "Bright") {
					RegistrySetValue("Display", "Dim");
					lowLight=true;
				} else { 
					RegistrySetValue("Display", "Bright");
					lowLight=false;
				}
			} else {
				RegistrySetValue("Display", "Bright");
				lowLight=false;
			}
			iKey.Close();

			return true;
		}

		/// <summary>
		/// Reloads lowLight from the registry. Dim and Bright set it; any other value keeps the
		/// current lowLight. The normalized value is then written back.
		/// </summary>
		private bool RegistryEventHandler() {
			string cKey = "Software\\TornadoPowerControl";
			string vVal = "";

			RegistryKey iKey = Registry.LocalMachine.CreateSubKey(cKey);
			vVal = (string)iKey.GetValue("Display");
			if(vVal != null) {
				if(vVal == "Dim") {
					lowLight=true;
				} else if(vVal == "Bright") {
					lowLight=false;
				}
			}
			
			if (lowLight) {
				iKey.SetValue("Display", "Dim", RegistryValueKind.String);
			} else {
				iKey.SetValue("Display", "Bright", RegistryValueKind.String);
			}

			iKey.Close();

			return true;
		}

		/// <summary>
		/// Accepts only an all-digit speed before building the "-clock" argument for OmapClock.exe
		/// in the program folder. The label reports the speed or a failure, and the return value
		/// reflects only whether the process started.
		/// </summary>
		bool RunOMAPClock(string speed) {
			if (speed == null) {
				cpuSpeed.Text = "OMAPClock failed!";
				return false;
			}
			foreach (char ch in speed) {
				if (!Char.IsDigit(ch)) {
					cpuSpeed.Text = "OMAPClock failed!";
					return false;
				}
			}
			OpenNETCF.Diagnostics.Process proc = new OpenNETCF.Diagnostics.Process();
			proc.StartInfo.FileName = appPath + "OmapClock.exe";
			proc.StartInfo.Arguments = "-clock " + speed;
			bool b = proc.Start();
			if(b) {
				cpuSpeed.Text = speed + " MHz";
				return true;
			} else {
				cpuSpeed.Text = "OMAPClock failed!";
				return false;
			}
		}

		/// <summary>
		/// Runs on the UI thread through Invoke. It refreshes the labels from PState and PStateS
		/// and then acts on the state name. Unmatched names only add "Unknown state!" to the status
		/// text.
		/// </summary>
		private void PowerTransitionEventHandler(object sender, EventArgs e) {
			OpenNETCF.Diagnostics.Process proc;

			RegistryEventHandler();

			DevicePowerState BklState;
			GetDevicePower("BKL1:", POWER_NAME, out BklState);
			bool b;
		
			systemPowerStateFlag.Text = PState.ToString();
			systemPowerStateString.Text = PStateS;
			appStatus.Text = DateTime.Now.ToString() + "\r\n";
			
			if (lowLight) {
				tpcDisplayState.Text = "Low Light (Dim)";
			} else {
				tpcDisplayState.Text = "Full Power (Bright)";
			}
	
			// String.Compare returns 0 only when the decoded state name equals "on" exactly.
			if (String.Compare("on", PStateS) == 0) {
				SetDevicePower("BKL1:", POWER_NAME, DevicePowerState.D0);
				if (lowLight == true) {
					SetDevicePower("BKL1:", POWER_NAME, DevicePowerState.D3);
				}

				string CPUCurrent;
				CPUCurrent = RegistryGetValue("CPUSpeed");

				// The clock is first set to 180 and then to the stored speed, the same order the
				// CPU menu handlers use.
				if (CPUCurrent != null) {
					RunOMAPClock("180");
					RunOMAPClock(CPUCurrent);
				} else {
					RegistrySetValue("CPUSpeed", "180");
					RunOMAPClock("180");
				}
				
				proc = new OpenNETCF.Diagnostics.Process();
				// An optional shortcut in the program folder. A failed start is only reported in
				// the status label.
				proc.StartInfo.FileName = appPath + "Power_On.lnk";
				b = proc.Start();
				if (b) {
					appStatus.Text = appStatus.Text + "Started process Power_On.lnk";
				} else {
					appStatus.Text = appStatus.Text + "Failed to start process Power_On.lnk";
				}
			} else if (String.Compare("backlightoff", PStateS) == 0) {
				SetDevicePower("BKL1:", POWER_NAME, DevicePowerState.D3);
				proc = new OpenNETCF.Diagnostics.Process();
				proc.StartInfo.FileName = appPath + "Power_BacklightOff.lnk";
				b = proc.Start();
				if (b) {
					appStatus.Text = appStatus.Text + "Started process Power_BacklightOff.lnk";
				} else {
					appStatus.Text = appStatus.Text + "Failed to start process Power_BacklightOff.lnk";
				}
			} else if (String.Compare("useridle", PStateS) == 0) {
				SetDevicePower("BKL1:", POWER_NAME, DevicePowerState.D4);
				proc = new OpenNETCF.Diagnostics.Process();
				proc.StartInfo.FileName = appPath + "Power_UserIdle.lnk";
				b = proc.Start();
				if (b) {
					appStatus.Text = appStatus.Text + "Started process Power_UserIdle.lnk";
				} else {
					appStatus.Text = appStatus.Text + "Failed to start process Power_UserIdle.lnk";
				}
			} else {
				appStatus.Text = appStatus.Text + "Unknown state!";
			}
			// The backlight state is read again after the changes, so the label shows the result
			// rather than the earlier value.
			GetDevicePower("BKL1:", POWER_NAME, out BklState);
			devicePowerStateFlag.Text = BklState.ToString();
		}

		/// <summary>
		/// Opens its own read handle to the shared queue and loops until the quit event is set.
		/// Each pass waits at most 100 ms for a message.
		/// </summary>
		private void WaitThreadProc() {
			nint hQueue;
			
			MSGQUEUEOPTIONS Options = new MSGQUEUEOPTIONS();
			Options.bReadAccess = 1;
			hQueue = CreateMsgQueue("PowerEventWaitQueue", Options);

			while(WaitForSingleObject(m_hEvtQuit, 0) != WAIT_OBJECT_0) {
				if (WaitForSingleObject(hQueue, 100) == WAIT_OBJECT_0) {
					// 1024 bytes is far more than the 100-byte maximum message set in
					// MSGQUEUEOPTIONS.
					POWER_BROADCAST Buffer = new POWER_BROADCAST(1024);
					int BytesRead, Flags;
					ReadMsgQueue(hQueue, Buffer.Data, Buffer.Data.Length, out BytesRead, 0, out Flags);
					if ((Buffer.Message & PowerEventType.PBT_TRANSITION) == PowerEventType.PBT_TRANSITION) {
						string NewStateS = System.Text.Encoding.Unicode.GetString(Buffer.SystemPowerState, 0, Buffer.SystemPowerState.Length);
						// Filters repeats: the UI is updated only when the flags or the state name
						// differ from the last ones seen, or a menu action asked for an update.
						if ((Buffer.Flags != PState) || updateRequested || (PStateS != NewStateS)) {

							PStateS = NewStateS;
							PState = Buffer.Flags;
							updateRequested = false;
																	
							// Invoke blocks until the handler has finished on the UI thread, so
							// messages are handled one at a time.
							Invoke(new EventHandler(PowerTransitionEventHandler));
						}
					}
				}
			}
			
			// Both handles are closed here, after Form1_Closed has signalled the quit event.
			CloseHandle (hQueue);
			CloseHandle(m_hEvtQuit);		
		}

		private void Form1_KeyDown(object sender, KeyEventArgs e) {
			// 1 - toggle
			// 2 - dim
			// 3 - brighten
			if(e.KeyCode == Keys.D1) { menuToggle_Click(null,null); }
			// Keys 1, 2 and 3 call the same handlers as the Display menu items, with null
			// arguments.
			if(e.KeyCode == Keys.D2) { menuLowLight_Click(null,null); }
			if(e.KeyCode == Keys.D3) { menuFullPower_Click(null,null); }
		}

		private void menuLowLight_Click(object sender, EventArgs e) {
			lowLight = true;
			RegistrySetValue("Display", "Dim");
			// If the link is deleted (the scrollwheel), a PowerTransitionEventHandler is not fired, force it.
			updateRequested = true;
			// The backlight is set to D0 before D3, so dimming always starts from the full-on
			// state.
			SetDevicePower("BKL1:", POWER_NAME, DevicePowerState.D0);
			SetDevicePower("BKL1:", POWER_NAME, DevicePowerState.D3);
			// Requesting the ON state is what brings the transition message that updateRequested
			// lets through.
			SetSystemPowerState(null, PowerState.POWER_STATE_ON, 0);
		}

		/// <summary>
		/// Brightens by storing Bright and setting the backlight to D0. As with dimming, the
		/// following transition refreshes the labels.
		/// </summary>
		private void menuFullPower_Click(object sender, EventArgs e) {
			lowLight = false;
			RegistrySetValue("Display", "Bright");
			updateRequested = true;
			SetDevicePower("BKL1:", POWER_NAME, DevicePowerState.D0);
			SetSystemPowerState(null, PowerState.POWER_STATE_ON, 0);
		}

		private void menuExit_Click(object sender, EventArgs e) {
			// This is the only user action that sets timeToExit, so Exit is the only menu path
			// that can close the form.
			timeToExit = true;
			this.Close();
		}

		/// <summary>
		/// RegistryToggleDisplay updates both the registry and lowLight. The backlight itself is
		/// applied when the forced transition reaches PowerTransitionEventHandler.
		/// </summary>
		private void menuToggle_Click(object sender, EventArgs e) {
			RegistryToggleDisplay();
			updateRequested = true;
			SetSystemPowerState(null, PowerState.POWER_STATE_ON, 0);
		}

		private void Form1_Closing(object sender, CancelEventArgs e) {
			// Closing is refused unless it comes from the Exit menu or from a load on a platform
			// that lacks the queue API, so any other close request leaves the app running.
			if(!timeToExit) { e.Cancel = true; }
		}

		/// <summary>
		/// Signals the worker to leave its loop and closes the write handle. The finally block sets
		/// the backlight to Unspecified even if those calls throw.
		/// </summary>
		private void Form1_Closed(object sender, EventArgs e) {
			try {
				EventModify(m_hEvtQuit, EVENT_SET);
				CloseHandle(m_hQueue);
            } catch {}
            finally {
                SetDevicePower("BKL1:", POWER_NAME, DevicePowerState.Unspecified);
            }
		}

		/// <summary>
		/// Each CPU item stores its speed first, so PowerTransitionEventHandler reapplies it on the
		/// next "on" transition.
		/// </summary>
		private void CPU180_Click(object sender, System.EventArgs e) {
			RegistrySetValue("CPUSpeed", "180");
			RunOMAPClock("180");
		}

		/// <summary>
		/// The clock is set to 180 before the chosen speed, as in every non-180 item.
		/// </summary>
		private void CPU116_Click(object sender, System.EventArgs e) {
			RegistrySetValue("CPUSpeed", "116");
			RunOMAPClock("180");
			RunOMAPClock("116");
		}

		private void CPU132_Click(object sender, System.EventArgs e) {
			RegistrySetValue("CPUSpeed", "132");
			RunOMAPClock("180");
			RunOMAPClock("132");
		}

		private void CPU204_Click(object sender, System.EventArgs e) {
			RegistrySetValue("CPUSpeed", "204");
			RunOMAPClock("180");
			RunOMAPClock("204");
		}

		private void CPU228_Click(object sender, System.EventArgs e) {
			RegistrySetValue("CPUSpeed", "228");
			RunOMAPClock("180");
			RunOMAPClock("228");
		}

		/// <summary>
		/// The message shows the current appPath, which is where the three optional shortcuts are
		/// looked for.
		/// </summary>
		private void aboutTPC_Click(object sender, System.EventArgs e) {
			string aboutText = "";
			aboutText = aboutText + "Tornado PowerControl 1.4" + "\r\n";
			aboutText = aboutText + "(c)2006 sampleauthor";
			aboutText = aboutText + "\r\n" + "\r\n";
			aboutText = aboutText + "Power_On.lnk, Power_BacklightOff.lnk, Power_UserIdle.lnk should be in " + appPath + " for custom events to run.";
			
			MessageBox.Show(aboutText, "About TPC");
			
		}
	}
}
