using System;
using System.Collections.Generic;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Licensing;

namespace b
{
	internal static class FilterSubsystemController
	{
		/// <summary>
		/// 	Turns filters on or off for every licensed instance.
		/// </summary>
		/// <param name="enable">When set to <c>true</c>, filters are turned on.</param>
		/// <param name="failedInstanceNames">Instances whose filter flag could not be stored; empty when all went well.</param>
		public static void EnableDisable(bool enable, out IList<string> failedInstanceNames)
		{
			failedInstanceNames = new List<string>();
			foreach (KeyValuePair<string, string> license in RegistrySettings.BackupService.EnumLicenses())
			{
				if (SqlSafeLicenseToken.EnterpriseInstance.Equals(license.Key,
				                                                  StringComparison.InvariantCultureIgnoreCase))
				{
					continue;
				}
				try
				{
					RegistrySettings.FilterService.SetInstanceFilterEnabled(license.Key, enable);
				}
				catch (Exception)
				{
					failedInstanceNames.Add(license.Key);
				}
			}
		}
	}
}
