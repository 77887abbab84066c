/*
 * ThreadControl lets Stop raise a volatile flag for worker loops to poll; ManualResetEventSlim
 * wraps an event that starts unsignalled.
 */
using System.Threading;

namespace Melretro.SQLsafe.Shared
{
	internal abstract class ThreadControl
	{
		protected readonly object stopLock = new object();
		protected volatile bool stopping;

		public virtual void Stop()
		{
			lock (stopLock)
			{
				stopping = true;
			}
		}
	}

	internal sealed class ManualResetEventSlim
	{
		private readonly ManualResetEvent handle = new ManualResetEvent(false);

		public void Set()
		{
			handle.Set();
		}
	}
}
