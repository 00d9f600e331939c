// Stand-in for OmapClock.exe, the phone's tool that sets the CPU clock. There is no such CPU
// here: it takes "-clock N", prints the clock it set, and refuses anything else.
using System;

namespace OmapClock
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			int clock;
			if (args.Length != 2 || args[0] != "-clock" || !int.TryParse(args[1], out clock) || clock <= 0)
			{
				Console.Error.WriteLine("usage: OmapClock -clock N (N in MHz)");
				return 1;
			}
			Console.WriteLine("clock set to " + clock + " MHz");
			return 0;
		}
	}
}
