/*
 * Displays a loyalty customer's profile and lets the user apply points and promocodes, all driven
 * by a ReactiveUI view model. The constructor registers every binding inside WhenActivated, so
 * they exist only while the view is active and are disposed together on deactivation. The Loaded
 * handler then shows or hides the points area from remote configuration and starts the view
 * model's load command. A themed resource set is applied once at construction through a service
 * from the Splat locator.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using Plugin.App.Models.Configs;
using Plugin.App.Wpf.ViewModels.Loyalty;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.Controls;
using Plugin.Sdk.Wpf.Converters;
using Plugin.Sdk.Wpf.Converters.Presenters;
using Plugin.Sdk.Wpf.Services;
using ReactiveUI;
using Splat;

namespace Plugin.App.Wpf.Views.Loyalty;

/// <summary>Представление для <see cref="LoyaltyViewModel"/>.</summary>
public partial class LoyaltyView : IViewFor<LoyaltyViewModel>
{
    /// <summary>Свойство зависимости для модели представления.</summary>
    public static readonly DependencyProperty ViewModelProperty =
        DependencyProperty.Register(nameof(ViewModel), typeof(LoyaltyViewModel), typeof(LoyaltyView));
    
    /// <summary>
    /// Kept for the Loaded handler, which reads the configuration again on every load.
    /// </summary>
    private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;

    /// <summary>Инициализирует новый объект типа <see cref="LoyaltyView"/>.</summary>
    public LoyaltyView(RemoteConfigurationService<SailPlayPluginConfig> configurationService)
    {
        InitializeComponent();
        _configurationService = configurationService;

        // The view model must be set before activation, because the direct Subscribe calls below
        // dereference ViewModel without a null check.
        this.WhenActivated(
            disposable =>
            {
                this
                    .OneWayBind(ViewModel, x => x.Router, x => x.RoutedInfoViewHost.Router)
                    .DisposeWith(disposable);

                this.OneWayBind(ViewModel, x => x.FirstName, x => x.FirstNameTextBlock.Text)
                    .DisposeWith(disposable);

                this.OneWayBind(ViewModel, x => x.BirthDay, x => x.BirthDayTextBlock.Text)
                    .DisposeWith(disposable);

                // The phone value passes through a new PhonePresenter's Convert before it reaches
                // the text block.
                this.OneWayBind(
                    viewModel: ViewModel, 
                    vmProperty: x => x.Phone, 
                    viewProperty: x => x.PhoneTextBlock.Text,
                    selector: new PhonePresenter().Convert)
                    .DisposeWith(disposable);

                this.OneWayBind(ViewModel, x => x.PointsBalance, x => x.PointsBalanceTextBlock.Text)
                    .DisposeWith(disposable);

                this.Bind(ViewModel, x => x.EnteredPoints, x => x.PointsInput.Text)
                    .DisposeWith(disposable);

                this.Bind(ViewModel, x => x.EnteredPromocode, x => x.PromocodeInput.Text)
                    .DisposeWith(disposable);

                // Each tab radio pairs a two-way IsChecked binding with a command fired on its
                // Checked event, so checking a radio both updates the flag and runs the matching
                // show command.
                this.Bind(ViewModel, x => x.IsShowOffers, x => x.OffersRadio.IsChecked)
                    .DisposeWith(disposable);

                this.BindCommand(ViewModel, x => x.ShowOffersCommand, x => x.OffersRadio, "Checked")
                    .DisposeWith(disposable);

                this.Bind(ViewModel, x => x.IsShowOrdersHistory, x => x.OrdersHistoryRadio.IsChecked)
                    .DisposeWith(disposable);

                this.BindCommand(ViewModel, x => x.ShowOrdersHistoryCommand, x => x.OrdersHistoryRadio, "Checked")
                    .DisposeWith(disposable);

                this.Bind(ViewModel, x => x.IsShowPointsHistory, x => x.PointsHistoryRadio.IsChecked)
                    .DisposeWith(disposable);

                this.BindCommand(ViewModel, x => x.ShowPointsHistoryCommand, x => x.PointsHistoryRadio, "Checked")
                    .DisposeWith(disposable);

                this.Bind(ViewModel, x => x.IsShowPrivilege, x => x.PrivilegeRadio.IsChecked)
                    .DisposeWith(disposable);

                this.BindCommand(ViewModel, x => x.ShowPrivilegeCommand, x => x.PrivilegeRadio, "Checked")
                    .DisposeWith(disposable);

                this.BindCommand(ViewModel, x => x.BackCommand, x => x.BackButton).DisposeWith(disposable);

                this.BindCommand(ViewModel, x => x.CloseCommand, x => x.ContinueButton).DisposeWith(disposable);

                this.BindCommand(ViewModel, x => x.ApplyPointsCommand, x => x.ApplyPointsButton)
                    .DisposeWith(disposable);

                this.BindCommand(ViewModel, x => x.ApplyPromocodeCommand, x => x.ApplyPromocodeButton)
                    .DisposeWith(disposable);

                this
                    .BindCommand(viewModel: ViewModel, 
                        propertyName: vm => vm.OpenEditPromoCommand, 
                        controlName: v => v.EditPromoButton)
                    .DisposeWith(disposable);

                // The edit button is collapsed, taking no layout space, whenever no promocodes are
                // applied.
                ViewModel.HasAppliedPromocodesObservable.Subscribe(
                        x => EditPromoButton.Visibility = x ? Visibility.Visible : Visibility.Collapsed)
                    .DisposeWith(disposable);

                // The button label switches between two fixed captions depending on whether the
                // entered points mismatch the applied ones.
                ViewModel.IsPointsMismatchObservable.Subscribe(x => ApplyPointsButton.Content = x ? "СПИСАТЬ" : "СПИСАНО")
                    .DisposeWith(disposable);
                
                // False maps to Hidden, not Collapsed, so the control keeps its layout space while
                // invisible.
                this.OneWayBind(
                    ViewModel, 
                    x => x.WindowVisible, 
                    x => x.LoaltyUserControl.Visibility,
                    x => x ? Visibility.Visible : Visibility.Hidden)
                    .DisposeWith(disposable);
                
                // A null or empty status text is replaced by a fixed instruction hint rather than
                // left blank.
                this.OneWayBind(
                        ViewModel, 
                        x => x.PromoCodeStatusText, 
                        x => x.PromoCodeStatusPanel.Text,
                        x => !string.IsNullOrEmpty(x) 
                            ? x 
                            : "Введите промокод\nи нажмите кнопку «Применить»")
                    .DisposeWith(disposable);
                
                this.OneWayBind(ViewModel, x => x.PromocodeState, x => x.PromoCodeStatusPanel.State)
                    .DisposeWith(disposable);
                
                this.OneWayBind(
                        ViewModel, 
                        x => x.PointsStatusText, 
                        x => x.PointsStatusPanel.Text,
                        x => !string.IsNullOrEmpty(x) 
                            ? x 
                            : "Введите количество баллов, которые хотите\nсписать в заказ и нажмите на кнопку «Списать»")
                    .DisposeWith(disposable);
                
                this.OneWayBind(ViewModel, x => x.PointsState, x => x.PointsStatusPanel.State)
                    .DisposeWith(disposable);
                
                // The whole view's Visibility follows LoadCommand.IsExecuting through
                // TrueToHiddenConverter, re-evaluated whenever the view model or its executing
                // state changes.
                this
                    .WhenAnyObservable(x => x.ViewModel!.LoadCommand.IsExecuting)
                    .BindTo(this, x => x.Visibility, null, new TrueToHiddenConverter())
                    .DisposeWith(disposable);

                // Null tag models are skipped, and each non-null one gets a freshly created
                // TagsView on the main thread.
                this.WhenAnyValue(x => x.ViewModel!.TagsVM).WhereNotNull().ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(tags => TagsHost.Content = new TagsView { ViewModel = tags })
                    .DisposeWith(disposable);
            });

        // If no ResourceService is registered, the lookup yields null and the theme is simply not
        // applied.
        var resourceService = Locator.Current.GetService<ResourceService>();
        resourceService?.SetTheme(Resources);
    }

    /// <summary>Модель представления.</summary>
    public LoyaltyViewModel? ViewModel
    {
        get => (LoyaltyViewModel?) GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }

    /// <summary>
    /// The setter casts directly, so assigning an object of another type throws
    /// InvalidCastException, while null passes through.
    /// </summary>
    object? IViewFor.ViewModel
    {
        get => ViewModel;
        set => ViewModel = (LoyaltyViewModel) value;
    }

    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // IsBonusesUse is compared with "is true", so both false and null collapse the points
        // grid.
        if (_configurationService.Get().IsBonusesUse is true)
            PointsGrid.Visibility = Visibility.Visible;
        else
            PointsGrid.Visibility = Visibility.Collapsed;
        
        // Execute returns a cold observable; RunAsync subscribes to it so the load actually
        // starts, with a default, non-cancellable token, and the returned task is not awaited.
        ViewModel!.LoadCommand.Execute().RunAsync(default);
    }
}
