/*
 * Serializable exception that keeps a message and its causing exception.
 */
using System;

namespace Melretro.SQLsafe.Shared
{
	[Serializable]
	public class SQLsafeException : Exception
	{
		public SQLsafeException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}
