/*
 * Runs queued functions one after another: the first starts on the thread pool, and each later one
 * continues the previous task whether it succeeded or failed, with a lock guarding the chain's
 * tail.
 */
using System;
using System.Threading.Tasks;

namespace FinalDays.Client.Models
{
	public class TaskQueue<T>
	{
		private readonly object _lock = new object();
		private Task<T> _lastTask;

		public bool IsCompleted
		{
			get
			{
				lock (_lock)
				{
					return _lastTask?.IsCompleted ?? true;
				}
			}
		}

		public Task<T> Enqueue(Func<T> func)
		{
			lock (_lock)
			{
				var newTask = _lastTask == null
					? Task.Run(func)
					: _lastTask.ContinueWith(t => func());
				_lastTask = newTask;
				return newTask;
			}
		}

		public Task<T> GetLastTask()
		{
			lock (_lock)
			{
				return _lastTask;
			}
		}
	}
}
