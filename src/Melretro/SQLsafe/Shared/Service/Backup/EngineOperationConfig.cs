// Stand-in for parts of the larger program that this fragment does not hold; only the build needs it.
namespace Melretro.SQLsafe.Shared.Service.Backup
{
	internal enum CompressionLevel
	{
	}

	internal sealed class OperationConfig
	{
	}

	internal sealed class EngineOperationConfig
	{
		private OperationConfig operationConfig;

		public OperationConfig OperationConfig
		{
			get { return operationConfig; }
		}
	}

	internal sealed class InstanceDatabaseListStatus
	{
		private string serverName;

		public string ServerName
		{
			get { return serverName; }
		}
	}
}
