// Starts a program through its own Main on a UI thread of its own, as its start command does, and
// lets a test act on its form there: menus, keys, the device stand-in's power broadcasts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	public sealed class Program : IDisposable
	{
		public static readonly string Folder = Path.GetDirectoryName(typeof(Program).Assembly.Location);
		const string Settings = "Software\\TornadoPowerControl";
		const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

		[DllImport("coredll")] public static extern int SetSystemPowerState(string name, int flags, int options);
		[DllImport("coredll")] static extern int GetDevicePower(string device, int flags, out int state);
		[DllImport("coredll")] public static extern int GetIdleTime();
		[DllImport("libc")] static extern int dup(int fd);
		[DllImport("libc")] static extern int dup2(int fd, int to);
		[DllImport("libc")] static extern int chmod(string path, int mode);

		static Program()
		{
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "tpc-tests-registry"));
		}

		public Form Form;
		Thread thread;
		readonly List<Exception> errors = new List<Exception>();

		/// <summary>Starts the program on a clean registry holding only the given settings, and
		/// waits until the first transition has filled the status label.</summary>
		public static Program Start(Type form, string status, string[] args, params string[] settings)
		{
			Registry.LocalMachine.DeleteSubKeyTree(Settings, false);
			for (int i = 0; i < settings.Length; i += 2)
				Setting(settings[i], settings[i + 1]);
			foreach (string link in Directory.GetFiles(Folder, "*.lnk"))
				File.Delete(link);
			// A new process starts with the statics as declared.
			foreach (FieldInfo field in form.GetFields(BindingFlags.NonPublic | BindingFlags.Static).Where(f => !f.IsLiteral))
				field.SetValue(null, field.FieldType == typeof(string) ? "" : field.FieldType.IsValueType ? Activator.CreateInstance(field.FieldType) : null);

			var program = new Program();
			var earlier = Application.OpenForms.Cast<Form>().ToList();
			program.thread = new Thread(() =>
			{
				Application.ThreadException += (s, e) => program.errors.Add(e.Exception);
				try
				{
					form.GetMethod("Main", Any).Invoke(null, new object[] { args });
				}
				catch (Exception e)
				{
					program.errors.Add(e);
				}
			});
			program.thread.Start();
			program.Until(() => (program.Form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType() == form && !earlier.Contains(f))) != null && program.Form.IsHandleCreated, "form shown", false);
			program.Until(() => program.Text(status) != "Waiting for status change...", "first transition");
			return program;
		}

		public object Invoke(Func<object> action)
		{
			return Form.Invoke(action);
		}

		public object Field(string name, object owner = null)
		{
			owner = owner ?? Form;
			return Form.Invoke((Func<object>)(() => owner.GetType().GetField(name, Any).GetValue(owner)));
		}

		public void SetField(string name, object value)
		{
			Form.Invoke((Action)(() => Form.GetType().GetField(name, Any).SetValue(Form, value)));
		}

		public string Text(string control, object owner = null)
		{
			return (string)Form.Invoke((Func<string>)(() => ((Control)Field(control, owner)).Text));
		}

		public bool Is(string menu)
		{
			return (bool)Form.Invoke((Func<bool>)(() => ((MenuItem)Field(menu)).Checked));
		}

		public void Click(string menu, object owner = null)
		{
			Form.Invoke((Action)(() => ((MenuItem)Field(menu, owner)).PerformClick()));
		}

		/// <summary>Calls one of the form's own event handlers, as its event would.</summary>
		public void Call(string handler, EventArgs e = null, object owner = null)
		{
			owner = owner ?? Form;
			Form.Invoke((Action)(() => owner.GetType().GetMethod(handler, Any).Invoke(owner, new object[] { null, e ?? EventArgs.Empty })));
		}

		public void Key(Keys key, string handler = "Form1_KeyDown")
		{
			Call(handler, new KeyEventArgs(key));
		}

		public void Until(Func<bool> condition, string what, bool onForm = true)
		{
			for (int i = 0; i < 200; i++)
			{
				if (onForm ? (bool)Form.Invoke(condition) : condition())
					return;
				Thread.Sleep(50);
			}
			Assert.Fail("timed out waiting for " + what + string.Concat(errors.Select(e => "\n" + e)));
		}

		public static int Backlight()
		{
			int state;
			GetDevicePower("BKL1:", 1, out state);
			return state;
		}

		public static string Setting(string name)
		{
			return (string)Registry.LocalMachine.CreateSubKey(Settings).GetValue(name);
		}

		public static void Setting(string name, string value)
		{
			Registry.LocalMachine.CreateSubKey(Settings).SetValue(name, value);
		}

		public static void Link(string name, string text, bool runnable)
		{
			string path = Path.Combine(Folder, name);
			File.WriteAllText(path, text);
			chmod(path, runnable ? 0x1ed : 0x1a4);	// 0755 or 0644
		}

		/// <summary>What the clock tools started by the action print, once the given lines are there.</summary>
		public static string[] Clock(Action action, params string[] expected)
		{
			string file = Path.GetTempFileName();
			using (var output = new FileStream(file, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
			{
				int saved = dup(1);
				dup2((int)output.SafeFileHandle.DangerousGetHandle(), 1);
				try
				{
					action();
					for (int i = 0; i < 200 && !expected.All(File.ReadAllLines(file).Contains); i++)
						Thread.Sleep(50);
				}
				finally
				{
					dup2(saved, 1);
				}
			}
			return File.ReadAllLines(file).Where(line => line.StartsWith("clock")).ToArray();
		}

		/// <summary>Clicks a menu that shows a message box, and gives back the box's text once it is closed.</summary>
		public string MessageBoxText(string menu, string title)
		{
			IAsyncResult shown = Form.BeginInvoke((Action)(() => Click(menu)));
			Form box = null;
			Until(() => (box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == title)) != null && box.IsHandleCreated && box.Visible, title, false);
			string text = (string)Field("msgbox_text", box);
			box.Invoke((Action)box.Close);
			Form.EndInvoke(shown);
			return text;
		}

		/// <summary>Settings' Exit, then waits for Main and the power worker to end, as the
		/// process would before the next start.</summary>
		public void Exit()
		{
			var worker = (Thread)Field("m_th");
			Form.BeginInvoke((Action)(() => ((MenuItem)Field("menuExit")).PerformClick()));
			Assert.True(thread.Join(10000), "Main returned");
			Assert.True(worker.Join(1000), "worker ended");
			Assert.Empty(errors);
		}

		public void Dispose()
		{
			if (thread.IsAlive)
				Exit();
		}
	}
}
