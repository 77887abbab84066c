namespace Melretro.SQLsafe.Shared.Licensing
{
	internal static class SqlSafeLicenseToken
	{
		/// <summary>
		/// 	Name of the licence entry that stands for the enterprise, not for an instance; '*' is
		/// 	in no host or instance name.
		/// </summary>
		public const string EnterpriseInstance = "*ENTERPRISE*";
	}
}
