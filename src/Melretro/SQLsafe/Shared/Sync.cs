using System;

namespace Melretro.SQLsafe.Shared
{
	/// <summary>
	/// 	Wraps one value that is reached only under this object's lock.
	/// </summary>
	internal sealed class Sync<T>
	{
		private readonly object syncRoot = new object();
		private readonly T value;

		public Sync(T value)
		{
			this.value = value;
		}

		/// <summary>
		/// 	Runs <paramref name="function"/> on the wrapped value under the lock.
		/// </summary>
		public TResult Invoke<TResult>(Func<T, TResult> function)
		{
			lock (syncRoot)
			{
				return function(value);
			}
		}
	}
}
