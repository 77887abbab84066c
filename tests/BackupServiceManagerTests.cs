/*
 * Drives the service, started once in this process by ServiceHost, through a TCP remoting proxy
 * and checks its answers against this machine and the registry. Each registry test runs inside a
 * RegistryScope, which clears HKLM\SOFTWARE\Melretro and restores it afterwards, so results do not
 * depend on existing settings.
 */
using System;
using System.Collections.Generic;
using Melretro.SQLsafe.Shared.Licensing;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Filter;
using Microsoft.Win32;
using Xunit;

namespace BackupService.Tests
{
	/// <summary>
	/// Its Mark field tells a stored and reloaded config apart from the fresh default.
	/// </summary>
	[Serializable]
	public class MarkedBackupServiceConfig : BackupServiceConfig
	{
		public string Mark;
	}

	[Serializable]
	public class MarkedFilterServiceConfig : FilterServiceConfig
	{
		public string Mark;
	}

	public class BackupServiceManagerTests
	{
		/// <summary>
		/// Same root as the service's settings, so the helpers below read what the service wrote.
		/// </summary>
		private const string SettingsKeyName = @"SOFTWARE\Melretro\SQLsafe";

		/// <summary>
		/// xUnit makes a new instance per test, so each test gets a fresh proxy to the one running
		/// service.
		/// </summary>
		private readonly IBackupServiceManager manager =
			ServiceHost.Connect<IBackupServiceManager>("BackupServiceManager");

		[Fact]
		public void StartedServiceAnswersPingAndVersion()
		{
			Assert.True(manager.Ping());
			Assert.Equal(typeof(IBackupServiceManager).Assembly.GetName().Version, manager.GetVersion());
		}

		[Fact]
		public void SystemMetricsAreThisMachines()
		{
			PerformanceInformation information = manager.GetSystemMetrics().PerformanceInformation;

			// Both run on one machine, so processor counts agree; memory is only range-checked
			// since it keeps changing.
			Assert.Equal(Environment.ProcessorCount, information.ProcessorCount);
			Assert.True(information.AvailablePhysicalMemory > 0);
			Assert.True(information.AvailablePhysicalMemory <= information.TotalPhysicalMemory);
		}

		[Fact]
		public void BackupServiceConfigIsKeptInTheRegistry()
		{
			using (new RegistryScope())
			{
				// With the key cleared, the getter falls back to a new default of the exact base
				// type.
				Assert.IsType<BackupServiceConfig>(manager.GetBackupServiceConfig());

				Assert.True(manager.SetBackupServiceConfig(new MarkedBackupServiceConfig { Mark = "backup" }));

				// Stored as REG_BINARY, then read back as the subclass with Mark intact.
				Assert.Equal(RegistryValueKind.Binary, ValueKind(@"\BackupService", "BackupServiceConfig"));
				Assert.Equal("backup", ((MarkedBackupServiceConfig)manager.GetBackupServiceConfig()).Mark);
				Assert.Throws<ArgumentNullException>(() => manager.SetBackupServiceConfig(null));
			}
		}

		[Fact]
		public void FilterServiceConfigIsKeptInTheRegistry()
		{
			using (new RegistryScope())
			{
				Assert.IsType<FilterServiceConfig>(manager.GetFilterServiceConfig());

				Assert.True(manager.SetFilterServiceConfig(new MarkedFilterServiceConfig { Mark = "filter" }));

				Assert.Equal(RegistryValueKind.Binary, ValueKind(@"\FilterService", "FilterServiceConfig"));
				Assert.Equal("filter", ((MarkedFilterServiceConfig)manager.GetFilterServiceConfig()).Mark);
				Assert.Throws<ArgumentNullException>(() => manager.SetFilterServiceConfig(null));
			}
		}

		[Fact]
		public void FiltersAreSwitchedForEachLicensedInstance()
		{
			using (new RegistryScope())
			{
				StoreLicenses();
				IList<string> failedInstanceNames;

				manager.EnableDisableFilterSubsystem(true, out failedInstanceNames);

				Assert.Empty(failedInstanceNames);
				// Each instance licence gets a DWord flag under its own name, read back as a boxed
				// int.
				Assert.Equal(new object[] { 1, 1 }, new[] { FilterFlag(@"HOSTA\INST1"), FilterFlag("hostb") });
				// The enterprise entry is skipped, so it gets no flag.
				Assert.Null(FilterFlag(SqlSafeLicenseToken.EnterpriseInstance));

				manager.EnableDisableFilterSubsystem(false, out failedInstanceNames);

				Assert.Empty(failedInstanceNames);
				Assert.Equal(new object[] { 0, 0 }, new[] { FilterFlag(@"HOSTA\INST1"), FilterFlag("hostb") });
			}
		}

		[Fact]
		public void LicenseDataIsTheStoredTextOfTheInstance()
		{
			using (new RegistryScope())
			{
				StoreLicenses();

				// Matching ignores case both ways: a lower-case query finds an upper-case entry
				// and an upper-case query finds a lower-case one.
				Assert.Equal("licence A", manager.GetLicenseData(@"hosta\inst1"));
				Assert.Equal("licence B", manager.GetLicenseData("HOSTB"));
				Assert.Null(manager.GetLicenseData("HOSTC"));
				// Empty and null names are expected to fail with different exception types.
				Assert.Throws<ArgumentException>(() => manager.GetLicenseData(""));
				Assert.Throws<ArgumentNullException>(() => manager.GetLicenseData(null));
			}
		}

		private static void StoreLicenses()
		{
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SettingsKeyName + @"\BackupService\Licenses"))
			{
				key.SetValue(@"HOSTA\INST1", "licence A");
				key.SetValue("hostb", "licence B");
				key.SetValue(SqlSafeLicenseToken.EnterpriseInstance, "enterprise licence");
			}
		}

		/// <summary>
		/// The boxed stored value, or null when the instance has no flag.
		/// </summary>
		private static object FilterFlag(string instanceName)
		{
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SettingsKeyName + @"\FilterService\Instances"))
			{
				return key.GetValue(instanceName);
			}
		}

		private static RegistryValueKind ValueKind(string subKeyName, string valueName)
		{
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SettingsKeyName + subKeyName))
			{
				return key.GetValueKind(valueName);
			}
		}
	}
}
