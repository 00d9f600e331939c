// Stand-in for OpenNETCF.Windows.Forms.NotifyIcon (OpenNETCF is served by no package registry):
// hands on to System.Windows.Forms.NotifyIcon.
namespace OpenNETCF.Windows.Forms
{
	public class NotifyIcon
	{
		private readonly System.Windows.Forms.NotifyIcon icon = new System.Windows.Forms.NotifyIcon();

		public NotifyIcon()
		{
			// Take the icon out of the tray as the program ends, as the device does; left to
			// Mono's finalizer, that X11 call can block shutdown.
			System.Windows.Forms.Application.ApplicationExit += delegate { icon.Dispose(); };
		}

		public System.Drawing.Icon Icon
		{
			get { return icon.Icon; }
			set { icon.Icon = value; }
		}

		public bool Visible
		{
			get { return icon.Visible; }
			set { icon.Visible = value; }
		}
	}
}
