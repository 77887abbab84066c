using System;
using System.Collections.Generic;
using Melretro.SQLsafe.Shared;

namespace b
{
	internal sealed class LicenseService
	{
		private LicenseService() { /* intentionally left blank */ }

		public static readonly LicenseService Instance = new LicenseService();

		/// <summary>
		/// 	Gets the licence text stored for an instance, its name matched ignoring case.
		/// </summary>
		/// <returns>The licence text, or <c>null</c> when the instance has none.</returns>
		public string GetProductDataForInstance(string completeServerInstanceName)
		{
			foreach (KeyValuePair<string, string> license in RegistrySettings.BackupService.EnumLicenses())
			{
				if (string.Equals(license.Key, completeServerInstanceName, StringComparison.CurrentCultureIgnoreCase))
				{
					return license.Value;
				}
			}
			return null;
		}
	}
}
