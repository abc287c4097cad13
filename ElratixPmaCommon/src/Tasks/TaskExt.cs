using System;
using System.Threading.Tasks;

namespace Elratix.Pma.Common.Tasks
{
	public static class TaskExt
	{
		/// <summary>
		/// Создать готовый таск со значением.
		/// </summary>
		public static Task<T> ToTask<T>(this T t)
		{
			// The task is already complete on return, so continuations attached to it run at once.
			var tcs = new TaskCompletionSource<T>();
			tcs.SetResult(t);

			return tcs.Task;
		}

		/// <summary>
		/// Создать готовый таск с исключением.
		/// </summary>
		public static Task<T> ToFailedTask<T>(this Exception exn)
		{
			var tcs = new TaskCompletionSource<T>();
			tcs.SetException(exn);

			return tcs.Task;
		}

		/// <summary>
		/// Последовательность тасков. Следующая таска запускается, когда данная отработает.
		/// </summary>
		/// <typeparam name="T">Возвращаемое значение таска</typeparam>
		/// <typeparam name="R">Возвращаемое значение следующего таска</typeparam>
		/// <param name="t">Таск для запуска</param>
		/// <param name="c">Продолжение</param>
		/// <returns>Таск для получения результата.</returns>
		public static Task<R> Then<T, R>(this Task<T> t, Func<T, Task<R>> c)
		{
			TaskCompletionSource<R> tcs = new TaskCompletionSource<R>();

			// ExecuteSynchronously runs this, and so c, on the thread that completed t. A slow c
			// holds that thread.
			t.ContinueWith(x =>
			{
				if (x.IsFaulted)
				{
					// Passing InnerExceptions keeps the result's AggregateException one level deep
					// instead of nesting t's.
					tcs.TrySetException(x.Exception.InnerExceptions);
				}
				else if (x.IsCanceled)
				{
					tcs.TrySetCanceled();
				}
				else
				{
					try
					{
						Task<R> t2 = c(x.Result);
						// A continuation that returns null cancels the chain rather than faulting
						// it.
						if (t2 == null)
						{
							tcs.TrySetCanceled();
						}
						else
						{
							t2.ContinueWith(n =>
											{
												if (n.IsFaulted)
												{
													tcs.TrySetException(n.Exception.InnerExceptions);
												}
												else if (n.IsCanceled)
												{
													tcs.TrySetCanceled();
												}
												else
												{
													tcs.TrySetResult(n.Result);
												}
											}, TaskContinuationOptions.ExecuteSynchronously);
						}
					}
					catch (Exception e)
					{
						// An exception thrown by c itself faults the result instead of escaping on
						// t's thread.
						tcs.TrySetException(e);
					}
				}
			}, TaskContinuationOptions.ExecuteSynchronously);

			return tcs.Task;
		}
	}
}
