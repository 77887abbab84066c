using System;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
	/// <summary>
	/// 	Figures of the machine that the service runs on, read when asked for.
	/// </summary>
	[Serializable]
	public sealed class PerformanceInformation
	{
		public int ProcessorCount;
		public ulong TotalPhysicalMemory;
		public ulong AvailablePhysicalMemory;
	}

	[Serializable]
	public sealed class BackupServiceSystemMetrics
	{
		public readonly PerformanceInformation PerformanceInformation;

		public BackupServiceSystemMetrics(PerformanceInformation performanceInformation)
		{
			PerformanceInformation = performanceInformation;
		}
	}
}
