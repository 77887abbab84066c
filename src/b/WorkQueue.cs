// Stand-in for parts of the larger program that this fragment does not hold; only the build needs it.
namespace b
{
	internal sealed class WorkQueue
	{
	}

	internal sealed class StatusReport
	{
	}
}
