/*
 * Contract the service publishes over TCP remoting as BackupServiceManager; callers reach it
 * through a proxy, so arguments and results cross the channel by value.
 */
using System;
using System.Collections.Generic;
using Melretro.SQLsafe.Shared.Service.Filter;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
	/// <summary>
	/// 	The backup service as its remoting callers see it.
	/// </summary>
	public interface IBackupServiceManager
	{
		bool Ping();

		Version GetVersion();

		BackupServiceSystemMetrics GetSystemMetrics();

		BackupServiceConfig GetBackupServiceConfig();

		bool SetBackupServiceConfig(BackupServiceConfig serviceConfig);

		FilterServiceConfig GetFilterServiceConfig();

		bool SetFilterServiceConfig(FilterServiceConfig serviceConfig);

		/// <summary>
		/// failedInstanceNames lists the instances whose filter flag could not be set.
		/// </summary>
		void EnableDisableFilterSubsystem(bool enable, out IList<string> failedInstanceNames);

		string GetLicenseData(string completeServerInstanceName);
	}
}
