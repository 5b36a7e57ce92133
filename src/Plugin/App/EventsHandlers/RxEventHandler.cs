/*
 * Holds one shared static subject through which orders can be pushed to any subscriber.
 */
using System.Reactive.Subjects;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.EventsHandlers
{
	public static class RxEventHandler
	{
		public static ISubject<IOrder> OrderSplitHandler { get; } = new Subject<IOrder>();
	}
}
