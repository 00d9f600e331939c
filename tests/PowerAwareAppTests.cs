/*
 * Drives PowerAwareApp's form through the shared Program helper. Each test starts the app through
 * its own Main on a fresh registry, acts through menus, keys or system power broadcasts, and then
 * checks labels, stored settings and the backlight level. Disposing the helper exits the app, so
 * the power worker is gone before the next test starts.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Tests
{
	public class PowerAwareAppTests
	{
		const string Status = "appStatus";

		/// <summary>
		/// Passes this app's form type and status label name, plus optional name and value pairs to
		/// store before start.
		/// </summary>
		static Program Main(string[] args, params string[] settings)
		{
			return Program.Start(typeof(PowerAwareApp.Form1), Status, args, settings);
		}

		[Fact]
		public void StartAppliesArgumentsInOrderSeedsTheSpeedAndShowsTheFirstTransition()
		{
			// Arguments run left to right: dim, then toggle to Bright, then toggle back to Dim,
			// and show undoes hide; the unknown word disturbs neither result.
			using (Program app = Main(new[] { "dim", "hide", "show", "toggle", "toggle", "unknown" }))
			{
				Assert.Equal("Dim", Program.Setting("Display"));
				// No CPUSpeed setting was given, so this value comes from the app's own seeding.
				Assert.Equal("180", Program.Setting("CPUSpeed"));
				Assert.False((bool)app.Field("formHide"));
				Assert.Equal(new[] { "POWER_STATE_ON", "on", "D3", "Low Light (Dim)", "180 MHz" },
					new[] { "systemPowerStateFlag", "systemPowerStateString", "devicePowerStateFlag", "tpcDisplayState", "cpuSpeed" }.Select(l => app.Text(l)));
				// Start deletes every .lnk file in the folder, so the first transition finds no
				// Power_On.lnk to start.
				Assert.Matches("^\\d.*\\r\\nFailed to start process Power_On.lnk$", app.Text(Status));
			}
		}

		[Fact]
		public void EachPowerTransitionSetsTheBacklightAndStartsItsLinkFile()
		{
			using (Program app = Main(new string[0]))
			{
				// Only Power_On.lnk exists, and it is runnable (mode 0755), so only the "on"
				// transition reports Started; the others fail.
				Program.Link("Power_On.lnk", "#!/bin/sh\n", true);
				Action<string, string, string> transition = (state, shows, backlight) =>
				{
					Program.SetSystemPowerState(state, 0, 0);
					app.Until(() => app.Text(Status).EndsWith(shows), state + " shows " + shows);
					Assert.Equal(state, app.Text("systemPowerStateString"));
					Assert.Equal(backlight, app.Text("devicePowerStateFlag"));
				};
				transition("backlightoff", "Failed to start process Power_BacklightOff.lnk", "D3");
				transition("useridle", "Failed to start process Power_UserIdle.lnk", "D4");
				transition("on", "Started process Power_On.lnk", "D0");
				// An unrecognised state reports "Unknown state!" and leaves the backlight at D0,
				// where "on" put it.
				transition("resuming", "Unknown state!", "D0");

				// With flag value 0x10000 the flag label must still read POWER_STATE_ON.
				Program.SetSystemPowerState("on", 0x10000, 0);
				app.Until(() => app.Text("systemPowerStateFlag") == "POWER_STATE_ON", "the device's on flag named");
			}
		}

		[Fact]
		public void DisplayMenusAndKeysSaveAndApplyTheDisplay()
		{
			using (Program app = Main(new string[0]))
			{
				Action<Action, string> choose = (act, display) =>
				{
					act();
					app.Until(() => app.Text("tpcDisplayState") == (display == "Dim" ? "Low Light (Dim)" : "Full Power (Bright)"), display);
					Assert.Equal(display, Program.Setting("Display"));
					// Dim maps to backlight level 3 and Bright to level 0.
					Assert.Equal(display == "Dim" ? 3 : 0, Program.Backlight());
				};
				choose(() => app.Click("menuLowLight"), "Dim");
				choose(() => app.Click("menuToggle"), "Bright");
				// The steps alternate, so each menu item or key must actually change the display,
				// not just leave it as it was.
				choose(() => app.Key(Keys.D1), "Dim");
				choose(() => app.Key(Keys.D3), "Bright");
				choose(() => app.Key(Keys.D2), "Dim");
				choose(() => app.Click("menuFullPower"), "Bright");
			}
		}

		[Fact]
		public void CpuSpeedRunsTheClockToolAndRefusesASpeedThatIsNotAllDigits()
		{
			using (Program app = Main(new string[0]))
			{
				string[] clock = Program.Clock(() => app.Click("CPU116"), "clock set to 180 MHz", "clock set to 116 MHz");
				// Sorted before comparing, so the result does not depend on which clock process
				// prints first.
				Assert.Equal(new[] { "clock set to 116 MHz", "clock set to 180 MHz" }, clock.OrderBy(line => line));
				Assert.Equal("116", Program.Setting("CPUSpeed"));
				Assert.Equal("116 MHz", app.Text("cpuSpeed"));

				// A stored speed that is not all digits; the next display change must leave the
				// label reporting that the clock tool failed.
				Program.Setting("CPUSpeed", "-clock 5");
				app.Click("menuFullPower");
				app.Until(() => app.Text("cpuSpeed") == "OMAPClock failed!", "the bad speed refused");
			}
		}

		[Fact]
		public void AboutNamesTheVersionAndTheLinkFolder()
		{
			using (Program app = Main(new string[0]))
			{
				string text = app.MessageBoxText("aboutTPC", "About TPC");
				Assert.Contains("Tornado PowerControl 1.4", text);
				Assert.Contains("should be in " + Program.Folder + "\\ for custom events", text);
			}
		}

		[Fact]
		public void OnlyExitEndsTheProgramAndClearsTheBacklightRequest()
		{
			// No using block here: disposing would call Exit, and this test needs to see that
			// closing the form does not end the program.
			Program app = Main(new[] { "dim" });
			app.Invoke(() => { app.Form.Close(); return null; });
			Assert.True((bool)app.Invoke(() => app.Form.Visible));

			app.Exit();
			Assert.Equal(0, Program.Backlight());
		}
	}
}
