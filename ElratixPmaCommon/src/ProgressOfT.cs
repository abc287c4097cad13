using System;
using System.Threading;

namespace Elratix.Pma.Common
{
	/// <summary>
	/// Reports progress values to a handler and to the ProgressChanged event through a
	/// SynchronizationContext, or at once when there is none.
	/// </summary>
	/// <typeparam name="T">The type of the progress data.</typeparam>
	public class Progress<T> : IProgress<T>
	{
		readonly SynchronizationContext _context;
		readonly Action<T> _handler;

		public Progress(SynchronizationContext context)
			: this(context, null)
		{
		}

		public Progress(SynchronizationContext context, Action<T> handler)
		{
			_context = context;
			_handler = handler;
		}

		public event EventHandler<T> ProgressChanged;

		public void Report(T value)
		{
			SendOrPostCallback invoke = _ =>
				{
					if (_handler != null) _handler(value);
					var changed = ProgressChanged;
					if (changed != null) changed(this, value);
				};
			if (_context == null)
				invoke(null);
			else
				_context.Post(invoke, null);
		}
	}
}
