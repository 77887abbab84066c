using System.Threading;

namespace Melretro.SQLsafe.Shared.Service
{
	internal static class ServiceHelper
	{
		/// <summary>
		/// 	Names the calling thread after the remoting call when it has no name yet; a thread's
		/// 	name can be set once only.
		/// </summary>
		public static void NameRemotingThread(string callName)
		{
			Thread thread = Thread.CurrentThread;
			if (thread.Name == null)
			{
				thread.Name = callName;
			}
		}
	}
}
