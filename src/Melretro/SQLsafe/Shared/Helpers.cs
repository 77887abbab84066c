using System;
using System.Collections.Generic;

namespace Melretro.SQLsafe.Shared
{
	internal static class ListHelper
	{
		public static void ForEach<T>(IEnumerable<T> items, Action<T> action)
		{
			foreach (T item in items)
			{
				action(item);
			}
		}
	}

	internal static class SqlServerHelper
	{
		/// <summary>
		/// 	Command timeout, in seconds, of the service's queries.
		/// </summary>
		public const int DefaultCommandTimout = 30;

		/// <summary>
		/// 	Gets the host part of a HOST\INSTANCE name.
		/// </summary>
		public static string GetHostName(string serverInstanceName)
		{
			int separator = serverInstanceName.IndexOf('\\');
			return separator < 0 ? serverInstanceName : serverInstanceName.Substring(0, separator);
		}
	}

	/// <summary>
	/// 	Flags of sysdatabases.status.
	/// </summary>
	[Flags]
	internal enum DatabaseStatus
	{
		Offline = 512
	}
}
