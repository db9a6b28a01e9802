/*
 * Calls onTimedout every period from Start. Each Failed lengthens the wait, doubling it from one
 * period up to backoffMaximum seconds, and Succeeded brings it back to the period. Every poller
 * belongs to a scope, by default the thread's ambient value when it was made, and release(scope)
 * disposes every poller of that scope. A call that comes while the last one still runs is skipped,
 * so a slow controller holds one thread-pool thread, not one more every period.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace SOLNOTEC.Support {
	public class SOLNOTECPolling : IDisposable {
		[ThreadStatic]
		public static object ambient;
		static readonly List<SOLNOTECPolling> pollers = new List<SOLNOTECPolling>();

		public object scope = ambient;
		public Action<string> onConsole = null;
		public Action<string, Exception> onException = null;
		public Action onTimedout = null;
		public int backoffMaximum = 3600;

		readonly object _lock = new object();
		Timer _timer;
		int _period;
		int _failures;
		int _running;
		bool _disposed;

		public SOLNOTECPolling() {
			lock (pollers) pollers.Add(this);
		}

		public void Start(int seconds) {
			_period = Math.Max(1, seconds);
			Succeeded();
		}

		public void Succeeded() {
			lock (_lock) {
				_failures = 0;
				schedule(_period);
			}
		}

		/// <summary>
		/// With a period of 60 and a maximum of 900, failures wait 60, 120, 240, 480, then 900.
		/// </summary>
		public void Failed() {
			lock (_lock) {
				_failures = Math.Min(_failures + 1, 30);
				long wait = (long)Math.Max(1, _period) << (_failures - 1);
				schedule((int)Math.Min(wait, Math.Max(_period, backoffMaximum)));
			}
		}

		void schedule(int seconds) {
			if (_disposed) return;
			onConsole?.Invoke("polling every " + seconds + " seconds");
			if (_timer == null) _timer = new Timer(fire);
			_timer.Change(seconds * 1000L, seconds * 1000L);
		}

		void fire(object state) {
			if (Interlocked.Exchange(ref _running, 1) == 1) return;
			try {
				onTimedout?.Invoke();
			}
			catch (Exception ex) {
				onException?.Invoke("polling", ex);
			}
			finally {
				Interlocked.Exchange(ref _running, 0);
			}
		}

		public static void release(object scope) {
			List<SOLNOTECPolling> released;
			lock (pollers) released = pollers.FindAll(p => p.scope != null && ReferenceEquals(p.scope, scope));
			foreach (SOLNOTECPolling poller in released) poller.Dispose();
		}

		public void Dispose() {
			lock (pollers) pollers.Remove(this);
			lock (_lock) {
				_disposed = true;
				_timer?.Dispose();
				_timer = null;
			}
		}
	}
}
