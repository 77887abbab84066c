// Stand-in for parts of the larger program that this fragment does not hold; only the build needs it.
namespace Melretro.SQLsafe.Shared.Service.Backup.IO
{
	internal sealed class MemorySegment
	{
	}

	internal interface ICompressedBlockDevice
	{
	}
}
