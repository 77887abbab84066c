/*
 * Holds the state of one compression writer: a compression level set at construction and shared
 * across threads, a random starting progress id, a status report that ToString passes through, and
 * an optional background thread and text writer that Dispose shuts down. Shutdown runs in a fixed
 * order: clear the running flag, pulse the callback monitor, join the thread, then close the
 * writer.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Backup;
using b;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Compression.Writing
{
	internal sealed partial class CompressionWriter : IDisposable
	{
		#region Fields

		private Thread thread;
		private TextWriter writer;
		private StatusReport statusReport;

		private object resultLock = new object();

		[ThreadStatic]
		private static CompressionLevel threadCompressionLevel;

		private volatile CompressionLevel compressionLevel;

		[ThreadStatic]
		private static Stopwatch psw;

		[ThreadStatic]
		private static int psnid;

		private Stopwatch sw = new Stopwatch();

		private volatile bool isRunningCallback = true;

		private readonly object callbackLock = new object();

		private TimeSpan sleepTime = TimeSpan.FromMilliseconds(5000);

		private int lastProgressId;

		private CompressionLevel startingCompressionLevel;

		[ThreadStatic]
		private static Stopwatch vosw = new Stopwatch();

		private static volatile uint sessionId;
		private readonly WorkQueue workQueue;
		private Exception lastException;

		#endregion

		#region Ctor

		private CompressionWriter(
			CompressionLevel compressionLevel,
			WorkQueue workQueue)
		{
			// Random.Next(255) returns 0 to 254, so the starting progress id is always between 1
			// and 255 and never 0.
			lastProgressId = new Random().Next(255) + 1;
			this.workQueue = workQueue;
			SetCompressionLevel(compressionLevel);
		}
		#endregion

		#region Methods

		private void SetCompressionLevel(CompressionLevel compressionLevel)
		{
			this.compressionLevel = compressionLevel;
		}

		/// <summary>
		/// Returns a <see cref="T:System.String"></see> that represents the current <see cref="T:System.Object"></see>.
		/// </summary>
		/// <returns>
		/// A <see cref="T:System.String"></see> that represents the current <see cref="T:System.Object"></see>.
		/// </returns>
		/// <filterpriority>2</filterpriority>
		public override string ToString()
		{
			if (statusReport == null)
			{
				return string.Empty;
			}
			return statusReport.ToString();
		}

		#endregion

		#region IDisposable Members

		/// <summary>
		/// 	Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
		/// </summary>
		/// <filterpriority>2</filterpriority>
		public void Dispose()
		{
			if (thread != null)
			{
				// The flag is cleared before the pulse. Monitor.Pulse must be called while holding
				// callbackLock, which is why it sits inside the lock block.
				isRunningCallback = false;

				lock (callbackLock)
				{
					Monitor.Pulse(callbackLock);
				}

				// Join blocks Dispose until the background thread has ended, so the writer is
				// closed only after that.
				thread.Join();
				// With the thread set to null, a second Dispose skips the stop-and-join step.
				thread = null;
			}
			// Any exception from closing the writer is swallowed, so this step never throws. The
			// writer field is not reset afterwards.
			try
			{
				if (writer != null)
				{
					writer.Close();
					writer.Dispose();
				}
			}
			catch (Exception)
			{
				//Swallow exceptions here
			}
		}

		#endregion
	}
}
