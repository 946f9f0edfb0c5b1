/*
 * Base class for view models that raises PropertyChanged through Execute.OnUIThread. It assigns
 * backing fields and notifies only when the value actually changes. It can also relay a named
 * property change on another object as a change of one of its own properties. Property names are
 * given either as strings or as lambda expressions, which
 * NotifyPropertyChangedExtensions.GetPropertyName resolves.
 */
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Windows;
using System.Collections.Generic;

namespace ObnoTec
{
	public class NotifyPropertyChanged : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		protected void NotifyChange(string name)
		{
			// Copying the event to a local means that a handler removed between the null check and
			// the call cannot leave a null delegate to invoke.
			PropertyChangedEventHandler callback = this.PropertyChanged;
			if (callback != null)
			{
				PropertyChangedEventArgs args = new PropertyChangedEventArgs(name);
				Execute.OnUIThread(() => callback(this, args));
			}
		}
		protected void NotifyChange<TProperty>(Expression<Func<TProperty>> property)
		{
			// Skips resolving the expression when nothing is subscribed.
			if (PropertyChanged != null) {
				NotifyChange(NotifyPropertyChangedExtensions.GetPropertyName(property));
			}
		}

		protected bool SetField<T>(ref T field, T value, string propertyName)
		{
			// When the values are equal under the type's default comparer, this returns false and
			// raises nothing.
			if (EqualityComparer<T>.Default.Equals(field, value)) {
				return false;
			}
			field = value;
			this.NotifyChange(propertyName);
			return true;
		}
		protected bool SetField<T>(ref T field, T value, Expression<Func<T>> property)
		{
			return SetField(ref field, value, NotifyPropertyChangedExtensions.GetPropertyName(property));
		}

		/// <summary>
		/// Synchronize the property from one object to another
		/// whenever it is changed.
		/// </summary>
		/// <typeparam name="T">Type of Object</typeparam>
		/// <param name="from">Change this</param>
		/// <param name="fromProperty">... that property ...</param>
		/// <param name="toProperty">... to update this property.</param>
		protected IDisposable ForwardPropertyChange<T>(
			T from,
			Expression<Func<T, object>> fromProperty,
			Expression<Func<object>> toProperty)
			where T : INotifyPropertyChanged
		{
			string fromName = NotifyPropertyChangedExtensions.GetPropertyName(fromProperty);
			string toName = NotifyPropertyChangedExtensions.GetPropertyName(toProperty);

			PropertyChangedEventHandler eventHandler =
				(sender, args) => {
					if (args.PropertyName == fromName) {
						this.NotifyChange(toName);
					}
				};
			from.PropertyChanged += eventHandler;
			// Disposing the returned object removes the relay handler; until then, the source
			// object's event keeps this object reachable.
			return new Disposer(() => {
				from.PropertyChanged -= eventHandler;
			});

		}
}
}
