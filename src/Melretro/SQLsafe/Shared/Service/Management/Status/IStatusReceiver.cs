using System;
using System.Collections.Generic;

namespace Melretro.SQLsafe.Shared.Service.Management.Status
{
	[Serializable]
	public class OperationStatus
	{
	}

	/// <summary>
	/// 	Takes the status reports that operations send to the service.
	/// </summary>
	public interface IStatusReceiver
	{
		void ReceiveStatus(OperationStatus status);

		void ReceiveStatus(IList<OperationStatus> status);
	}
}
