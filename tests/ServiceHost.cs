using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Melretro.SQLsafe.Service.Backup;
using Microsoft.Win32;
using Xunit;

// The tests share one started service and the machine's registry.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BackupService.Tests
{
	/// <summary>
	/// 	Starts the service once, through its own start, on a free loopback port.
	/// </summary>
	internal static class ServiceHost
	{
		private static readonly int port = Start();

		private static int Start()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int freePort = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			Program.Start(freePort);
			return freePort;
		}

		/// <summary>
		/// 	A Remoting proxy of the object published under <paramref name="name"/>.
		/// </summary>
		public static T Connect<T>(string name)
		{
			return (T)Activator.GetObject(typeof(T), string.Format("tcp://localhost:{0}/{1}", port, name));
		}
	}

	/// <summary>
	/// 	Records HKLM\SOFTWARE\Melretro with its subkeys and clears it for a test; puts it back as it
	/// 	was when disposed.
	/// </summary>
	internal sealed class RegistryScope : IDisposable
	{
		private const string RootKeyName = @"SOFTWARE\Melretro";

		private readonly Dictionary<string, List<Tuple<string, object, RegistryValueKind>>> keys =
			new Dictionary<string, List<Tuple<string, object, RegistryValueKind>>>();

		public RegistryScope()
		{
			Record(RootKeyName);
			Registry.LocalMachine.DeleteSubKeyTree(RootKeyName, false);
		}

		private void Record(string keyName)
		{
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyName))
			{
				if (key == null)
				{
					return;
				}
				List<Tuple<string, object, RegistryValueKind>> values = new List<Tuple<string, object, RegistryValueKind>>();
				foreach (string valueName in key.GetValueNames())
				{
					values.Add(Tuple.Create(valueName, key.GetValue(valueName), key.GetValueKind(valueName)));
				}
				keys.Add(keyName, values);
				foreach (string subKeyName in key.GetSubKeyNames())
				{
					Record(keyName + @"\" + subKeyName);
				}
			}
		}

		public void Dispose()
		{
			Registry.LocalMachine.DeleteSubKeyTree(RootKeyName, false);
			foreach (KeyValuePair<string, List<Tuple<string, object, RegistryValueKind>>> entry in keys)
			{
				using (RegistryKey key = Registry.LocalMachine.CreateSubKey(entry.Key))
				{
					foreach (Tuple<string, object, RegistryValueKind> value in entry.Value)
					{
						key.SetValue(value.Item1, value.Item2, value.Item3);
					}
				}
			}
		}
	}
}
