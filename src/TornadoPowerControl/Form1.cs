/*
 * Keeps a device's backlight level and CPU clock in line with settings stored under
 * Software\TornadoPowerControl in the local-machine registry, and re-applies them when the system
 * power state changes. A background thread reads power broadcasts from a named message queue. For
 * each new transition it runs PowerTransitionEventHandler on the UI thread, which re-reads the
 * registry, sets the backlight, runs OmapClock.exe and optional shortcut files. A 250 ms timer
 * turns idle time into short and long load averages. In automatic mode it steps among three
 * configured speeds, and a 10-second wait timer delays steps down. Menu items and number keys
 * change a setting, save it and request the on state so the handler runs again.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using OpenNETCF.IO;
using OpenNETCF.Windows.Forms;
using Microsoft.Win32;


namespace TornadoPowerControl
{
	/// <summary>
	/// Main form and entry point. Form1_Load creates the debug and CPU settings forms; they receive
	/// this instance and read or write its public settings and menu items.
	/// </summary>
	public class Form1 : System.Windows.Forms.Form
	{
		#region Private Declarations

		private System.ComponentModel.IContainer components;

		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.MenuItem menuExit;
		private System.Windows.Forms.MenuItem menuSettings;
		private System.Windows.Forms.MenuItem menuBrightness;
		private System.Windows.Forms.MenuItem menuCPU;
		private System.Windows.Forms.MenuItem menuItem3;
		private System.Windows.Forms.MenuItem menuAboutTPC;
		private System.Windows.Forms.MenuItem menuCPU116;
		private System.Windows.Forms.MenuItem menuCPU132;
		private System.Windows.Forms.MenuItem menuCPU180;
		private System.Windows.Forms.MenuItem menuCPU204;
		private System.Windows.Forms.MenuItem menuCPU228;
		private System.Windows.Forms.MenuItem menuItem1;
		private System.Windows.Forms.Timer timerCPUSample;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Label LabelCPUSpeed;
		private System.Windows.Forms.Label LabelTPCPowerState;
		private System.Windows.Forms.Label label7;
		private MenuItem menuCPUAutomatic;
		private MenuItem menuItem2;
		private System.Windows.Forms.Timer timerCPUWait;
		private Label LabelAppStatus;
		private Label label1;
		private MenuItem menuDebugInfo;
		private System.Windows.Forms.Timer timerPowerUpdate;

		private DebugInfo debugInfo;
		public MenuItem menuBrightnessDim;
		public MenuItem menuBrightnessBright;
		public MenuItem menuBrightnessToggle;
		private MenuItem menuBrightnessSettings;
		private MenuItem menuCPUSettings;
		private OpenNETCF.Windows.Forms.NotifyIcon SpeedIcon;

		/// <summary>
		/// Set by Main before Application.Run, so it is already filled when Form1_Load reads it.
		/// </summary>
		private static string[] cmdArgs;
		/// <summary>
		/// Empty until Form1_Load fills it. After that it always ends with a backslash, so file
		/// names can be appended directly.
		/// </summary>
		private static string appPath = "";

		private const string appTitle = "Tornado PowerControl";
		private const string alarmGUID = "D6928B16-AB0E-11DA-B012-B622A1EF5492";

		#endregion

		#region ProcessInfo class implementation
		/// <summary>
		/// Receives the handles and ids that CreateProcess fills in. It is a class, so it is passed
		/// by reference to the native call.
		/// </summary>
		public class ProcessInfo
		{
			public IntPtr hProcess;
			public IntPtr hThread;
			public int ProcessId;
			public int ThreadId;
		}
		#endregion

		#region Native functions and structures

		[DllImport("coredll.dll", SetLastError=true)]
		private static extern bool CreateProcess(string imageName,
			string cmdLine, IntPtr lpProcessAttributes, 
			IntPtr lpThreadAttributes,
			bool boolInheritHandles, int dwCreationFlags, 
			IntPtr lpEnvironment, IntPtr lpszCurrentDir, 
			byte[] si, ProcessInfo pi);
	
		[DllImport("aygshell.dll")]
		private static extern void SHNavigateBack();

		[DllImport("coredll.dll")]
		public static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, uint dwExtraInfo);

		private const int VK_SHIFT = 0x10;
		private const int KEYEVENTF_EXTENDEDKEY = 0x0001;
		private const int KEYEVENTF_KEYUP = 0x0002; //Key up flag
		private const int KEYEVENTF_SILENT = 0x0004;

		[DllImport("coredll.dll")]
		public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

		[DllImport("coredll.dll")]
		public static extern int SetWindowText(IntPtr hWnd, string lpString);

		[DllImport("coredll.dll", CharSet=CharSet.Unicode, SetLastError=false)]
		private static extern IntPtr GetDesktopWindow();

		[DllImport("coredll.dll")]
		private static extern bool SetForegroundWindow(IntPtr hWnd);

		/// <summary>
		/// Flag values of system power states. The Flags field of a received broadcast is cast to
		/// this type and shown on the debug form.
		/// </summary>
		[Flags]
		private enum PowerState
		{
			POWER_STATE_ON		= 0x10000,
			POWER_STATE_OFF		= 0x20000,
			POWER_STATE_CRITICAL = 0x40000,
			POWER_STATE_BOOT		= 0x80000,
			POWER_STATE_IDLE		= 0x1000000,
			POWER_STATE_SUSPEND	= 0x200000,
			POWER_STATE_RESET	= 0x800000
		}

		/// <summary>
		/// Options for CreateMsgQueue. The defaults allow 20 queued messages of up to 100 bytes
		/// each. bReadAccess 0 opens a write handle; WaitThreadProc sets it to 1 for its read
		/// handle.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		private class MSGQUEUEOPTIONS
		{
			public int dwSize;
			public int dwFlags;
			public int dwMaxMessages;
			public int cbMaxMessage;
			public int bReadAccess;
			public MSGQUEUEOPTIONS() 
			{
				// Five ints, so the marshalled size is 20 bytes.
				dwSize = Marshal.SizeOf(typeof(MSGQUEUEOPTIONS));
				dwFlags = 0;
				dwMaxMessages = 20;
				cbMaxMessage = 100;
				bReadAccess=0;
			}
		}


		[Flags]
		private enum PowerEventType
		{
			PBT_TRANSITION = 1,
			PBT_RESUME = 2,
			PBT_POWERSTATUSCHANGE = 4,
			PBT_POWERINFOCHANGE = 8
		}

		/// <summary>
		/// Wraps the raw bytes of one queue message. Bytes 0-3 hold the event type, 4-7 the state
		/// flags, 8-11 the byte length of the state name, and the UTF-16 name follows from byte 12.
		/// </summary>
		private class POWER_BROADCAST
		{
			private byte[] m_data;
			public POWER_BROADCAST(int size) 
			{
				m_data = new byte[size];
			}

			public byte[] Data 
			{
				get 
				{
					return m_data;
				}
			}
			public PowerEventType Message 
			{
				get 
				{
					return (PowerEventType)BitConverter.ToInt32(m_data, 0);
				}
			}

			public PowerState Flags 
			{
				get 
				{
					return (PowerState)BitConverter.ToInt32(m_data, 4);
				}
			}

			public int Length 
			{
				get 
				{
					return BitConverter.ToInt32(m_data, 8);
				}
			}

			public byte[] SystemPowerState
			{
				get 
				{
					// Each read allocates a fresh copy sized by the Length field. For example,
					// Length 4 copies bytes 12 to 15, which is two UTF-16 characters.
					var arr = new byte[Length];
					Buffer.BlockCopy(m_data, (sizeof(int) * 3), arr, 0, Length);
					return arr;
				}
			}
		}

		/// <summary>
		/// The same queue name is opened twice: Form1_Load's write handle goes to
		/// RequestPowerNotifications, and WaitThreadProc opens its own read handle.
		/// </summary>
		[DllImport("coredll")]
		private static extern IntPtr CreateMsgQueue(string Name, MSGQUEUEOPTIONS Options);

		[DllImport("coredll")]
		private static extern bool ReadMsgQueue(IntPtr hMsgQ, byte[] lpBuffer,
			int cbBufferSize, out int lpNumberOfBytesRead, int dwTimeout, out int pdwFlags);

		//Gets the idle time for the device.
		[DllImport("coredll")]
		private static extern int GetIdleTime();

		[DllImport("coredll")]
		private static extern int GetDevicePower(string pvDevice, int dwDeviceFlags, out DevicePowerState DeviceState);

		[DllImport("coredll.dll", SetLastError=true)]
		private static extern int SetDevicePower(string pvDevice, int dwDeviceFlags, DevicePowerState DeviceState);

		[DllImport("coredll.dll")]
		private static extern int GetSystemPowerState(out byte[] pBuffer, int Length, out PowerState pFlags);

		[DllImport("coredll.dll", SetLastError=true)]
		private static extern int SetSystemPowerState(string psState, PowerState StateFlags, int Options);

		[DllImport("coredll")]
		private static extern IntPtr CreateEvent(int dwReserved1, bool bManualReset,
			bool bInitialState, string Name);

		[DllImport("coredll")]
		private static extern bool EventModify(IntPtr hEvent, int func);

		[DllImport("coredll")]
		private static extern bool CloseHandle(IntPtr h);

		[DllImport("coredll")]
		private static extern IntPtr RequestPowerNotifications(IntPtr hMsgQ, PowerEventType Flags);

		[DllImport("coredll")]
		private static extern int WaitForSingleObject(IntPtr hHandle, int dwMilliseconds);

		/// <summary>
		/// WAIT_OBJECT_0 is the result of a signalled wait. EVENT_SET is the EventModify code that
		/// signals the quit event. POWER_NAME marks the device argument as a name such as "BKL1:".
		/// </summary>
		const int WAIT_OBJECT_0 = 0;
		const int EVENT_SET = 3;
		const int POWER_NAME = 1;

		/// <summary>
		/// Settings are kept as strings and compared exactly. Brightness, CPU speed and automatic
		/// mode are lower-cased when Form1_Load reads them.
		/// </summary>
		public string settingBrightness = "";
		public string settingCPUSpeed = "";
		public string settingCPUAutomatic = "";
		public string settingCPUSpeedIndicator = "";

		/// <summary>
		/// D0 is full power and D4 is off. The handler uses D3 for the dim backlight and
		/// Unspecified for the bright one.
		/// </summary>
		[Flags]
		private enum DevicePowerState
		{
			Unspecified	= -1,
			D0			        = 0,
			D1			        = 1,
			D2			        = 2,
			D3 			    = 3,
			D4			        = 4
		};

		/// <summary>
		/// Per-tick load percentages. The short list keeps the newest 10 samples (about 2.5 s at
		/// 250 ms) and the long list the newest 100 (about 25 s).
		/// </summary>
		private ArrayList cpuSampleShort = new ArrayList();
		private ArrayList cpuSampleLong = new ArrayList();
		private int percentLoadAvgShort;
		private int percentLoadAvgLong;
		/// <summary>
		/// Baseline for the next load sample. It is reset on each "on" transition and at the end of
		/// each counted sample tick.
		/// </summary>
		private int startTick;
		private int startIdle;
		/// <summary>
		/// The low, normal and high speeds used by automatic mode, stored as registry strings. The
		/// defaults are 132, 180 and 228.
		/// </summary>
		public string settingCPUAuto1 = "";
		public string settingCPUAuto2 = "";
		public string settingCPUAuto3 = "";

		/// <summary>
		/// m_hQueue is the write handle and m_hEvtQuit is the manual-reset event that ends the
		/// thread. WaitThreadProc closes both, and its read handle, when it leaves its loop.
		/// </summary>
		private IntPtr m_hQueue = IntPtr.Zero;
		private IntPtr m_hEvtQuit = IntPtr.Zero;
		private Thread m_th = null;
		/// <summary>
		/// Last transition seen. The thread compares each new message against these fields and
		/// drops it when nothing has changed.
		/// </summary>
		PowerState stateSystemPowerStateFlag;
		string stateSystemPowerStateString = "";
		DevicePowerState stateDevicePowerStateFlag;

		private CPUSettings cpuSettings;

		public class SYSTEM_POWER_STATUS_EX
		{
			public byte ACLineStatus;
			public byte BatteryFlag;
			public byte BatteryLifePercent;
			public byte Reserved1;
			public UInt32 BatteryLifeTime;
			public UInt32 BatteryFullLifeTime;
			public byte Reserved2;
			public byte BackupBatteryFlag;
			public byte BackupBatteryLifePercent;
			public byte Reserved3;
			public UInt32 BackupBatteryLifeTime;
			public UInt32 BackupBatteryFullLifeTime;
		}
		[DllImport("coredll")]
		private static extern UInt32 GetSystemPowerStatusEx(SYSTEM_POWER_STATUS_EX lpSystemPowerStatus,
			bool fUpdate);

		public enum ACLineStatus : byte
		{
			Offline = 0,
			Online = 1,
			Unknown = 255
		}

		/// <summary>
		/// One buffer reused on every power update tick.
		/// </summary>
		SYSTEM_POWER_STATUS_EX2 stateSystemPowerStatus2 = new SYSTEM_POWER_STATUS_EX2();

		/// <summary>
		/// Sequential layout so the native call can fill it. Success is judged by the call
		/// returning the struct's own size.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public class SYSTEM_POWER_STATUS_EX2
		{
			public ACLineStatus ACLineStatus;
			public byte BatteryFlag;
			public byte BatteryLifePercent;
			public byte Reserved1;
			public UInt32 BatteryLifeTime;
			public UInt32 BatteryFullLifeTime;
			public byte Reserved2;
			public byte BackupBatteryFlag;
			public byte BackupBatteryLifePercent;
			public byte Reserved3;
			public UInt32 BackupBatteryLifeTime;
			public UInt32 BackupBatteryFullLifeTime;
			public UInt32 BatteryVoltage;
			public UInt32 BatteryCurrent;
			public UInt32 BatteryAverageCurrent;
			public UInt32 BatteryAverageInterval;
			public UInt32 BatterymAHourConsumed;
			public UInt32 BatteryTemperature;
			public UInt32 BackupBatteryVoltage;
			public byte BatteryChemistry;
		}
		[DllImport("coredll")]
		private static extern UInt32 GetSystemPowerStatusEx2(SYSTEM_POWER_STATUS_EX2 lpSystemPowerStatus,
			uint dwLen, bool fUpdate);
		#endregion

		public Form1()
		{
			InitializeComponent();
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.menuExit = new System.Windows.Forms.MenuItem();
			this.menuSettings = new System.Windows.Forms.MenuItem();
			this.menuBrightness = new System.Windows.Forms.MenuItem();
			this.menuBrightnessToggle = new System.Windows.Forms.MenuItem();
			this.menuBrightnessSettings = new System.Windows.Forms.MenuItem();
			this.menuItem1 = new System.Windows.Forms.MenuItem();
			this.menuBrightnessDim = new System.Windows.Forms.MenuItem();
			this.menuBrightnessBright = new System.Windows.Forms.MenuItem();
			this.menuCPU = new System.Windows.Forms.MenuItem();
			this.menuCPUAutomatic = new System.Windows.Forms.MenuItem();
			this.menuCPUSettings = new System.Windows.Forms.MenuItem();
			this.menuItem2 = new System.Windows.Forms.MenuItem();
			this.menuCPU116 = new System.Windows.Forms.MenuItem();
			this.menuCPU132 = new System.Windows.Forms.MenuItem();
			this.menuCPU180 = new System.Windows.Forms.MenuItem();
			this.menuCPU204 = new System.Windows.Forms.MenuItem();
			this.menuCPU228 = new System.Windows.Forms.MenuItem();
			this.menuItem3 = new System.Windows.Forms.MenuItem();
			this.menuAboutTPC = new System.Windows.Forms.MenuItem();
			this.menuDebugInfo = new System.Windows.Forms.MenuItem();
			this.timerCPUSample = new System.Windows.Forms.Timer();
			this.label4 = new System.Windows.Forms.Label();
			this.LabelCPUSpeed = new System.Windows.Forms.Label();
			this.LabelTPCPowerState = new System.Windows.Forms.Label();
			this.label7 = new System.Windows.Forms.Label();
			this.timerCPUWait = new System.Windows.Forms.Timer();
			this.LabelAppStatus = new System.Windows.Forms.Label();
			this.label1 = new System.Windows.Forms.Label();
			this.timerPowerUpdate = new System.Windows.Forms.Timer();
			this.SpeedIcon = new OpenNETCF.Windows.Forms.NotifyIcon();
			this.SuspendLayout();
			// 
			// mainMenu1
			// 
			this.mainMenu1.MenuItems.Add(this.menuExit);
			this.mainMenu1.MenuItems.Add(this.menuSettings);
			// 
			// menuExit
			// 
			this.menuExit.Text = "Exit";
			this.menuExit.Click += new System.EventHandler(this.menuExit_Click);
			// 
			// menuSettings
			// 
			this.menuSettings.MenuItems.Add(this.menuBrightness);
			this.menuSettings.MenuItems.Add(this.menuCPU);
			this.menuSettings.MenuItems.Add(this.menuItem3);
			this.menuSettings.MenuItems.Add(this.menuAboutTPC);
			this.menuSettings.MenuItems.Add(this.menuDebugInfo);
			this.menuSettings.Text = "Settings";
			// 
			// menuBrightness
			// 
			this.menuBrightness.MenuItems.Add(this.menuBrightnessToggle);
			this.menuBrightness.MenuItems.Add(this.menuBrightnessSettings);
			this.menuBrightness.MenuItems.Add(this.menuItem1);
			this.menuBrightness.MenuItems.Add(this.menuBrightnessDim);
			this.menuBrightness.MenuItems.Add(this.menuBrightnessBright);
			this.menuBrightness.Text = "Brightness";
			// 
			// menuBrightnessToggle
			// 
			this.menuBrightnessToggle.Text = "Toggle Brightness";
			this.menuBrightnessToggle.Click += new System.EventHandler(this.menuBrightnessToggle_Click);
			// 
			// menuBrightnessSettings
			// 
			this.menuBrightnessSettings.Text = "Display Settings";
			// 
			// menuItem1
			// 
			this.menuItem1.Text = "-";
			// 
			// menuBrightnessDim
			// 
			this.menuBrightnessDim.Text = "Dim";
			this.menuBrightnessDim.Click += new System.EventHandler(this.menuBrightnessDim_Click);
			// 
			// menuBrightnessBright
			// 
			this.menuBrightnessBright.Text = "Bright";
			this.menuBrightnessBright.Click += new System.EventHandler(this.menuBrightnessBright_Click);
			// 
			// menuCPU
			// 
			this.menuCPU.MenuItems.Add(this.menuCPUAutomatic);
			this.menuCPU.MenuItems.Add(this.menuCPUSettings);
			this.menuCPU.MenuItems.Add(this.menuItem2);
			this.menuCPU.MenuItems.Add(this.menuCPU116);
			this.menuCPU.MenuItems.Add(this.menuCPU132);
			this.menuCPU.MenuItems.Add(this.menuCPU180);
			this.menuCPU.MenuItems.Add(this.menuCPU204);
			this.menuCPU.MenuItems.Add(this.menuCPU228);
			this.menuCPU.Text = "CPU Speed";
			// 
			// menuCPUAutomatic
			// 
			this.menuCPUAutomatic.Text = "Automatic CPU Speed";
			this.menuCPUAutomatic.Click += new System.EventHandler(this.menuCPUAutomatic_Click);
			// 
			// menuCPUSettings
			// 
			this.menuCPUSettings.Text = "CPU Settings";
			this.menuCPUSettings.Click += new System.EventHandler(this.menuCPUSettings_Click);
			// 
			// menuItem2
			// 
			this.menuItem2.Text = "-";
			// 
			// menuCPU116
			// 
			this.menuCPU116.Text = "Ultra Slow (116 MHz)";
			this.menuCPU116.Click += new System.EventHandler(this.menuCPU116_Click);
			// 
			// menuCPU132
			// 
			this.menuCPU132.Text = "Slow (132 MHz)";
			this.menuCPU132.Click += new System.EventHandler(this.menuCPU132_Click);
			// 
			// menuCPU180
			// 
			this.menuCPU180.Text = "Normal (180 MHz)";
			this.menuCPU180.Click += new System.EventHandler(this.menuCPU180_Click);
			// 
			// menuCPU204
			// 
			this.menuCPU204.Text = "Fast (204 MHz)";
			this.menuCPU204.Click += new System.EventHandler(this.menuCPU204_Click);
			// 
			// menuCPU228
			// 
			this.menuCPU228.Text = "Ultra Fast (228 MHz)";
			this.menuCPU228.Click += new System.EventHandler(this.menuCPU228_Click);
			// 
			// menuItem3
			// 
			this.menuItem3.Text = "-";
			// 
			// menuAboutTPC
			// 
			this.menuAboutTPC.Text = "About TPC";
			this.menuAboutTPC.Click += new System.EventHandler(this.menuAboutTPC_Click);
			// 
			// menuDebugInfo
			// 
			this.menuDebugInfo.Text = "Debug Info";
			this.menuDebugInfo.Click += new System.EventHandler(this.menuDebugInfo_Click);
			// 
			// timerCPUSample
			// 
			this.timerCPUSample.Interval = 250;
			this.timerCPUSample.Tick += new System.EventHandler(this.timerCPUSample_Tick);
			// 
			// label4
			// 
			this.label4.Font = new System.Drawing.Font("Segoe Condensed", 9F, System.Drawing.FontStyle.Bold);
			this.label4.Location = new System.Drawing.Point(3, -1);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(224, 20);
			this.label4.Text = "CPU Speed:";
			// 
			// LabelCPUSpeed
			// 
			this.LabelCPUSpeed.Font = new System.Drawing.Font("Segoe Condensed", 9F, System.Drawing.FontStyle.Regular);
			this.LabelCPUSpeed.Location = new System.Drawing.Point(3, 19);
			this.LabelCPUSpeed.Name = "LabelCPUSpeed";
			this.LabelCPUSpeed.Size = new System.Drawing.Size(224, 20);
			this.LabelCPUSpeed.Text = "-";
			// 
			// LabelTPCPowerState
			// 
			this.LabelTPCPowerState.Font = new System.Drawing.Font("Segoe Condensed", 9F, System.Drawing.FontStyle.Regular);
			this.LabelTPCPowerState.Location = new System.Drawing.Point(3, 59);
			this.LabelTPCPowerState.Name = "LabelTPCPowerState";
			this.LabelTPCPowerState.Size = new System.Drawing.Size(224, 20);
			this.LabelTPCPowerState.Text = "-";
			// 
			// label7
			// 
			this.label7.Font = new System.Drawing.Font("Segoe Condensed", 9F, System.Drawing.FontStyle.Bold);
			this.label7.Location = new System.Drawing.Point(3, 39);
			this.label7.Name = "label7";
			this.label7.Size = new System.Drawing.Size(224, 20);
			this.label7.Text = "TPC Power State:";
			// 
			// timerCPUWait
			// 
			this.timerCPUWait.Interval = 10000;
			this.timerCPUWait.Tick += new System.EventHandler(this.timerCPUWait_Tick);
			// 
			// LabelAppStatus
			// 
			this.LabelAppStatus.Font = new System.Drawing.Font("Segoe Condensed", 9F, System.Drawing.FontStyle.Regular);
			this.LabelAppStatus.Location = new System.Drawing.Point(3, 162);
			this.LabelAppStatus.Name = "LabelAppStatus";
			this.LabelAppStatus.Size = new System.Drawing.Size(234, 60);
			this.LabelAppStatus.Text = "Waiting for status change...";
			this.LabelAppStatus.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// label1
			// 
			this.label1.Font = new System.Drawing.Font("Segoe Condensed", 8F, System.Drawing.FontStyle.Regular);
			this.label1.Location = new System.Drawing.Point(3, 222);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(234, 40);
			this.label1.Text = "Tornado PowerControl\r\n(c)2006 Fendenia LLC";
			this.label1.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// timerPowerUpdate
			// 
			this.timerPowerUpdate.Interval = 10000;
			this.timerPowerUpdate.Tick += new System.EventHandler(this.timerPowerUpdate_Tick);
			// 
			// Form1
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(131F, 131F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.AutoScroll = true;
			this.ClientSize = new System.Drawing.Size(240, 266);
			this.Controls.Add(this.LabelAppStatus);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.LabelTPCPowerState);
			this.Controls.Add(this.label7);
			this.Controls.Add(this.LabelCPUSpeed);
			this.Controls.Add(this.label4);
			this.KeyPreview = true;
			this.Menu = this.mainMenu1;
			this.Name = "Form1";
			this.Text = appTitle;
			this.Closed += new System.EventHandler(this.Form1_Closed);
			this.Closing += new System.ComponentModel.CancelEventHandler(this.Form1_Closing);
			this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.Form1_KeyDown);
			this.Load += new System.EventHandler(this.Form1_Load);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// AutoScrollPosition reads back negative offsets, so each case negates them before adding
		/// a step. For example, when scrolled 84 down, Y reads -84 and Down sets 126.
		/// </summary>
		private void Form1_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			switch (e.KeyCode)
			{
				case Keys.Up:
					AutoScrollPosition = new Point(-AutoScrollPosition.X, -AutoScrollPosition.Y - 42);
					break;
				case Keys.Down:
					AutoScrollPosition = new Point(-AutoScrollPosition.X, -AutoScrollPosition.Y + 42);
					break;
				case Keys.Left:
					AutoScrollPosition = new Point(-AutoScrollPosition.X - 21, -AutoScrollPosition.Y);
					break;
				case Keys.Right:
					AutoScrollPosition = new Point(-AutoScrollPosition.X + 21, -AutoScrollPosition.Y);
					break;
				default:
					break;
			}
			// Number keys 1, 2 and 3 act as the Toggle, Dim and Bright menu items.
			switch (e.KeyCode)
			{
				case Keys.D1:
					menuBrightnessToggle_Click(null, null);
					break;
				case Keys.D2:
					menuBrightnessDim_Click(null, null);
					break;
				case Keys.D3:
					menuBrightnessBright_Click(null, null);
					break;
				default:
					break;
			}
			switch (e.KeyCode)
			{
				case Keys.F9:
					menuDebugInfo_Click(null, null);
					break;
				default:
					break;
			}
		}

		// The main entry point for the application.
		static void Main(string[] args) 
		{
			// Stored statically because Form1_Load reads the arguments later on the form instance.
			cmdArgs = args;
			Application.Run(new Form1());
		}

		/// <summary>
		/// The order matters. Settings load from the registry, then the command line overrides
		/// them, then the backlight is set. After that the queue is created, the thread started and
		/// notifications requested, and the form pumps messages for a second before requesting the
		/// on state again.
		/// </summary>
		private void Form1_Load(object sender, System.EventArgs e)
		{
			// Both child forms are created only here. Handlers that run earlier find debugInfo
			// null and skip it.
			debugInfo = new DebugInfo(this);	// make the debug info form
			cpuSettings = new CPUSettings(this);
			SpeedIcon.Icon = Properties.Resources.Speed116;

			string tempValue;

			#region Registry

			// Each missing value is written back with its default, so later reads, such as
			// RegistryEventHandler's, find it.
			tempValue = RegistryGetValue("Brightness");
			if(tempValue == null)
			{
				RegistrySetValue("Brightness", "bright");
				settingBrightness = "bright";
			}
			else
			{
				settingBrightness = tempValue.ToLower();
			}

			tempValue = RegistryGetValue("CPUSpeed");
			if(tempValue == null)
			{
				RegistrySetValue("CPUSpeed", "180");
				settingCPUSpeed = "180";
			}
			else
			{
				settingCPUSpeed = tempValue.ToLower();
			}

			tempValue = RegistryGetValue("CPUAutomatic");
			if(tempValue == null)
			{
				RegistrySetValue("CPUAutomatic", "false");
				settingCPUAutomatic = "false";
			}
			else
			{
				settingCPUAutomatic = tempValue.ToLower();
			}

			tempValue = RegistryGetValue("CPUAuto1");
			if(tempValue == null)
			{
				RegistrySetValue("CPUAuto1", "132");
				settingCPUAuto1 = "132";
			}
			else
			{ settingCPUAuto1 = tempValue; }

			tempValue = RegistryGetValue("CPUAuto2");
			if(tempValue == null)
			{
				RegistrySetValue("CPUAuto2", "180");
				settingCPUAuto2 = "180";
			}
			else
			{ settingCPUAuto2 = tempValue; }

			tempValue = RegistryGetValue("CPUAuto3");
			if(tempValue == null)
			{
				RegistrySetValue("CPUAuto3", "228");
				settingCPUAuto3 = "228";
			}
			else
			{ settingCPUAuto3 = tempValue; }

			
			tempValue = RegistryGetValue("CPUSpeedIndicator");
			if(tempValue == null)
			{
				RegistrySetValue("CPUSpeedIndicator", "false");
				settingCPUSpeedIndicator = "false";
			}
			else
			{
				settingCPUSpeedIndicator = tempValue;
			}

			#endregion

			// Arguments apply left to right and case is ignored. "toggle" flips the value as it
			// stands after earlier arguments, so "dim toggle" ends bright. Unknown words are
			// ignored.
			if(cmdArgs.Length > 0)
			{
				for(int intArg = 0; intArg < cmdArgs.Length; intArg++)
				{
					if(cmdArgs[intArg].ToLower() == "hide")
					{
						settingFormHide = true;
					}
					else if(cmdArgs[intArg].ToLower() == "toggle")
					{
						if(settingBrightness == "bright")
						{
							settingBrightness = "dim";
							RegistrySetValue("Brightness", "dim");
						}
						else
						{
							settingBrightness = "bright";
							RegistrySetValue("Brightness", "bright");
						}
					}
					else if(cmdArgs[intArg].ToLower() == "dim")
					{
						settingBrightness = "dim";
						RegistrySetValue("Brightness", "dim");
					}
					else if(cmdArgs[intArg].ToLower() == "bright")
					{
						settingBrightness = "bright";
						RegistrySetValue("Brightness", "bright");
					}
				}
			}

			SetSystemPowerState(null, PowerState.POWER_STATE_ON, 0);
			// The backlight is first set to Unspecified (full), then lowered to D3 only for dim.
			SetDevicePower("BKL1:", POWER_NAME, DevicePowerState.Unspecified);
			if(settingBrightness == "dim")
				SetDevicePower("BKL1:", POWER_NAME, DevicePowerState.D3);

			Text = appTitle;
			// Manual reset, initially not signalled and unnamed. It stays signalled once set, so
			// every later check in the thread loop sees it.
			m_hEvtQuit=CreateEvent(0, true, false, null);
			// Created here but started only after the queue exists and appPath is set, because the
			// thread opens the queue by name and the handler uses appPath.
			m_th = new Thread(new ThreadStart(WaitThreadProc));
			try
			{
				m_hQueue = CreateMsgQueue("TPC_PowerEventWaitQueue",
					new MSGQUEUEOPTIONS());
			}
			catch(MissingMethodException)
			{
				MessageBox.Show("This application uses API not available on current " +
					"platform. Supported platforms are Windows CE.NET 4.1 devices, such " +
					"as Windows Mobile 2003", "Error");
				timeToExit = true;
				this.Close();
				return ;
			}
			// The executable's location gives its directory. The link files and OmapClock.exe are
			// looked up there, with a trailing backslash.
			appPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			if(!appPath.EndsWith("\\"))
				appPath = appPath + "\\";
			// The thread starts before notifications are requested, so its read handle is open
			// when the first broadcast arrives.
			m_th.Start();
			RequestPowerNotifications(m_hQueue, PowerEventType.PBT_TRANSITION);

			// wait 1 second to see if any power events show up
			int timeout = Environment.TickCount + 1000;
			// Pumping messages here lets handler calls posted by the thread run during this second
			// instead of waiting for Load to return.
			while(Environment.TickCount < timeout)
			{
				Application.DoEvents();
				Thread.Sleep(25);
			}
			
			SetSystemPowerState(null, PowerState.POWER_STATE_ON, 0);
		}

		/// <summary>
		/// Polls the quit event with a zero timeout and waits up to 100 ms for data. After the
		/// event is set, the loop ends within about 100 ms plus any handler still running.
		/// </summary>
		void WaitThreadProc()
		{
			MSGQUEUEOPTIONS options = new MSGQUEUEOPTIONS();
			options.bReadAccess = 1;
			IntPtr hReadQ =  CreateMsgQueue("TPC_PowerEventWaitQueue", options);
			while(WaitForSingleObject(m_hEvtQuit, 0) != WAIT_OBJECT_0)
			{
				if(WaitForSingleObject(hReadQ, 100) == WAIT_OBJECT_0)
				{
					POWER_BROADCAST pb = new POWER_BROADCAST(1024);

					int buffSize;
					int dwFlags;
					// Timeout 0 because the preceding wait has just reported data. Up to 1024
					// bytes are read into a fresh buffer each time.
					ReadMsgQueue(hReadQ, pb.Data, pb.Data.Length, out buffSize, 0, out dwFlags);
					if((pb.Message & PowerEventType.PBT_TRANSITION) == PowerEventType.PBT_TRANSITION)
					{
						string newSystemPowerStateString = Encoding.Unicode.GetString(pb.SystemPowerState, 0, pb.SystemPowerState.Length);
						// A repeat of the last flags and name is dropped unless a brightness menu
						// set updateRequested, so the same "on" state can be handled again.
						if(pb.Flags != stateSystemPowerStateFlag ||
							updateRequested == true ||
							stateSystemPowerStateString != newSystemPowerStateString)
						{
							stateSystemPowerStateString = newSystemPowerStateString;
							stateSystemPowerStateFlag = pb.Flags;
							updateRequested = false;
							// The handler runs on the UI thread and this thread waits until it
							// returns. BeginInvoke posts it there: Mono runs Invoke on the calling
							// thread while the form is loading, and timers enabled here never tick.
							this.EndInvoke(this.BeginInvoke((EventHandler)PowerTransitionEventHandler));
						}
					}
				}
			}
			CloseHandle(hReadQ);
			CloseHandle(m_hQueue);
			CloseHandle(m_hEvtQuit);
		}

		/// <summary>
		/// Unchecks every choice so UpdateMenuFlags can check only the ones that match.
		/// </summary>
		private void ClearMenuFlags ()
		{
			menuBrightnessBright.Checked = false;
			menuBrightnessDim.Checked = false;

			menuCPU116.Checked = false;
			menuCPU132.Checked = false;
			menuCPU180.Checked = false;
			menuCPU204.Checked = false;
			menuCPU228.Checked = false;

			menuCPUAutomatic.Checked = false;
		}

		/// <summary>
		/// A speed or brightness string matching no item leaves that group unchecked. Automatic
		/// mode disables the manual speed items so only the sampler changes the speed.
		/// </summary>
		private void UpdateMenuFlags()
		{
			ClearMenuFlags();

			#region CPU
			if(settingCPUSpeed == "116")
			{
				menuCPU116.Checked = true;
			}
			else if(settingCPUSpeed == "132")
			{
				menuCPU132.Checked = true;
			}
			else if(settingCPUSpeed == "180")
			{
				menuCPU180.Checked = true;
			}
			else if(settingCPUSpeed == "204")
			{
				menuCPU204.Checked = true;
			}
			else if(settingCPUSpeed == "228")
			{
				menuCPU228.Checked = true;
			}
			#endregion
			if(settingCPUAutomatic == "true")
			{
				menuCPUAutomatic.Checked = true;
				menuCPU116.Enabled = false;
				menuCPU132.Enabled = false;
				menuCPU180.Enabled = false;
				menuCPU204.Enabled = false;
				menuCPU228.Enabled = false;
			}
			else
			{
				menuCPU116.Enabled = true;
				menuCPU132.Enabled = true;
				menuCPU180.Enabled = true;
				menuCPU204.Enabled = true;
				menuCPU228.Enabled = true;
			}

			if(settingBrightness == "dim")
			{
				menuBrightnessDim.Checked = true;
			}
			else if(settingBrightness == "bright")
			{
				menuBrightnessBright.Checked = true;
			}
		}

		/// <summary>
		/// Runs on the UI thread. The first call moves the desktop to the front when "hide" was
		/// given. Each call reloads brightness and speed from the registry so outside changes take
		/// effect.
		/// </summary>
		private void PowerTransitionEventHandler(object sender, EventArgs e)
		{
			if(!initializeComplete)
			{
				if(settingFormHide)
				{
					SetForegroundWindow(GetDesktopWindow());
				}
				initializeComplete = true;
			}
			RegistryEventHandler();
			try
			{
				UpdateMenuFlags();
			}
			catch{}

			#region DevicePowerState
			DevicePowerState backlightState;
			GetDevicePower("BKL1:", POWER_NAME, out backlightState);
			#endregion

			if(debugInfo != null)
			{
				try
				{
					debugInfo.LabelSystemPowerStateFlag.Text = stateSystemPowerStateFlag.ToString();
					debugInfo.LabelSystemPowerStateString.Text = stateSystemPowerStateString;
				}
				catch {}
			}

			// Starts the status text with a timestamp; RunLinkFile and the unknown-state branch
			// append to it.
			LabelAppStatus.Text = DateTime.Now.ToString() + "\r\n";

			if(settingBrightness == "dim")
			{
				LabelTPCPowerState.Text = "Low Light (Dim)";
			}
			else
			{
				LabelTPCPowerState.Text = "Full Power (Bright)";
			}
			
			#region PowerState
			// State names are compared case-sensitively against the name taken from the broadcast.
			if(string.Compare("on", stateSystemPowerStateString) == 0)	// power on
			{
				if(settingBrightness == "dim")
				{
					SetDevicePower("BKL1:", POWER_NAME, DevicePowerState.D3);	// turn down the lights	
				}
				else
				{
					SetDevicePower("BKL1:", POWER_NAME, DevicePowerState.Unspecified);	// turn up the lights
				}
				RunOMAPClock(settingCPUSpeed);	// power on

				// The sampling baseline is reset so the first load sample does not cover time
				// spent in another state.
				startTick = Environment.TickCount;
				startIdle = GetIdleTime();
				timerCPUSample.Enabled = true;
				timerPowerUpdate.Enabled = true;

				RunLinkFile("Power_On.lnk");
			}
			else if(string.Compare("backlightoff", stateSystemPowerStateString) == 0)	// power off lite
			{
				SetDevicePower("BKL1:", POWER_NAME, DevicePowerState.D3);	// turn down the lights

				RunLinkFile("Power_BacklightOff.lnk");
			}
			else if(string.Compare("useridle", stateSystemPowerStateString) == 0)	// power off
			{
				SetDevicePower("BKL1:", POWER_NAME, DevicePowerState.Unspecified);	// backlight
				RunLinkFile("Power_UserIdle.lnk");

				timerCPUSample.Enabled = false;	// cpu
				timerCPUWait.Enabled = false;
				timerPowerUpdate.Enabled = false;
			}
			else	// unknown state
			{
				LabelAppStatus.Text = LabelAppStatus.Text + "Unknown state!";
			}
			#endregion

			#region DevicePowerState
			// Read after the changes above, so the debug form and stateDevicePowerStateFlag show
			// the resulting backlight state.
			GetDevicePower("BKL1:", POWER_NAME, out backlightState);
			if(debugInfo != null)
			{
				try
				{
					debugInfo.LabelDevicePowerStateFlag.Text = backlightState.ToString();
				}
				catch {}
			}
			stateDevicePowerStateFlag = backlightState;
			#endregion
		}

		/// <summary>
		/// Returns false if any step throws, for example when OmapClock.exe is missing from
		/// appPath. The label and icon update only after the processes have started.
		/// </summary>
		public bool RunOMAPClock(string speed)
		{
			Process proc;
			try
			{
				UpdateMenuFlags();
			}
			catch{}
			try
			{
				// For any target other than 180, the clock is first set to 180 and then to the
				// target. The target is set only once the 180 run has finished.
				if(speed != "180")
				{
					proc = new Process();
					proc.StartInfo.FileName = appPath + "OmapClock.exe";
					proc.StartInfo.Arguments = "-clock " + "180";
					proc.Start();
					proc.WaitForExit();
					proc.Close();
				}
				proc = new Process();
				proc.StartInfo.FileName = appPath + "OmapClock.exe";
				proc.StartInfo.Arguments = "-clock " + speed;
				proc.Start();
				// Closing the Process object does not wait for it, so the final clock change may
				// still be running when this method returns.
				proc.Close();
				
				if(settingCPUAutomatic == "true")
				{
					LabelCPUSpeed.Text = "Automatic - ";
				}
				else
				{
					LabelCPUSpeed.Text = "Manual - ";
				}
				LabelCPUSpeed.Text = LabelCPUSpeed.Text + speed + " MHz";	// not really the real cpu speed due to sleeping. whatever.

				#region SpeedIcon
				// Only the exact string "false" hides the icon; any other value shows it. A speed
				// with no case, such as "100", keeps the previous icon.
				if(settingCPUSpeedIndicator == "false")
				{
					if(SpeedIcon.Visible == true)
						SpeedIcon.Visible = false;
				}
				else
				{
					if(SpeedIcon.Visible == false)
						SpeedIcon.Visible = true;

					switch(speed)
					{
						case "116":
							SpeedIcon.Icon = Properties.Resources.Speed116;
							break;
						case "132":
							SpeedIcon.Icon = Properties.Resources.Speed132;
							break;
						case "180":
							SpeedIcon.Icon = Properties.Resources.Speed180;
							break;
						case "204":
							SpeedIcon.Icon = Properties.Resources.Speed204;
							break;
						case "228":
							SpeedIcon.Icon = Properties.Resources.Speed228;
							break;
						case "240":
							SpeedIcon.Icon = Properties.Resources.Speed240;
							break;
						default:
							break;
					}
				}
				#endregion
			}
			catch
			{
				LabelCPUSpeed.Text = "OMAPClock failed! Check if file exists.";
				return false;
			}

			return true;
		}

		/// <summary>
		/// The file is read only to check that it is non-empty. A read that throws is reported as a
		/// missing file, while a start failure has its own message. The Process object is closed on
		/// every path.
		/// </summary>
		private void RunLinkFile(string linkFile)
		{
			Process proc = new Process();
			string linkText = "";
			proc.StartInfo.FileName = appPath + linkFile;
			try
			{
				linkText = FileHelper.ReadAllText(proc.StartInfo.FileName);

				if(linkText != "")
				{
					try
					{
						proc.Start();
						LabelAppStatus.Text = LabelAppStatus.Text + "Started process " + linkFile;
					}
					catch
					{
						LabelAppStatus.Text = LabelAppStatus.Text + "Failed to start process " + linkFile;
					}
				}
				else
				{
					LabelAppStatus.Text = LabelAppStatus.Text + "Skipped " + linkFile + " (Empty Link)";
				}
			}
			catch
			{
				LabelAppStatus.Text = LabelAppStatus.Text + "Skipped " + linkFile + " (File Does Not Exist)";
			}
			proc.Close();
		}

		/// <summary>
		/// Callers always add a sample before calling, so num is never empty. With 10 samples
		/// summing to 250, the result is 25.
		/// </summary>
		private double Average(double[] num)
		{
			double sum = 0;
			for(int i = 0; i < num.Length; i++)
			{
				sum += num[i];
			}
			double average = sum / Convert.ToDouble(num.Length);
			return average;
		}

		/// <summary>
		/// CreateSubKey opens the key and creates it if absent. A missing value returns null, and a
		/// value that is not a string makes the cast throw.
		/// </summary>
		public static string RegistryGetValue(string vName)
		{
			string rootRegistry = "Software\\TornadoPowerControl";
			string vValue = "";
			RegistryKey hKey = Registry.LocalMachine.CreateSubKey(rootRegistry);
			vValue = (string)hKey.GetValue(vName);
			hKey.Close();
			return vValue;
		}

		/// <summary>
		/// Returns true whenever it returns; registry errors propagate as exceptions.
		/// </summary>
		public bool RegistrySetValue(string vName, string vValue)
		{
			string rootRegistry = "Software\\TornadoPowerControl";
			RegistryKey hKey = Registry.LocalMachine.CreateSubKey(rootRegistry);
			hKey.SetValue(vName, vValue, Microsoft.Win32.RegistryValueKind.String);
			hKey.Close();
			return true;
		}

		/// <summary>
		/// Reloads only brightness and CPU speed, taking the values as stored, and rewrites the
		/// defaults if the values were deleted.
		/// </summary>
		private void RegistryEventHandler ()
		{
			settingBrightness = RegistryGetValue("Brightness");
			if(settingBrightness == null)
			{
				RegistrySetValue("Brightness", "bright");
				settingBrightness = "bright";
			}
			settingCPUSpeed = RegistryGetValue("CPUSpeed");
			if(settingCPUSpeed == null)
			{
				RegistrySetValue("CPUSpeed", "180");
				settingCPUSpeed = "180";
			}
		}

		/// <summary>
		/// Any value other than "dim" becomes "dim".
		/// </summary>
		private void menuBrightnessToggle_Click(object sender, System.EventArgs e)
		{
			if(settingBrightness == "dim")
			{
				settingBrightness = "bright";
				RegistrySetValue("Brightness", "bright");
			}
			else
			{
				settingBrightness = "dim";
				RegistrySetValue("Brightness", "dim");
			}
			// Set before requesting the on state, so the thread does not drop the resulting
			// broadcast as unchanged.
			updateRequested = true;
			SetSystemPowerState(null, PowerState.POWER_STATE_ON, 0);
		}

		private void menuBrightnessDim_Click(object sender, System.EventArgs e)
		{
			settingBrightness = "dim";
			RegistrySetValue("Brightness", "dim");
			updateRequested = true;
			SetSystemPowerState(null, PowerState.POWER_STATE_ON, 0);
		}

		private void menuBrightnessBright_Click(object sender, System.EventArgs e)
		{
			settingBrightness = "bright";
			RegistrySetValue("Brightness", "bright");
			updateRequested = true;
			SetSystemPowerState(null, PowerState.POWER_STATE_ON, 0);
		}

		/// <summary>
		/// The speed is saved, then applied. These items are disabled while automatic mode is on.
		/// </summary>
		private void menuCPU116_Click(object sender, System.EventArgs e)
		{
			settingCPUSpeed = "116";
			RegistrySetValue("CPUSpeed", settingCPUSpeed);
			RunOMAPClock(settingCPUSpeed);
		}

		private void menuCPU132_Click(object sender, System.EventArgs e)
		{
			settingCPUSpeed = "132";
			RegistrySetValue("CPUSpeed", settingCPUSpeed);
			RunOMAPClock(settingCPUSpeed);
		}

		private void menuCPU180_Click(object sender, System.EventArgs e)
		{
			settingCPUSpeed = "180";
			RegistrySetValue("CPUSpeed", settingCPUSpeed);
			RunOMAPClock(settingCPUSpeed);
		}

		private void menuCPU204_Click(object sender, System.EventArgs e)
		{
			settingCPUSpeed = "204";
			RegistrySetValue("CPUSpeed", settingCPUSpeed);
			RunOMAPClock(settingCPUSpeed);
		}

		private void menuCPU228_Click(object sender, System.EventArgs e)
		{
			settingCPUSpeed = "228";
			RegistrySetValue("CPUSpeed", settingCPUSpeed);
			RunOMAPClock(settingCPUSpeed);
		}

		/// <summary>
		/// Switching either way resets the speed to 180 in memory and on the device, but not in the
		/// CPUSpeed registry value. The new mode is already in memory when RunOMAPClock refreshes
		/// the menus.
		/// </summary>
		private void menuCPUAutomatic_Click(object sender, System.EventArgs e)
		{
			if(settingCPUAutomatic == "true")
			{
				settingCPUAutomatic = "false";
			}
			else
			{
				settingCPUAutomatic = "true";
			}
			settingCPUSpeed = "180";
			RunOMAPClock(settingCPUSpeed);
			RegistrySetValue("CPUAutomatic", settingCPUAutomatic);
		}

		private void menuExit_Click(object sender, System.EventArgs e)
		{
			// Without this flag, Form1_Closing cancels the close.
			timeToExit = true;
			Close();
		}

		/// <summary>
		/// updateRequested is set on the UI thread and read and cleared on the power thread.
		/// settingFormHide comes from the "hide" argument, and initializeComplete becomes true on
		/// the first handler call.
		/// </summary>
		private static bool timeToExit = false;
		private bool settingFormHide;
		private static bool updateRequested = false;
		private bool initializeComplete;

		private void Form1_Closed(object sender, System.EventArgs e)
		{
		}

		private void Form1_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Closing is cancelled unless it comes from the Exit menu or from a load on a platform
			// that lacks the queue API. Any other close only leaves the app running in the background.
			if(!timeToExit)
			{
				e.Cancel = true;
				return;
			}
			// Puts the clock back to 180 before the quit event is signalled.
			RunOMAPClock("180");
			try
			{
				EventModify(m_hEvtQuit, EVENT_SET);
			}
			catch {}
			finally
			{
				SetDevicePower("BKL1:", POWER_NAME, DevicePowerState.Unspecified);
				timerCPUSample.Enabled = false;
				timerCPUWait.Enabled = false;
			}
			// Pumps messages for about a second (100 × 10 ms) so the thread can finish a handler
			// call that waits on the UI thread and then leave its loop.
			for(int i = 0; i < 100; i++)
			{
				Thread.Sleep(10);
				Application.DoEvents();
			}
		}

		/// <summary>
		/// Acts as a one-shot timer: ten seconds after being enabled it switches itself off. While
		/// it is enabled, automatic mode does not step down.
		/// </summary>
		private void timerCPUWait_Tick(object sender, System.EventArgs e)
		{
			timerCPUWait.Enabled = false;
		}

		private void menuAboutTPC_Click(object sender, System.EventArgs e)
		{
			string strAbout = "";
			strAbout = strAbout + appTitle + " 2.0 Beta 4" + "\r\n" + "(c)2006 Fendenia LLC";
			strAbout = strAbout + "\r\n" + "\r\n";
			strAbout = strAbout + "Power_On.lnk, Power_BacklightOff.lnk, Power_UserIdle.lnk should be in " + appPath + " for custom events to run.";

			MessageBox.Show(strAbout, "About TPC");
		}

		/// <summary>
		/// Load is the share of elapsed time not spent idle. For example, 250 ms elapsed with 200
		/// ms idle gives 100 - 80 = 20%.
		/// </summary>
		private void timerCPUSample_Tick(object sender, System.EventArgs e)
		{
			int thisTick = Environment.TickCount;
			int thisIdle = GetIdleTime();

			int thisDeltaTick = (thisTick - startTick);
			int thisDeltaIdle = (thisIdle - startIdle);

			#region Ultra Slim
			// A tick less than 150 ms after the baseline is skipped without resetting it, so the
			// next tick measures a longer window. This guard also keeps the divisor above zero.
			if(thisDeltaTick < (timerCPUSample.Interval - 100))
			{
				return;
			}
			#endregion

			int percentLoad = 100 - (thisDeltaIdle * 100) / thisDeltaTick;
			cpuSampleShort.Add(percentLoad);
			if(cpuSampleShort.Count > 10)
			{
				cpuSampleShort.RemoveAt(0);
			}
			percentLoadAvgShort = (int)Average((double[])cpuSampleShort.ToArray(typeof(double)));
			cpuSampleLong.Add(percentLoad);
			if(cpuSampleLong.Count > 100)
			{
				cpuSampleLong.RemoveAt(0);
			}
			percentLoadAvgLong = (int)Average((double[])cpuSampleLong.ToArray(typeof(double)));


			// At normal speed, a short average above 33 turns the wait timer off and on again,
			// which restarts its 10-second countdown and keeps normal speed held.
			if(settingCPUSpeed == settingCPUAuto2)
			{
				// kill the timer early, load getting up
				if(percentLoadAvgShort > 33)
				{
					timerCPUWait.Enabled = false;
					timerCPUWait.Enabled = true;
				}
			}

			// Branches are tried in order. For example, a short average of 70 goes to the high
			// speed. A short average of 20 with a long one of 40 matches none of the first three,
			// and if the speed is high and no wait is running it drops to normal. Averages of
			// exactly 33 or 66 fall outside the middle range.
			if(settingCPUAutomatic == "true")
			{
				bool runOMAPClock = false;
				// Super low power, short and long avg low and no wait in progress
				if( (percentLoadAvgShort < 33) && (percentLoadAvgLong < 33) && (timerCPUWait.Enabled == false))
				{
					if(settingCPUSpeed != settingCPUAuto1)
					{
						settingCPUSpeed = settingCPUAuto1;
						runOMAPClock = true;
					}
				}
				// Turbo! short avg super high
				else if(percentLoadAvgShort > 66)
				{
					if(settingCPUSpeed != settingCPUAuto3)
					{
						settingCPUSpeed = settingCPUAuto3;
						runOMAPClock = true;
					}
				}
				// Normal
				else if( (percentLoadAvgShort < 66) && (percentLoadAvgShort > 33) && (timerCPUWait.Enabled == false))
				{
					if(settingCPUSpeed != settingCPUAuto2)
					{
						settingCPUSpeed = settingCPUAuto2;
						runOMAPClock = true;
					}
				}
				// boost detect for low power
				else if( (settingCPUSpeed == settingCPUAuto1) && (percentLoadAvgShort > 33))
				{
					settingCPUSpeed = settingCPUAuto2;
					runOMAPClock = true;
				}
				else if( (settingCPUSpeed == settingCPUAuto3) && (timerCPUWait.Enabled == false))
				{
					settingCPUSpeed = settingCPUAuto2;
					runOMAPClock = true;
				}

				// Each change is saved, applied and followed by a fresh wait period, so the next
				// step down comes no sooner than 10 s later.
				if(runOMAPClock)
				{
					RegistrySetValue("CPUSpeed", settingCPUSpeed);
					RunOMAPClock(settingCPUSpeed);
					timerCPUWait.Enabled = true;
				}
			}

			if(debugInfo != null)
			{
				try
				{
					if(debugInfo.Visible == true)
					{
						debugInfo.CPULoadAverageShort.Text = percentLoadAvgShort.ToString() + "%";
						debugInfo.CPULoadAverageLong.Text = percentLoadAvgLong.ToString() + "%";
					}
				}
				catch {}
			}

			#region Ultra Slim
			// The baseline is reset only after a counted sample, so each sample covers the time
			// since the last one.
			startTick = Environment.TickCount;
			startIdle = GetIdleTime();
			#endregion
		}

		/// <summary>
		/// Hides the main form while the debug form is shown, and fills the power readings at once
		/// instead of waiting up to 10 s for the timer.
		/// </summary>
		private void menuDebugInfo_Click(object sender, System.EventArgs e)
		{
			if(debugInfo == null)
			{
				return;
			}
			debugInfo.Show();
			Hide();
			timerPowerUpdate_Tick(null, null);
		}

		/// <summary>
		/// Does nothing unless the debug form exists and is visible. Current and voltage are shown
		/// as the raw numbers the call returns, with mA and mV labels.
		/// </summary>
		private void timerPowerUpdate_Tick(object sender, System.EventArgs e)
		{
			string powerStatus = "";

			#region Ultra Slim
			if(debugInfo == null)
			{
				return;
			}
			if(debugInfo.Visible != true)
			{
				return;
			}
			#endregion

			if(GetSystemPowerStatusEx2(stateSystemPowerStatus2, (uint)Marshal.SizeOf(stateSystemPowerStatus2), true) == (uint)Marshal.SizeOf(stateSystemPowerStatus2))
			{
				try
				{
					powerStatus = powerStatus + (stateSystemPowerStatus2.BatteryCurrent) + " mA (Current Drain)" + "\r\n";
					powerStatus = powerStatus + (stateSystemPowerStatus2.BatteryVoltage) +  " mV (Battery Voltage)" + "\r\n";
					if(stateSystemPowerStatus2.ACLineStatus == ACLineStatus.Online)
					{
						powerStatus = powerStatus + "Charging ON";
					}
					else
					{
						powerStatus = powerStatus + "Charging OFF";
					}
					debugInfo.LabelSystemPowerDrain.Text = powerStatus;
				}
				catch{}
			}
			else
			{
				try
				{
				    powerStatus = powerStatus + "- mA (Current Drain)" + "\r\n";
					powerStatus = powerStatus + "- mV (Battery Voltage)" + "\r\n";
					powerStatus = powerStatus + "-";
					debugInfo.LabelSystemPowerDrain.Text = powerStatus;
				}
				catch{}
			}
		}

		/// <summary>
		/// The combo boxes are preselected by the stored strings. If that throws, a message is
		/// shown but the form still opens.
		/// </summary>
		private void menuCPUSettings_Click(object sender, System.EventArgs e)
		{
			if(cpuSettings == null)
				cpuSettings = new CPUSettings(this);
			try
			{
				cpuSettings.speedSlow.SelectedItem = settingCPUAuto1;
				cpuSettings.speedNormal.SelectedItem = settingCPUAuto2;
				cpuSettings.speedFast.SelectedItem = settingCPUAuto3;
				if(settingCPUSpeedIndicator == "true")
				{
					cpuSettings.CPUSpeedIndicator.Checked = true;
				}
				else
				{
					cpuSettings.CPUSpeedIndicator.Checked = false;
				}
			}
			catch
			{
				MessageBox.Show("The values in the registry for CPU Auto Speed are incorrect. Please update them", "TPC Error");
			}
			cpuSettings.Show();
			Hide();
		}
	}
}
