// Stand-in for Amib.Threading's SmartThreadPool: only the members DevicePropertyService calls.
// Work items run on the .NET thread pool, at most maxThreads of one pool at a time.
using System;
using System.Threading;
using Amib.Threading.Internal;

namespace Amib.Threading
{
	public delegate object WorkItemCallback(object state);

	public interface IWorkItemResult
	{
		object Result { get; }
		object GetResult();
	}

	public class SmartThreadPool
	{
		readonly SemaphoreSlim slots;

		public SmartThreadPool(int idleTimeout, int maxThreads, int minThreads)
		{
			slots = new SemaphoreSlim(maxThreads);
		}

		public IWorkItemResult QueueWorkItem(WorkItemCallback callback, object state)
		{
			var item = new WorkItem();
			ThreadPool.QueueUserWorkItem(_ =>
			{
				slots.Wait();
				try { item.Complete(callback(state), null); }
				catch (Exception e) { item.Complete(null, e); }
				finally { slots.Release(); }
			});
			return item;
		}

		/// <summary>Waits for every item; true when none of them failed.</summary>
		public static bool WaitAll(IWorkItemResult[] items)
		{
			bool ok = true;
			foreach (WorkItem item in items)
				ok &= item.Wait();
			return ok;
		}

		public void Shutdown()
		{
		}
	}
}

namespace Amib.Threading.Internal
{
	/// <summary>One queued call and its outcome.</summary>
	public class WorkItem : IWorkItemResult
	{
		readonly ManualResetEvent done = new ManualResetEvent(false);
		object result;
		Exception error;

		internal void Complete(object value, Exception exception)
		{
			result = value;
			error = exception;
			done.Set();
		}

		internal bool Wait()
		{
			done.WaitOne();
			return error == null;
		}

		public object Result => GetResult();

		/// <summary>Waits for the call; a call that threw throws here.</summary>
		public object GetResult()
		{
			if (!Wait())
				throw new Exception("The work item failed.", error);
			return result;
		}
	}
}
