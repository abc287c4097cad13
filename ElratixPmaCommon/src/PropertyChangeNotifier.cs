/*
 * Raises PropertyChanged on behalf of an owner object. At each raise it calls a delegate that
 * fetches the owner's current handler, so subscribers added after construction are still reached.
 * Enabled mutes all raises while it is false.
 */
using System;
using System.ComponentModel;
using System.Linq.Expressions;

namespace Elratix.Pma.Common
{
	public sealed class PropertyChangeNotifier
	{
		readonly object _sender;
		readonly Func<PropertyChangedEventHandler> _handler;

		public PropertyChangeNotifier(object sender, Func<PropertyChangedEventHandler> handlerAccessor)
		{
			if (handlerAccessor == null)
			{
				throw new ArgumentNullException("handlerAccessor");
			}

			if (sender == null)
			{
				throw new ArgumentNullException("sender");
			}
			
			_handler = handlerAccessor;
			_sender = sender;
			
			Enabled = true;
		}


		public void RaisePropertyChanged(string propName)
		{
			OnPropertyChanged(propName);
		}

		public void RaisePropertyChanged<T>(Expression<Func<T>> propNameExp)
		{
			// A null expression raises the event with a null property name.
			RaisePropertyChanged(propNameExp == null? null: PropertyName.For(propNameExp));
		}

		public bool Enabled { get; set; }

		void OnPropertyChanged(string propertyName)
		{
			if (!Enabled)
				return;

			// The handler is read once into a local, so the null check and the call act on the
			// same delegate.
			var h = _handler();
			if (h != null) h(_sender, new PropertyChangedEventArgs(propertyName));
		}
	}
}
