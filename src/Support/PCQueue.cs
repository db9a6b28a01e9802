/*
 * Runs one background thread that takes items from a bounded BlockingCollection and hands each to
 * onDequeued in order. Enqueue blocks while the queue holds max items, while TryEnqueue returns
 * false instead. Stop completes adding, so the worker drains what is left and exits; Dispose stops
 * and disposes the collection once the worker has drained it. Callback exceptions go to onException
 * and do not end the thread.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace SOLNOTEC.Support {
	public class PCQueue<T> : IDisposable {
		string _name;
		Thread _thread;
		BlockingCollection<T> _cache;

		/// <summary>
		/// Captured on the constructing thread and assigned on the worker, so the worker sees the
		/// creator's value of SOLNOTECPolling.ambient.
		/// </summary>
		readonly object _ambient = SOLNOTECPolling.ambient;
		/// <summary>
		/// Dispose sets bit 1 and the worker's exit bit 2; whichever comes second disposes the
		/// collection, so a worker still draining it is not cut off.
		/// </summary>
		int _ended;
		public Action<T> onDequeued = null;
		public Action<string> onConsole = null;
		public Action<string, Exception> onException = null;

		public PCQueue(string name, ThreadPriority priority = ThreadPriority.Normal, int max = 100) {
			_name = name;
			_cache = new BlockingCollection<T>(max);
			_thread = new Thread(threadRun) {
				IsBackground = true,
				Priority = priority
			};
			_thread.Start();
		}

		public void Stop(bool join = true) {
			try {
				if (_cache.IsAddingCompleted) return;
				_cache.CompleteAdding();
				// Waits at most one second and never joins from the worker itself, which would be
				// waiting for its own exit.
				if (join && Thread.CurrentThread != _thread) _thread?.Join(1000);
			}
			catch (Exception) { }
		}

		/// <summary>
		/// Competes with the worker thread, which may take the item first.
		/// </summary>
		public bool TryTake(out T item) {
			item = default(T);
			try {
				return _cache.TryTake(out item);
			}
			catch (Exception) { }
			return false;
		}

		public void Clear() {
			try {
				while (_cache.TryTake(out _)) { }
			}
			catch (Exception ex) {
				onException?.Invoke("+++ Error " + _name + " in `Clear`", ex);
			}
		}

		public void Enqueue(T item) {
			try {
				onConsole?.Invoke(string.Format("{0}::Enqueue({1})", _name, item));
				_cache.Add(item);
			}
			catch (InvalidOperationException) { } // adding was completed while we were using Add
			catch (Exception ex) {
				onException?.Invoke("+++ Error " + _name + " in `Enqueue`", ex);
			}
		}

		public bool TryEnqueue(T item) {
			try {
				if (!_cache.TryAdd(item)) return false;
				onConsole?.Invoke(string.Format("{0}::Enqueue({1})", _name, item));
				return true;
			}
			catch (InvalidOperationException) { } // adding was completed while we were using Add
			catch (Exception ex) {
				onException?.Invoke("+++ Error " + _name + " in `TryEnqueue`", ex);
			}
			return false;
		}

		void threadRun() {
			onConsole?.Invoke("+++ Error " + _name + " starting `Queue` thread");
			SOLNOTECPolling.ambient = _ambient;
			try {
				// Blocks while the queue is empty and ends once adding is completed and the
				// remaining items are consumed.
				foreach (T item in _cache.GetConsumingEnumerable()) {
					try {
						onDequeued?.Invoke(item);
					}
					catch (Exception ex) {
						onException?.Invoke("+++ Error " + _name + " in `Queue` thread", ex);
					}
				}
			}
			catch (ObjectDisposedException) { }
			catch (Exception ex) {
				onException?.Invoke("+++ Error " + _name + " in `Queue` thread", ex);
			}
			if ((Interlocked.Or(ref _ended, 2) & 1) != 0) _cache.Dispose();
			onConsole?.Invoke("+++ Error " + _name + " closing `Queue` thread");
		}

		public void Dispose() {
			try {
				Stop(true);
				if ((Interlocked.Or(ref _ended, 1) & 2) != 0) _cache.Dispose();
			}
			catch (Exception) { }
		}
	}
}
