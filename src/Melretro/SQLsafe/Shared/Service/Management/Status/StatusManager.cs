using System.Collections.Generic;

namespace Melretro.SQLsafe.Shared.Service.Management.Status
{
	/// <summary>
	/// 	Keeps received statuses, in arrival order, on one queue for the service's status consumers.
	/// </summary>
	internal static class StatusManager
	{
		private static readonly Sync<Queue<OperationStatus>> queue =
			new Sync<Queue<OperationStatus>>(new Queue<OperationStatus>());

		public static void EnqueueStatus(OperationStatus status)
		{
			queue.Invoke(delegate(Queue<OperationStatus> statuses)
			{
				statuses.Enqueue(status);
				return statuses.Count;
			});
		}

		public static void EnqueueStatus(IList<OperationStatus> status)
		{
			queue.Invoke(delegate(Queue<OperationStatus> statuses)
			{
				foreach (OperationStatus item in status)
				{
					statuses.Enqueue(item);
				}
				return statuses.Count;
			});
		}

		/// <summary>
		/// 	Takes the oldest status off the queue; null when it is empty.
		/// </summary>
		public static OperationStatus DequeueStatus()
		{
			return queue.Invoke(delegate(Queue<OperationStatus> statuses)
			{
				return statuses.Count > 0 ? statuses.Dequeue() : null;
			});
		}
	}
}
