/*
 * Reads and writes the service's settings under HKLM\SOFTWARE\Melretro\SQLsafe, with one nested
 * class per service subkey. Config objects are stored as BinaryFormatter bytes in REG_BINARY
 * values through WriteObject and read back through ReadObject. A missing key or value reads as
 * null, which the config getters replace with a new default instance. Licences are string values
 * under BackupService\Licenses, named by instance, and per-instance filter flags are DWords under
 * FilterService\Instances.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Filter;
using Microsoft.Win32;

namespace Melretro.SQLsafe.Shared
{
	/// <summary>
	/// 	The service's settings, kept under HKEY_LOCAL_MACHINE.
	/// </summary>
	internal static class RegistrySettings
	{
		private const string RootKeyName = @"SOFTWARE\Melretro\SQLsafe";

		internal static class BackupService
		{
			private const string KeyName = RootKeyName + @"\BackupService";

			public static BackupServiceConfig BackupServiceConfig
			{
				// The serialized bytes record the runtime type, so a stored subclass comes back as
				// that subclass; the cast throws if the bytes hold another type.
				get { return (BackupServiceConfig)ReadObject(KeyName, "BackupServiceConfig") ?? new BackupServiceConfig(); }
				set { WriteObject(KeyName, "BackupServiceConfig", value); }
			}

			/// <summary>
			/// 	The names kept out of the licensed hosts; empty when none is set.
			/// </summary>
			public static string[] DatabaseListExclude
			{
				get
				{
					using (RegistryKey key = Registry.LocalMachine.OpenSubKey(KeyName))
					{
						// Only a REG_MULTI_SZ value reads as string[]; any other kind, like a
						// missing key, gives the empty array.
						string[] names = key == null ? null : key.GetValue("DatabaseListExclude") as string[];
						return names ?? new string[0];
					}
				}
			}

			/// <summary>
			/// 	The licences: SQL Server instance name (HOST or HOST\INSTANCE) and licence text.
			/// </summary>
			public static IEnumerable<KeyValuePair<string, string>> EnumLicenses()
			{
				List<KeyValuePair<string, string>> licenses = new List<KeyValuePair<string, string>>();
				// The list is filled before the key is disposed, so callers can enumerate it after
				// the using block ends; a missing key yields an empty list.
				using (RegistryKey key = Registry.LocalMachine.OpenSubKey(KeyName + @"\Licenses"))
				{
					if (key != null)
					{
						foreach (string instanceName in key.GetValueNames())
						{
							// A value that is not a string gives a null licence text.
							licenses.Add(new KeyValuePair<string, string>(instanceName, key.GetValue(instanceName) as string));
						}
					}
				}
				return licenses;
			}
		}

		internal static class FilterService
		{
			private const string KeyName = RootKeyName + @"\FilterService";

			public static FilterServiceConfig FilterServiceConfig
			{
				get { return (FilterServiceConfig)ReadObject(KeyName, "FilterServiceConfig") ?? new FilterServiceConfig(); }
				set { WriteObject(KeyName, "FilterServiceConfig", value); }
			}

			/// <summary>
			/// 	Stores whether filters are on (1) or off (0) for an instance.
			/// </summary>
			public static void SetInstanceFilterEnabled(string instanceName, bool enabled)
			{
				// CreateSubKey opens the key for writing, creating it and any missing parents.
				using (RegistryKey key = Registry.LocalMachine.CreateSubKey(KeyName + @"\Instances"))
				{
					key.SetValue(instanceName, enabled ? 1 : 0, RegistryValueKind.DWord);
				}
			}
		}

		private static object ReadObject(string keyName, string valueName)
		{
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyName))
			{
				byte[] data = key == null ? null : key.GetValue(valueName) as byte[];
				if (data == null)
				{
					return null;
				}
				using (MemoryStream stream = new MemoryStream(data))
				{
					return new BinaryFormatter().Deserialize(stream);
				}
			}
		}

		private static void WriteObject(string keyName, string valueName, object value)
		{
			using (MemoryStream stream = new MemoryStream())
			{
				new BinaryFormatter().Serialize(stream, value);
				using (RegistryKey key = Registry.LocalMachine.CreateSubKey(keyName))
				{
					key.SetValue(valueName, stream.ToArray(), RegistryValueKind.Binary);
				}
			}
		}
	}
}
