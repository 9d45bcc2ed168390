using System;
using System.Threading;

namespace VConfigData.Util
{
	/// <summary>
	/// Runs jobs on the system thread pool and waits for all of them.
	/// </summary>
	public class ThreadPoolHelper
	{
		readonly bool runInline;
		readonly object sync = new object();
		int pending;
		Exception failure;

		/// <param name="runInline">true runs every job at once on the pushing thread (for debugging).</param>
		public ThreadPoolHelper(bool runInline)
		{
			this.runInline = runInline;
		}

		public void PushJob(WaitCallback job)
		{
			if (runInline)
			{
				job(null);
				return;
			}
			lock (sync) pending++;
			ThreadPool.QueueUserWorkItem(state =>
			{
				try
				{
					job(state);
				}
				catch (Exception ex)
				{
					lock (sync) if (failure == null) failure = ex;
				}
				finally
				{
					lock (sync)
					{
						pending--;
						Monitor.PulseAll(sync);
					}
				}
			});
		}

		/// <summary>
		/// Waits until every pushed job has ended, at most <paramref name="milliseconds"/> (0 or less: without limit).
		/// Returns whether all have ended; rethrows the first exception a job threw.
		/// </summary>
		public bool WaitAll(int milliseconds)
		{
			DateTime end = DateTime.UtcNow.AddMilliseconds(milliseconds);
			lock (sync)
			{
				while (pending > 0)
				{
					if (milliseconds <= 0)
						Monitor.Wait(sync);
					else
					{
						int left = (int)(end - DateTime.UtcNow).TotalMilliseconds;
						if (left <= 0 || !Monitor.Wait(sync, left))
							return false;
					}
				}
				if (failure != null)
				{
					var ex = failure;
					failure = null;
					throw new AggregateException(ex);
				}
				return true;
			}
		}
	}
}
