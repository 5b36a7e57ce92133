/*
 * Code-behind for a user privilege list. On activation it binds PrivilegeItems both to the list
 * and to an empty-state border, drives a loading border from LoadPrivilegeCommand.IsExecuting, and
 * hands the activation disposable to the view model. Each time the control loads, it starts
 * LoadPrivilegeCommand without awaiting it.
 */
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Windows;
using Plugin.App.Models.SailPlay;
using Plugin.App.Wpf.ViewModels.Loyalty;
using Plugin.Sdk.Wpf.Converters;
using Plugin.Sdk.Wpf.Services;
using ReactiveUI;
using Splat;

namespace Plugin.App.Wpf.Views.Loyalty
{
    public partial class UserPrivilegeView : IViewFor<UserPrivilegeViewModel>
    {
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
            nameof(ViewModel),
            typeof(UserPrivilegeViewModel),
            typeof(UserPrivilegeView));

        public UserPrivilegeView()
        {
            InitializeComponent();

            this.WhenActivated(InitSubscriptions);

            Locator.Current
                .GetService<ResourceService>()
                ?.SetTheme(Resources);
        }

        public UserPrivilegeViewModel ViewModel
        {
            get => (UserPrivilegeViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        private void InitSubscriptions(CompositeDisposable disposable)
        {
            this.OneWayBind(ViewModel, x => x.PrivilegeItems, x => x.HistoryItemsControl.ItemsSource)
                .DisposeWith(disposable);

            // The selector shows EmptyBorder only when the collection is null or has no items, so
            // null or zero items give Visible and three items give Collapsed.
            this.OneWayBind(ViewModel, x => x.PrivilegeItems, x => x.EmptyBorder.Visibility,
                    x => x == null || !x.Any() ? Visibility.Visible : Visibility.Collapsed)
                .DisposeWith(disposable);

            this.WhenAnyObservable(x => x.ViewModel.LoadPrivilegeCommand.IsExecuting)
                .BindTo(this, x => x.LoadingBorder.Visibility, new TrueToVisibleConverter())
                .DisposeWith(disposable);

            ViewModel.InitSubscriptions(disposable);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The task from RunAsync is discarded, so the handler returns at once and the load
            // cannot be cancelled here. Loaded fires each time the control enters the visual tree,
            // so the load repeats then.
            ViewModel.LoadPrivilegeCommand.Execute().RunAsync(CancellationToken.None);
        }

        object? IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = (UserPrivilegeViewModel)value;
        }
    }
}
