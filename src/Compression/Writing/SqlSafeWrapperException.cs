/*
 * Wraps an inner exception with a message as a SQLsafeException, passing both to the base
 * constructor unchanged.
 */
using Melretro.SQLsafe.Shared;
using System;

namespace Compression.Writing
{
	internal sealed class SqlSafeWrapperException : SQLsafeException
	{
		public SqlSafeWrapperException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}
