/*
 * Turns property-change notifications into Rx streams. WhenPropertyChanged wraps the
 * PropertyChanged event, attaching the handler on subscribe and detaching it on dispose. The two
 * context helpers first emit the current value, then read the value again from the sender each
 * time a change with the matching property name is raised.
 */
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reactive;
using System.Reactive.Linq;
using AppCore.Interfaces;

namespace Hubs
{
	public static class ObservableExtensions
	{
		public static IObservable<EventPattern<PropertyChangedEventArgs>> WhenPropertyChanged(this INotifyPropertyChanged notifyPropertyChanged)
		{
			return Observable.FromEventPattern<PropertyChangedEventHandler, PropertyChangedEventArgs>(ev => notifyPropertyChanged.PropertyChanged += ev, ev => notifyPropertyChanged.PropertyChanged -= ev);
		}

		public static IObservable<object> OnItemChanged(this IAppCoreContext context, string itemkey)
		{
			// The first value is read when this method is called, not when it is subscribed,
			// because Observable.Return takes an already evaluated argument.
			return Observable.Concat<object>(Observable.Return((object)context.GetItem(itemkey)), Observable.Select(Observable.Where(context.WhenPropertyChanged(), p => p.EventArgs.PropertyName == itemkey), e => (object)(e.Sender as IAppCoreContext).GetItem(e.EventArgs.PropertyName)));
		}

		public static IObservable<T> OnPropertyChanged<T>(this IAppCoreContext context, Expression<Func<IAppCoreContext, T>> x)
		{
			// The lambda must be a direct member access such as c => c.Name, since its member name
			// is matched against PropertyName; it is compiled again on every evaluation.
			return Observable.Concat(Observable.Return(x.Compile().Invoke(context)), Observable.Select(Observable.Where(context.WhenPropertyChanged(), p => p.EventArgs.PropertyName == (x.Body as MemberExpression).Member.Name), e => x.Compile().Invoke(e.Sender as IAppCoreContext)));
		}
	}
}
