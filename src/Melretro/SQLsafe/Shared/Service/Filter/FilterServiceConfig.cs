/*
 * Serializable, so RegistrySettings can store it as BinaryFormatter bytes.
 */
using System;

namespace Melretro.SQLsafe.Shared.Service.Filter
{
	[Serializable]
	public class FilterServiceConfig
	{
	}
}
