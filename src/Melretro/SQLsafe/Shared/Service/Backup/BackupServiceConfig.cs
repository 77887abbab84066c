/*
 * Serializable, so RegistrySettings can store it as BinaryFormatter bytes.
 */
using System;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
	[Serializable]
	public class BackupServiceConfig
	{
	}
}
