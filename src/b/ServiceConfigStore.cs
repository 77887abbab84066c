using System.Threading;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace b
{
	/// <summary>
	/// 	Holds the backup configuration that the service works from.
	/// </summary>
	internal sealed class ServiceConfigStore
	{
		/// <summary>
		/// 	Set while work may go on; reset while a new configuration is taken in.
		/// </summary>
		private readonly ManualResetEvent workAllowed = new ManualResetEvent(true);
		private volatile BackupServiceConfig serviceConfig;

		private ServiceConfigStore() { /* intentionally left blank */ }

		public static readonly ServiceConfigStore Instance = new ServiceConfigStore();

		public void Pause()
		{
			workAllowed.Reset();
		}

		public void ReloadTasks(BackupServiceConfig serviceConfig)
		{
			this.serviceConfig = serviceConfig;
		}

		public void Resume()
		{
			workAllowed.Set();
		}
	}
}
