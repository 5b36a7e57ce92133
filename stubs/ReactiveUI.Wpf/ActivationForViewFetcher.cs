// Замена ReactiveUI.WPF: активация представлений WPF для WhenActivated (Loaded — активно, Unloaded — нет).
using System;
using System.Reactive.Linq;
using System.Windows;

namespace ReactiveUI
{
	/// <summary>Сообщает ReactiveUI, когда элемент WPF показан (Loaded) и убран (Unloaded).</summary>
	public class ActivationForViewFetcher : IActivationForViewFetcher
	{
		/// <summary>Подходит для любого FrameworkElement.</summary>
		public int GetAffinityForView(Type view) => typeof(FrameworkElement).IsAssignableFrom(view) ? 10 : 0;

		/// <summary>Поток признаков активности элемента.</summary>
		public IObservable<bool> GetActivationForView(IActivatableView view)
		{
			if (view is not FrameworkElement element)
				return Observable.Empty<bool>();

			// Unlike ReactiveUI's own fetcher, this one ignores IsHitTestVisible changes.
			var loaded = Observable.FromEventPattern<RoutedEventHandler, RoutedEventArgs>(
				h => element.Loaded += h, h => element.Loaded -= h).Select(_ => true);
			var unloaded = Observable.FromEventPattern<RoutedEventHandler, RoutedEventArgs>(
				h => element.Unloaded += h, h => element.Unloaded -= h).Select(_ => false);

			return loaded.Merge(unloaded).StartWith(element.IsLoaded).DistinctUntilChanged();
		}
	}
}
