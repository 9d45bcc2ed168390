using System;
using System.Collections.Generic;
using System.Threading;

namespace VConfigData.Util
{
	/// <summary>
	/// A pool of at most a fixed number of own named background threads; the heaviest waiting job runs first.
	/// Threads are started as jobs come and end when no job waits.
	/// </summary>
	public class FixedThreadPool
	{
		struct Job
		{
			public WaitCallback Callback;
			public object State;
			public int Weight;
		}

		readonly int threadCount;
		readonly string name;
		readonly List<Job> queue = new List<Job>();
		int running;

		public FixedThreadPool(int threads, string name)
		{
			threadCount = Math.Max(1, threads);
			this.name = name;
		}

		public void PushJob(WaitCallback callback, object state, int weight)
		{
			lock (queue)
			{
				queue.Add(new Job { Callback = callback, State = state, Weight = weight });
				if (running >= threadCount) return;
				running++;
			}
			new Thread(Run) { Name = name, IsBackground = true }.Start();
		}

		void Run()
		{
			while (true)
			{
				Job job;
				lock (queue)
				{
					if (queue.Count == 0)
					{
						running--;
						return;
					}
					int best = 0;
					for (int i = 1; i < queue.Count; i++)
						if (queue[i].Weight > queue[best].Weight) best = i;
					job = queue[best];
					queue.RemoveAt(best);
				}
				job.Callback(job.State);
			}
		}
	}
}
