/*
 * Drives TornadoPowerControl's form through the shared Program helper. Each test starts the app on
 * a fresh registry, then uses menus, keys, power broadcasts or direct handler calls. It checks the
 * labels, stored settings, backlight level and the output of the clock tool. Sample stands in for
 * the sampling timer: it rewinds the fields the load is measured from and then calls the timer's
 * handler. The automatic speed test can then feed exact loads.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Tests
{
	public class TornadoPowerControlTests
	{
		const string Status = "LabelAppStatus";

		static Program Main(string[] args, params string[] settings)
		{
			return Program.Start(typeof(TornadoPowerControl.Form1), Status, args, settings);
		}

		/// <summary>
		/// Broadcasts a system power state, then waits until the status label ends with the
		/// expected text; it fails after roughly ten seconds.
		/// </summary>
		void Transition(Program app, string state, string shows)
		{
			Program.SetSystemPowerState(state, 0, 0);
			app.Until(() => app.Text(Status).EndsWith(shows), state + " shows " + shows);
		}

		/// <summary>Gives the load sampler one sample of the given load.</summary>
		void Sample(Program app, int load)
		{
			// Moves the sample start 1000 ms into the past.
			app.SetField("startTick", Environment.TickCount - 1000);
			// Sets idle time back by (100 - load) * 10 ms of those 1000 ms. For load 50 that is
			// 500 ms idle, a 50% idle fraction, so the sampler measures 50% load.
			app.SetField("startIdle", Program.GetIdleTime() - (100 - load) * 10);
			app.Call("timerCPUSample_Tick");
		}

		[Fact]
		public void StartWritesDefaultsAppliesArgumentsInOrderAndShowsTheFirstTransition()
		{
			// Order matters: dim, then toggle to bright, then hide, then the unknown word, then
			// toggle back to dim, which is why the stored brightness ends as "dim".
			using (Program app = Main(new[] { "dim", "toggle", "hide", "unknown", "toggle" }))
			{
				Assert.Equal("dim", Program.Setting("Brightness"));
				// With no settings given, Start writes these defaults: 180 manual, automatic
				// speeds 132, 180 and 228, and no indicator.
				Assert.Equal(new[] { "180", "false", "132", "180", "228", "false" },
					new[] { "CPUSpeed", "CPUAutomatic", "CPUAuto1", "CPUAuto2", "CPUAuto3", "CPUSpeedIndicator" }.Select(Program.Setting));
				Assert.True((bool)app.Field("settingFormHide"));
				Assert.Equal("Manual - 180 MHz", app.Text("LabelCPUSpeed"));
				Assert.Equal("Low Light (Dim)", app.Text("LabelTPCPowerState"));
				Assert.Equal(3, Program.Backlight());
				// Start deleted every .lnk file, so the first transition skips Power_On.lnk.
				Assert.Matches("^\\d.*\\r\\nSkipped Power_On.lnk \\(File Does Not Exist\\)$", app.Text(Status));
			}
		}

		[Fact]
		public void EachPowerTransitionSetsTheBacklightAndRunsItsLinkFile()
		{
			using (Program app = Main(new string[0]))
			{
				// Three links test three outcomes. An empty file is skipped as an empty link. A
				// non-runnable file with text fails to start. The runnable script (mode 0755)
				// starts.
				Program.Link("Power_BacklightOff.lnk", "", false);
				Program.Link("Power_UserIdle.lnk", "not a program", false);
				Program.Link("Power_On.lnk", "#!/bin/sh\n", true);

				Transition(app, "backlightoff", "Skipped Power_BacklightOff.lnk (Empty Link)");
				Assert.Equal(3, Program.Backlight());
				Transition(app, "useridle", "Failed to start process Power_UserIdle.lnk");
				Assert.Equal(0, Program.Backlight());
				// The load sampler is stopped while the user is idle and is running again after
				// "on".
				Assert.False(((Timer)app.Field("timerCPUSample")).Enabled);
				Transition(app, "on", "Started process Power_On.lnk");
				Assert.True(((Timer)app.Field("timerCPUSample")).Enabled);
				Transition(app, "resuming", "Unknown state!");
				// The raw state name also reaches the debug screen's label.
				Assert.Equal("resuming", app.Text("LabelSystemPowerStateString", app.Field("debugInfo")));
			}
		}

		[Fact]
		public void BrightnessMenusAndKeysSaveAndApplyTheBrightness()
		{
			using (Program app = Main(new string[0]))
			{
				Action<Action, string> choose = (act, brightness) =>
				{
					act();
					app.Until(() => app.Text("LabelTPCPowerState") == (brightness == "dim" ? "Low Light (Dim)" : "Full Power (Bright)"), brightness);
					Assert.Equal(brightness, Program.Setting("Brightness"));
					Assert.Equal(brightness == "dim" ? 3 : 0, Program.Backlight());
					// The two brightness menu items are checked so that exactly one matches the
					// current brightness.
					Assert.Equal(brightness == "dim", app.Is("menuBrightnessDim"));
					Assert.Equal(brightness == "bright", app.Is("menuBrightnessBright"));
				};
				choose(() => app.Click("menuBrightnessDim"), "dim");
				choose(() => app.Click("menuBrightnessToggle"), "bright");
				choose(() => app.Key(Keys.D1), "dim");
				choose(() => app.Key(Keys.D3), "bright");
				choose(() => app.Key(Keys.D2), "dim");
				choose(() => app.Click("menuBrightnessBright"), "bright");
			}
		}

		[Fact]
		public void ManualSpeedRunsTheClockToolAndIsSaved()
		{
			using (Program app = Main(new string[0]))
			{
				string[] clock = Program.Clock(() => app.Click("menuCPU204"), "clock set to 180 MHz", "clock set to 204 MHz");
				// Compared in order here: the 180 MHz line comes before the 204 MHz line.
				Assert.Equal(new[] { "clock set to 180 MHz", "clock set to 204 MHz" }, clock);
				Assert.Equal("204", Program.Setting("CPUSpeed"));
				Assert.Equal("Manual - 204 MHz", app.Text("LabelCPUSpeed"));
				Assert.True(app.Is("menuCPU204"));
				Assert.False(app.Is("menuCPU180"));
			}
		}

		[Fact]
		public void AutomaticSpeedFollowsTheLoad()
		{
			// The manual speed is stored as 204, but switching to automatic must start at the
			// normal speed, 180 by default.
			using (Program app = Main(new string[0], "CPUSpeed", "204"))
			{
				// Stopping the timer leaves Sample as the only source of load samples, so each
				// step below is deterministic.
				app.Invoke(() => ((Timer)app.Field("timerCPUSample")).Enabled = false);
				app.Click("menuCPUAutomatic");
				Assert.Equal("true", Program.Setting("CPUAutomatic"));
				Assert.Equal("Automatic - 180 MHz", app.Text("LabelCPUSpeed"));
				// The manual speed menu items are disabled while the speed is automatic.
				Assert.False((bool)app.Invoke(() => ((MenuItem)app.Field("menuCPU116")).Enabled));

				// Full load moves straight to the fast speed, 228, and stores it as CPUSpeed.
				Sample(app, 100);
				Assert.Equal("Automatic - 228 MHz", app.Text("LabelCPUSpeed"));
				Assert.Equal("228", Program.Setting("CPUSpeed"));
				// The wait after a change holds the speed until it ends.
				Sample(app, 0);
				Assert.Equal("Automatic - 228 MHz", app.Text("LabelCPUSpeed"));
				// Calling the wait timer's handler ends the wait, so the 50% sample can bring the
				// speed back to normal.
				app.Call("timerCPUWait_Tick");
				Sample(app, 50);
				Assert.Equal("Automatic - 180 MHz", app.Text("LabelCPUSpeed"));
				// At the normal speed, load above a third restarts the wait, which holds it.
				for (int i = 0; i < 10; i++)
					Sample(app, 0);
				Assert.Equal("Automatic - 180 MHz", app.Text("LabelCPUSpeed"));
				// Only after the wait ends does a zero-load sample drop the speed to the slow
				// speed, 132.
				app.Call("timerCPUWait_Tick");
				Sample(app, 0);
				Assert.Equal("Automatic - 132 MHz", app.Text("LabelCPUSpeed"));
			}
		}

		[Fact]
		public void CpuSettingsShowsTheStoredSpeedsAndSavesTheChoice()
		{
			// CPUAuto2 is not given, so the normal list shows the default 180.
			using (Program app = Main(new string[0], "CPUAuto1", "116", "CPUAuto3", "240", "CPUSpeedIndicator", "true"))
			{
				app.Click("menuCPUSettings");
				var screen = (TornadoPowerControl.CPUSettings)app.Field("cpuSettings");
				// Opening the settings screen hides the main form.
				Assert.True((bool)app.Invoke(() => screen.Visible && !app.Form.Visible));
				Assert.Equal(new object[] { "116", "180", "240", true },
					app.Invoke(() => new object[] { screen.speedSlow.SelectedItem, screen.speedNormal.SelectedItem, screen.speedFast.SelectedItem, screen.CPUSpeedIndicator.Checked }));

				// The fast list is left alone, so 240 must survive the save.
				app.Invoke(() => { screen.speedSlow.SelectedItem = "132"; screen.speedNormal.SelectedItem = "204"; screen.CPUSpeedIndicator.Checked = false; return null; });
				app.Click("menuClose", screen);

				Assert.True((bool)app.Invoke(() => !screen.Visible && app.Form.Visible));
				Assert.Equal(new[] { "132", "204", "240", "false" }, new[] { "CPUAuto1", "CPUAuto2", "CPUAuto3", "CPUSpeedIndicator" }.Select(Program.Setting));
				// The main form's fields hold the same values as the registry after Close.
				Assert.Equal(new[] { "132", "204", "240", "false" }, new[] { "settingCPUAuto1", "settingCPUAuto2", "settingCPUAuto3", "settingCPUSpeedIndicator" }.Select(f => (string)app.Field(f)));
			}
		}

		[Fact]
		public void SpeedIndicatorFollowsTheSetting()
		{
			using (Program app = Main(new string[0], "CPUSpeedIndicator", "true"))
			{
				var icon = (OpenNETCF.Windows.Forms.NotifyIcon)app.Field("SpeedIcon");
				app.Click("menuCPU228");
				Assert.True(icon.Visible);
				Assert.NotNull(icon.Icon);
				// The field is changed without touching the registry, so this checks that the next
				// speed change reads the field.
				app.SetField("settingCPUSpeedIndicator", "false");
				app.Click("menuCPU132");
				Assert.False(icon.Visible);
			}
		}

		[Fact]
		public void DebugInfoShowsLoadStateAndBatteryAndF9GoesBack()
		{
			// An empty folder for COREDLL_POWER_SUPPLY means no battery data, so each reading
			// shows "-".
			string supply = Path.Combine(Path.GetTempPath(), "tpc-tests-power");
			if (Directory.Exists(supply))
				Directory.Delete(supply, true);
			Directory.CreateDirectory(supply);
			Environment.SetEnvironmentVariable("COREDLL_POWER_SUPPLY", supply);
			using (Program app = Main(new[] { "dim" }))
			{
				object debug = app.Field("debugInfo");
				// F9 opens the debug screen and hides the main form.
				app.Key(Keys.F9);
				Assert.True((bool)app.Invoke(() => ((Form)debug).Visible && !app.Form.Visible));
				Assert.Equal("on", app.Text("LabelSystemPowerStateString", debug));
				Assert.Equal("POWER_STATE_ON", app.Text("LabelSystemPowerStateFlag", debug));
				Assert.Equal("D3", app.Text("LabelDevicePowerStateFlag", debug));
				Assert.Equal("- mA (Current Drain)\r\n- mV (Battery Voltage)\r\n-", app.Text("LabelSystemPowerDrain", debug));
				// The sampler, started by the first transition, fills the load on its own.
				app.Until(() => app.Text("CPULoadAverageShort", debug) != "---%", "a load sample");
				app.Invoke(() => ((Timer)app.Field("timerCPUSample")).Enabled = false);
				for (int i = 0; i < 10; i++)
					Sample(app, 100);
				// Ten full-load samples; the pattern accepts 99 as well as 100.
				Assert.Matches("^(99|100)%$", app.Text("CPULoadAverageShort", debug));

				// Each entry is a file path and its content under the supply folder, for example
				// BAT0/voltage_now holding 3900000.
				foreach (var entry in new[] { "BAT0/type=Battery", "BAT0/voltage_now=3900000", "BAT0/current_now=250000", "AC/type=Mains", "AC/online=1" })
				{
					string[] parts = entry.Split('=');
					Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(supply, parts[0])));
					File.WriteAllText(Path.Combine(supply, parts[0]), parts[1] + "\n");
				}
				// Calls the power timer's handler directly instead of waiting for it to fire.
				app.Call("timerPowerUpdate_Tick");
				// The raw values are divided by 1000: 250000 becomes 250 mA and 3900000 becomes
				// 3900 mV. AC online=1 shows as Charging ON.
				Assert.Equal("250 mA (Current Drain)\r\n3900 mV (Battery Voltage)\r\nCharging ON", app.Text("LabelSystemPowerDrain", debug));

				// F9 on the debug screen goes back to the main form.
				app.Call("DebugInfo_KeyDown", new KeyEventArgs(Keys.F9), debug);
				Assert.True((bool)app.Invoke(() => !((Form)debug).Visible && app.Form.Visible));
			}
			// Cleared so that later tests read no supply folder.
			Environment.SetEnvironmentVariable("COREDLL_POWER_SUPPLY", null);
			Directory.Delete(supply, true);
		}

		[Fact]
		public void AboutNamesTheVersionAndTheLinkFolder()
		{
			using (Program app = Main(new string[0]))
			{
				string text = app.MessageBoxText("menuAboutTPC", "About TPC");
				Assert.Contains("2.0 Beta 4", text);
				Assert.Contains("should be in " + Program.Folder + "\\ for custom events", text);
			}
		}

		[Fact]
		public void OnlyExitEndsTheProgramAndRestoresClockAndBacklight()
		{
			// No using block, because closing the form must leave the program running before Exit
			// is called.
			Program app = Main(new[] { "dim" });
			app.Invoke(() => { app.Form.Close(); return null; });
			Assert.True((bool)app.Invoke(() => app.Form.Visible));

			// Exit runs under Clock, so exiting must set the clock back to 180 MHz. It must also
			// return the backlight from dim's level 3 to 0.
			string[] clock = Program.Clock(app.Exit, "clock set to 180 MHz");
			Assert.Equal(new[] { "clock set to 180 MHz" }, clock);
			Assert.Equal(0, Program.Backlight());
		}
	}
}
