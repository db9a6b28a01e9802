/*
 * Calls back after a number of seconds, once or on every period, on a thread-pool thread until it
 * is disposed. With immediately set, the first call comes at once instead of after one period.
 */
using System;
using System.Threading;

namespace SOLNOTEC.Support {
	public class SOLNOTECTimer : IDisposable {
		readonly Timer _timer;

		public SOLNOTECTimer(Action callback, int seconds, bool repeat, bool immediately) {
			int period = Math.Max(0, seconds) * 1000;
			_timer = new Timer(state => callback(), null, immediately ? 0 : period, repeat ? Math.Max(1, period) : Timeout.Infinite);
		}

		public void Dispose() {
			_timer.Dispose();
		}
	}
}
