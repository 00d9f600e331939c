// Stand-in for OpenNETCF.IO.FileHelper (OpenNETCF is served by no package registry): hands on to
// System.IO.File.
namespace OpenNETCF.IO
{
	public static class FileHelper
	{
		public static string ReadAllText(string path)
		{
			return System.IO.File.ReadAllText(path);
		}
	}
}
