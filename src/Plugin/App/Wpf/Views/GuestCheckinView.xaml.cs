/*
 * A WPF view for guest check-in that links its controls to a GuestCheckinViewModel through
 * ReactiveUI. The constructor loads the markup, registers the activation handler and applies a
 * theme from a resource service if one is registered. On each activation, DoActivation binds the
 * phone, card and status panel to the view model and works out from the phone and card values
 * which inputs are enabled. It also wires the back and continue buttons and sets the view's
 * visibility while commands run. Every binding is disposed when the view deactivates.
 */
namespace Plugin.App.Wpf.Views
{
    using System.Globalization;
    using System.Reactive.Disposables;
    using System.Reactive.Linq;
    using System.Windows.Controls;
    using ReactiveUI;
    using Resto.Front.Api;
    using Sdk.Wpf.Controls;
    using Sdk.Wpf.Converters;
    using Sdk.Wpf.Helpers;
    using Sdk.Wpf.Services;
    using Splat;
    using ViewModels;

    /// <summary>
    /// Логика взаимодействия для GuestCheckinView.
    /// </summary>
    public partial class GuestCheckinView : UserControl, IViewFor<GuestCheckinViewModel>
    {
        /// <summary>
        /// Dependency property that backs ViewModel, so WPF bindings and ReactiveUI can observe
        /// when the view model is replaced.
        /// </summary>
        public static readonly System.Windows.DependencyProperty ViewModelProperty =
            System.Windows.DependencyProperty.Register("ViewModel", typeof(GuestCheckinViewModel), typeof(GuestCheckinView));
        
        public GuestCheckinView(IOperationService operationService)
        {
            InitializeComponent();
            // DoActivation runs on every activation, and its subscriptions end when the passed
            // CompositeDisposable is disposed on deactivation.
            this.WhenActivated(this.DoActivation);

            // The null-conditional calls skip theming when there is no locator or no registered
            // ResourceService.
            Locator.Current?
                .GetService<ResourceService>()?
                .SetTheme(this.Resources);
        }
        
        public GuestCheckinViewModel ViewModel
        {
            get => (GuestCheckinViewModel) GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel
        {
            get => this.ViewModel;
            set => this.ViewModel = (GuestCheckinViewModel) value;
        }

        private void DoActivation(CompositeDisposable disposable)
        {
            this.Bind(this.ViewModel,
                vm => vm.Phone,
                v => v.PhoneInput.Text
            ).DisposeWith(disposable);

            // The phone input is cleanable only once its text differs from the bare phone code for
            // the current culture.
            this.OneWayBind(this.ViewModel,
                    vm => vm.Phone,
                    v => v.PhoneInput.IsCleanable, x => x != PhoneHelper.GetPhoneCode(CultureInfo.CurrentCulture))
                .DisposeWith(disposable);
            
            // The phone input stays editable only while Card is exactly the empty string, so a
            // null Card also disables it.
            this.OneWayBind(this.ViewModel,
                    vm => vm.Card,
                    v => v.PhoneInput.IsEnabled, x => x == string.Empty)
                .DisposeWith(disposable);
            
            this.OneWayBind(this.ViewModel,
                vm => vm.IsAcceptManualCheckIn,
                v => v.InputGroup.IsEnabled
            ).DisposeWith(disposable);

            this.Bind(this.ViewModel,
                vm => vm.Card,
                v => v.CardInput.Text
            ).DisposeWith(disposable);
            
            // The card input is enabled only while the phone holds just the phone code, so the
            // user fills in either the phone or the card.
            this.OneWayBind(this.ViewModel,
                    vm => vm.Phone,
                    v => v.CardInput.IsEnabled, x => x == PhoneHelper.GetPhoneCode(CultureInfo.CurrentCulture))
                .DisposeWith(disposable);

            this.BindCommand(this.ViewModel,
                    vm => vm.BackCommand,
                    v => v.BackButton)
                .DisposeWith(disposable);

            // The fourth argument supplies the command parameter, so each click passes true to
            // ContinueCommand.
            this.BindCommand(this.ViewModel,
                    vm => vm.ContinueCommand,
                    v => v.ContinueButton,
                    Observable.Return(true))
                .DisposeWith(disposable);

            // Both the continue and load commands drive the same Visibility, so the latest
            // IsExecuting change decides it.
            this.WhenAnyObservable(v => v.ViewModel.ContinueCommand.IsExecuting)
                .BindTo(this, x => x.Visibility, null, new TrueToHiddenConverter())
                .DisposeWith(disposable);

            this.WhenAnyObservable(v => v.ViewModel.LoadCommand.IsExecuting)
                .BindTo(this, x => x.Visibility, null, new TrueToHiddenConverter())
                .DisposeWith(disposable);

            this.Bind(this.ViewModel,
                    vm => vm.PanelState,
                    v => v.StatusPanel.State)
                .DisposeWith(disposable);

            this.Bind(this.ViewModel,
                    vm => vm.StatusMessage,
                    v => v.StatusPanel.Text)
                .DisposeWith(disposable);
        }
    }
}
