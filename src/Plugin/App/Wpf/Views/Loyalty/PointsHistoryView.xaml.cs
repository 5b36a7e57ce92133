/*
 * Code-behind for the points history panel, with the same shape as the orders history view. On
 * activation it binds HistoryItems to the data grid and the empty-state border. It shows
 * LoadingBorder while LoadHistoryCommand executes and hands the activation disposable to the view
 * model's InitSubscriptions. The Loaded handler starts the history load.
 */
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Plugin.App.Wpf.ViewModels.Loyalty;
using Plugin.Sdk.Wpf.Converters;
using Plugin.Sdk.Wpf.Services;
using ReactiveUI;
using Splat;

namespace Plugin.App.Wpf.Views.Loyalty {
    /// <summary>
    /// Логика взаимодействия для PointsHistoryView.xaml
    /// </summary>
    public partial class PointsHistoryView : UserControl, IViewFor<PointsHistoryViewModel>
    {
        /// <summary>
        /// A dependency property lets ViewModel be bound or set from XAML or by ReactiveUI view
        /// location.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register("ViewModel", typeof(PointsHistoryViewModel), typeof(PointsHistoryView));

        public PointsHistoryView()
        {
            this.InitializeComponent();

            this.WhenActivated(Subscribe);

            // The theme resources are applied only if the Splat locator has a ResourceService; the
            // null-conditional calls otherwise do nothing.
            Splat.Locator.Current?.GetService< ResourceService>()?.SetTheme(Resources);
        }

        public PointsHistoryViewModel ViewModel
        {
            get => (PointsHistoryViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = (PointsHistoryViewModel)value;
        }

        private void Subscribe(CompositeDisposable disposable)
        {
            this
                .OneWayBind(ViewModel, x => x.HistoryItems, x => x.HistoryDataGrid.ItemsSource)
                .DisposeWith(disposable);
            // A null or empty HistoryItems shows the "empty" border; one or more entries collapse
            // it.
            this
                .OneWayBind(ViewModel, x => x.HistoryItems, x => x.EmptyBorder.Visibility, x => x == null || !x.Any() ? Visibility.Visible : Visibility.Collapsed)
                .DisposeWith(disposable);
            // IsExecuting true becomes Visible through TrueToVisibleConverter, so the loading
            // overlay covers the grid while history loads.
            this
                .WhenAnyObservable(x => x.ViewModel.LoadHistoryCommand.IsExecuting)
                .BindTo(this, x => x.LoadingBorder.Visibility, null, new TrueToVisibleConverter())
                .DisposeWith(disposable);

            // Needs ViewModel set before activation; subscriptions made there are disposed
            // together with this view's bindings.
            ViewModel.InitSubscriptions(disposable);
        }
		
		private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Fires again on every Loaded event, each time starting a fresh history load.
            ViewModel.LoadHistoryCommand.Execute().RunAsync(CancellationToken.None);
        }
    }
}
