using Caching;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Filter;
using Sessions;
using b;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Reflection;
using System.Security.Principal;

namespace Melretro.SQLsafe.Service.Backup
{
	/// <summary>
	/// 	Backup service manager implementation.
	/// </summary>
	internal sealed class BackupServiceManager : MarshalByRefObject, IBackupServiceManager
	{
		#region Fields

		/// <summary>
		/// Shared by all instances so reads and writes of both configurations are serialized across
		/// remoting calls.
		/// </summary>
		private static readonly object serviceConfigLock = new object();

		#endregion


		#region IBackupServiceManager Members

		/// <summary>
		/// 	Pings the service.
		/// </summary>
		/// <returns>Always <c>true</c>.</returns>
		public bool Ping()
		{
			ServiceHelper.NameRemotingThread("Ping");
			return true;
		}

		/// <summary>
		/// 	Gets the service version.
		/// </summary>
		/// <returns>
		/// 	The service version.
		/// </returns>
		public Version GetVersion()
		{
			ServiceHelper.NameRemotingThread("GetVersion");
			return Assembly.GetExecutingAssembly().GetName().Version;
		}

		/// <summary>
		/// 	Gets system metrics for the current machine.
		/// </summary>
		/// <returns>Current system metrics.</returns>
		public BackupServiceSystemMetrics GetSystemMetrics()
		{
			ServiceHelper.NameRemotingThread("GetSystemMetrics");
			return new BackupServiceSystemMetrics(EventThreadControl.Instance.GetPerformanceInformation());
		}

		/// <summary>
		/// 	Gets the backup service configuration.
		/// </summary>
		/// <returns> The backup service configuration </returns>
		public BackupServiceConfig GetBackupServiceConfig()
		{
			ServiceHelper.NameRemotingThread("GetBackupServiceConfig");
			// Locking keeps a read from overlapping a write in progress.
			lock (serviceConfigLock)
			{
				return RegistrySettings.BackupService.BackupServiceConfig;
			}
		}

		/// <summary>
		/// 	Sets the backup service configuration.
		/// </summary>
		/// <param name="serviceConfig"> The service configuration. </param>
		/// <returns>
		/// 	If set operation succeeded
		/// </returns>
		public bool SetBackupServiceConfig(BackupServiceConfig serviceConfig)
		{
			ServiceHelper.NameRemotingThread("SetBackupServiceConfig");
			ArgumentHelper.AssertNotNull(serviceConfig, "serviceConfig");
			lock (serviceConfigLock)
			{
				try
				{
					// Work is paused while the registry and tasks change; the finally block always
					// resumes it, even if saving or reloading throws.
					ServiceConfigStore.Instance.Pause();
					RegistrySettings.BackupService.BackupServiceConfig = serviceConfig;
					ServiceConfigStore.Instance.ReloadTasks(serviceConfig);
				}
				finally
				{
					ServiceConfigStore.Instance.Resume();
				}
				// Reached only when no exception escaped, so the result is true or an exception.
				return true;
			}
		}

		/// <summary>
		/// 	Gets the filter service configuration.
		/// </summary>
		/// <returns> The filter service configuration </returns>
		public FilterServiceConfig GetFilterServiceConfig()
		{
			ServiceHelper.NameRemotingThread("GetFilterServiceConfig");
			lock (serviceConfigLock)
			{
				return RegistrySettings.FilterService.FilterServiceConfig;
			}
		}

		/// <summary>
		/// 	Sets the filter service configuration.
		/// </summary>
		/// <param name="serviceConfig"> The service configuration. </param>
		/// <returns>
		/// 	If set operation succeeded
		/// </returns>
		public bool SetFilterServiceConfig(FilterServiceConfig serviceConfig)
		{
			ServiceHelper.NameRemotingThread("SetFilterServiceConfig");
			ArgumentHelper.AssertNotNull(serviceConfig, "serviceConfig");
			lock (serviceConfigLock)
			{
				// Unlike the backup configuration, this write neither pauses nor reloads work.
				RegistrySettings.FilterService.FilterServiceConfig = serviceConfig;
				return true;
			}
		}

		/// <summary>
		/// 	Enables SQLsafe filters on the specified list of SQL Server instances.
		/// </summary>
		/// <param name="enable">When set to <c>true</c>, SQLsafe filters are enabled.</param>
		/// <param name="failedInstanceNames">List of SQL Server instance names on which filters could not be enabled/disabled.</param>
		public void EnableDisableFilterSubsystem(bool enable, out IList<string> failedInstanceNames)
		{
			ServiceHelper.NameRemotingThread("EnableDisableFilterSubsystem");
			// Instances that could not be switched are reported through the out list, not by
			// throwing.
			FilterSubsystemController.EnableDisable(enable, out failedInstanceNames);
		}

		/// <summary>
		/// Rejects null or empty instance names before asking the license service.
		/// </summary>
		public string GetLicenseData(string completeServerInstanceName)
		{
			ServiceHelper.NameRemotingThread("GetLicenseData");

			ArgumentHelper.AssertNotNullOrEmpty(completeServerInstanceName, "completeServerInstanceName");

			return LicenseService.Instance.GetProductDataForInstance(completeServerInstanceName);
		}

		#endregion
	}
}
