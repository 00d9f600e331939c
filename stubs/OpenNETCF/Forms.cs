// Stand-in for OpenNETCF.Windows.Forms.NotifyIcon (OpenNETCF is served by no package registry):
// hands on to System.Windows.Forms.NotifyIcon.
namespace OpenNETCF.Windows.Forms
{
	public class NotifyIcon
	{
		private readonly System.Windows.Forms.NotifyIcon icon = new System.Windows.Forms.NotifyIcon();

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
