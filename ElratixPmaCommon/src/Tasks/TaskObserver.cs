/*
 * Turns a task's completion into one of three events, raised on the synchronization context that
 * was current when the observer was created. The constructor attaches a continuation that packs
 * the outcome into a tuple via CreateTaskResult and reports it through a Progress. The Progress
 * handler chooses the event: an exception means Failed, a non-null first item means Done, and
 * anything else means Canceled. The generic subclass carries the task's result inside that tuple
 * and adds a typed Done event.
 */
using System;
using System.Threading.Tasks;


namespace Elratix.Pma.Common.Tasks
{
	public class TaskObserver
	{
		Task _task;

		public TaskObserver(Task task)
		{
			var progress = Progress.FromCurrentSynchronizationContext<Tuple<object, Exception>>(x =>
																									{
																										if (x.Item2 != null)
																										{
																											var ex = x.Item2 as AggregateException;
																											if (ex != null)
																											{
																												// The AggregateException is flattened, and only its
																												// first inner exception is passed to Failed.
																												if (Failed != null) Failed(ex.Flatten().InnerException);
																												return;
																											}
																											if (Failed != null) Failed(x.Item2);
																										}
																										else if (x.Item1 != null)
																										{
																											InvokeDoneEvent(x);
																										}
																										else if (Canceled != null) Canceled();
																									});

			_task = task.ContinueWith(t => progress.Report(CreateTaskResult(t)));
		}


		public event Action Done;
		public event Action<Exception> Failed;
		public event Action Canceled;

		protected virtual void InvokeDoneEvent(Tuple<object, Exception> x)
		{
			var handler = Done;
			if (handler != null) handler();
		}

		protected virtual Tuple<object, Exception> CreateTaskResult(Task t)
		{
			// A cancelled task has no Exception, so both items are null and the handler raises
			// Canceled.
			if (t.IsFaulted || t.IsCanceled) return Tuple.Create<object, Exception>(null, t.Exception);

			return Tuple.Create<object, Exception>(string.Empty, null);
		}
	}

	public class TaskObserver<T>: TaskObserver
	{
		public TaskObserver(Task<T> task):
			base(task)
		{}

		public new event Action<T> Done;

		protected override void InvokeDoneEvent(Tuple<object, Exception> x)
		{
			base.InvokeDoneEvent(x);

			var handler = Done;
			if (handler != null) handler(((Tuple<T>) x.Item1).Item1);
		}


		protected override Tuple<object, Exception> CreateTaskResult(Task t)
		{
			if (t.IsFaulted || t.IsCanceled)  return Tuple.Create<object, Exception>(null, t.Exception);
			// The result is boxed in a Tuple, so a null result still reads as done.
			return Tuple.Create<object, Exception>(Tuple.Create(((Task<T>)t).Result), null);
		}
	}

}
