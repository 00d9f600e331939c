// Stand-in for OpenNETCF.Win32 (OpenNETCF is served by no package registry): only the registry
// members the programs call, handing on to Microsoft.Win32's registry.
namespace OpenNETCF.Win32
{
	public enum RegistryValueKind
	{
		String = Microsoft.Win32.RegistryValueKind.String
	}

	public static class Registry
	{
		public static readonly RegistryKey LocalMachine = new RegistryKey(Microsoft.Win32.Registry.LocalMachine);
	}

	public class RegistryKey
	{
		private readonly Microsoft.Win32.RegistryKey key;

		internal RegistryKey(Microsoft.Win32.RegistryKey key)
		{
			this.key = key;
		}

		public RegistryKey CreateSubKey(string subkey)
		{
			return new RegistryKey(key.CreateSubKey(subkey));
		}

		public object GetValue(string name)
		{
			return key.GetValue(name);
		}

		public void SetValue(string name, object value, RegistryValueKind valueKind)
		{
			key.SetValue(name, value, (Microsoft.Win32.RegistryValueKind)valueKind);
		}

		public void Close()
		{
			key.Close();
		}
	}
}
