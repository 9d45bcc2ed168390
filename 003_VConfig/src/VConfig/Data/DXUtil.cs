using System.Diagnostics;

namespace VConfig.Data
{
	/// <summary>
	/// Timer of the render loop, in seconds
	/// </summary>
	public class DXUtil
	{
		static Stopwatch clock = Stopwatch.StartNew();
		static double stopped_at = -1;    // time the application clock was stopped (-1: running)
		static double base_time = 0;      // absolute time at which the application time was 0
		static double last_elapsed = 0;   // time of the last GetElapsedTime
		static double advance = 0;        // steps advanced while stopped

		public static double Timer(DirectXTimer command)
		{
			double now = clock.Elapsed.TotalSeconds;
			if (stopped_at >= 0 && command != DirectXTimer.Start && command != DirectXTimer.GetAbsoluteTime)
				now = stopped_at + advance;
			switch (command)
			{
				case DirectXTimer.GetAbsoluteTime:
					return now;
				case DirectXTimer.GetApplicationTime:
					return now - base_time;
				case DirectXTimer.GetElapsedTime:
					double elapsed = now - last_elapsed;
					last_elapsed = now;
					return elapsed;
				case DirectXTimer.Reset:
					base_time = last_elapsed = now;
					return 0;
				case DirectXTimer.Start:
					if (stopped_at >= 0) { base_time += now - stopped_at - advance; last_elapsed = now; }
					stopped_at = -1; advance = 0;
					return 0;
				case DirectXTimer.Stop:
					if (stopped_at < 0) { stopped_at = now; last_elapsed = now; }
					return 0;
				case DirectXTimer.Advance:
					if (stopped_at >= 0) advance += 0.1;
					return 0;
			}
			return now;
		}
	}
}
