// Stand-in for parts of the larger program that this fragment does not hold; only the build needs it.
using Melretro.SQLsafe.Shared.Service.Backup;

internal class dc
{
}

internal sealed class ce : dc
{
	private EngineOperationConfig engineOperationConfig;

	internal EngineOperationConfig __n67586e98fad27da0b9968bc0()
	{
		return engineOperationConfig;
	}
}

namespace d
{
	internal interface ca
	{
		ce akb();
	}

	internal interface cb
	{
	}
}
