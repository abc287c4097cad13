using System.Threading;


namespace Elratix.Pma.Common
{
	/// <summary>
	/// Factories that hand Progress&lt;T&gt; the SynchronizationContext of the calling thread.
	/// </summary>
	public class Progress
	{
		#region Static
		/// <summary>
		/// Initializes an instance that uses the current synchronization context.
		/// </summary>
		/// <typeparam name="T">The type of the progress data.</typeparam>
		/// <returns>The new progress instance.</returns>
		public static Progress<T> FromCurrentSynchronizationContext<T>()
		{
			// Current is null on threads without a context, such as thread-pool threads, and that
			// null is passed on as is.
			return new Progress<T>(SynchronizationContext.Current);
		}

		/// <summary>
		/// Initializes an instance that uses the current synchronization context.
		/// </summary>
		/// <typeparam name="T">The type of the progress data.</typeparam>
		/// <param name="handler">A handler for progress data.</param>
		/// <returns>The new progress instance.</returns>
		public static Progress<T> FromCurrentSynchronizationContext<T>(System.Action<T> handler)
		{
			return new Progress<T>(SynchronizationContext.Current, handler);
		}
		#endregion
	}
}
