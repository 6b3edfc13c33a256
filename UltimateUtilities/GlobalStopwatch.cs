using System.Diagnostics;

namespace UltimateUtilities
{
	/// <summary>
	/// One clock for the whole application, started when it is first read.
	/// </summary>
	public static class GlobalStopwatch
	{
		static readonly Stopwatch _stopwatch = Stopwatch.StartNew();

		/// <summary>
		/// Milliseconds since the start.
		/// </summary>
		public static double ElapsedMilliseconds
		{
			get { return _stopwatch.Elapsed.TotalMilliseconds; }
		}
	}
}
