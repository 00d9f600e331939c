// Stand-in for OpenNETCF.Diagnostics.Process (OpenNETCF is served by no package registry): hands
// on to System.Diagnostics.Process, and reports a file that can't be started as false.
namespace OpenNETCF.Diagnostics
{
	public class Process
	{
		private readonly System.Diagnostics.Process process = new System.Diagnostics.Process();

		public System.Diagnostics.ProcessStartInfo StartInfo
		{
			get { return process.StartInfo; }
		}

		public bool Start()
		{
			try
			{
				return process.Start();
			}
			catch (System.ComponentModel.Win32Exception)
			{
				return false;
			}
		}
	}
}
