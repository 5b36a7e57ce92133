// Замена ReactiveUI.WPF: RoutedViewHost показывает представление текущей модели из RoutingState.
using System;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ReactiveUI
{
	/// <summary>Показывает представление (IViewFor) текущей модели навигации <see cref="Router"/>.</summary>
	public class RoutedViewHost : ContentControl, IActivatableView
	{
		/// <summary>Свойство зависимости для <see cref="Router"/>.</summary>
		public static readonly DependencyProperty RouterProperty = DependencyProperty.Register(
			nameof(Router), typeof(RoutingState), typeof(RoutedViewHost),
			new PropertyMetadata(null, (d, e) => ((RoutedViewHost) d).Follow((RoutingState) e.NewValue)));

		private IDisposable _subscription;

		/// <summary>Состояние навигации, текущую модель которого показывает элемент.</summary>
		public RoutingState Router
		{
			get => (RoutingState) GetValue(RouterProperty);
			set => SetValue(RouterProperty, value);
		}

		private void Follow(RoutingState router)
		{
			_subscription?.Dispose();
			_subscription = router?.CurrentViewModel
				.ObserveOn(new DispatcherScheduler(Dispatcher))
				.Subscribe(Show);
		}

		private void Show(IRoutableViewModel viewModel)
		{
			if (viewModel == null)
			{
				Content = null;
				return;
			}

			var view = ViewLocator.Current.ResolveView(viewModel)
				?? throw new InvalidOperationException($"Не найдено представление для {viewModel.GetType().FullName}.");
			view.ViewModel = viewModel;
			Content = view;
		}
	}
}
