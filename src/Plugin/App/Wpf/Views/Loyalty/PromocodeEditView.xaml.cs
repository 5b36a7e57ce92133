/*
 * Shows a promo code editing screen backed by PromocodeEditViewModel. On activation it binds the
 * promo code list, the back and continue buttons and a loading overlay to the view model, then
 * lets the view model attach its own subscriptions to the same activation lifetime. Data loading
 * starts separately, when the Loaded handler runs LoadCommand, and the overlay follows that
 * command's execution state.
 */
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Plugin.App.Wpf.ViewModels.Loyalty;
using Plugin.Sdk.Wpf.Converters;
using ReactiveUI;
using Splat;
using Plugin.Sdk.Wpf.Services;

namespace Plugin.App.Wpf.Views.Loyalty
{
    /// <summary>
	/// Interaction logic for PromocodeEditView.xaml
	/// </summary>
	public partial class PromocodeEditView :
        UserControl,
        IViewFor<PromocodeEditViewModel>
    {
        #region IViewFor implementation

        /// <summary>
        /// Registered as a dependency property so the view model can be assigned through WPF
        /// binding as well as by ReactiveUI.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(
                "ViewModel",
                typeof(PromocodeEditViewModel),
                typeof(PromocodeEditView));

        public PromocodeEditViewModel ViewModel
        {
            get => (PromocodeEditViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        object? IViewFor.ViewModel
        {
            get => ViewModel;
            // Non-generic access used by ReactiveUI; a value that is not a PromocodeEditViewModel
            // throws InvalidCastException here.
            set => ViewModel = (PromocodeEditViewModel)value;
        }

        #endregion

        public PromocodeEditView()
        {
            InitializeComponent();
            this.WhenActivated(
                disposable =>
                {
                    this.OneWayBind(ViewModel,
                            x => x.PromocodesBindable,
                            x => x.PromocodesItemsControl.ItemsSource)
                        .DisposeWith(disposable);
                    this.BindCommand(ViewModel, x => x.CloseCommand, x => x.BackButton)
                        .DisposeWith(disposable);
                    this.BindCommand(ViewModel, x => x.SaveCommand, x => x.ContinueButton)
                        .DisposeWith(disposable);
                    // IsExecuting stays true for the whole run of LoadCommand, so the border shows
                    // from the load started in UserControl_Loaded until it completes.
                    this.WhenAnyObservable(x => x.ViewModel.LoadCommand.IsExecuting)
                        .BindTo(this, x => x.LoadingPromocodesBorder.Visibility, null, new TrueToVisibleConverter())
                        .DisposeWith(disposable);
                    // Passing the activation disposable ends the view model's subscriptions
                    // together with these bindings when the view deactivates.
                    ViewModel.InitSubscriptions(disposable);
                });
            Locator.Current?.GetService<ResourceService>()?.SetTheme(Resources);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Not awaited and started with no cancellation token, so nothing here can stop the
            // load once it begins.
            ViewModel.LoadCommand
                .Execute()
                .RunAsync(CancellationToken.None);
        }
    }
}
