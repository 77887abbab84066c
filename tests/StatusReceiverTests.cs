/*
 * Sends statuses through the remoting proxy and reads them straight off the static StatusManager
 * queue, which works because ServiceHost started the service in this same process.
 */
using System;
using System.Collections.Generic;
using Melretro.SQLsafe.Shared.Service.Management.Status;
using Xunit;

namespace BackupService.Tests
{
	/// <summary>
	/// Serializable so it travels by value over the TCP channel; Number tells the copies apart.
	/// </summary>
	[Serializable]
	public class NumberedStatus : OperationStatus
	{
		public int Number;
	}

	public class StatusReceiverTests
	{
		[Fact]
		public void ReceivedStatusesAreQueuedInArrivalOrder()
		{
			IStatusReceiver receiver = ServiceHost.Connect<IStatusReceiver>("StatusReceiver");

			receiver.ReceiveStatus(new NumberedStatus { Number = 1 });
			receiver.ReceiveStatus(new List<OperationStatus> { new NumberedStatus { Number = 2 }, new NumberedStatus { Number = 3 } });

			Assert.Equal(1, ((NumberedStatus)StatusManager.DequeueStatus()).Number);
			Assert.Equal(2, ((NumberedStatus)StatusManager.DequeueStatus()).Number);
			Assert.Equal(3, ((NumberedStatus)StatusManager.DequeueStatus()).Number);
			Assert.Null(StatusManager.DequeueStatus());
		}
	}
}
