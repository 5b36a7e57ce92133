/*
 * Shows a WPF editor for a primary user that works in two modes: registering a guest or issuing a
 * new card. The editor mode picks which title, input and button are visible, and phone, card and
 * PIN inputs stay in sync with the view model. Bindings are created each time the view activates
 * and are released when it deactivates. The constructor also applies a theme to the view's
 * resources when a resource service is registered with Splat.
 */
using ReactiveUI;
using Splat;
using System.Reactive.Disposables;

namespace Plugin.App.Wpf.Views {
    
    
    /// <summary>
    /// PrimaryUserEditorView
    /// </summary>
    public partial class PrimaryUserEditorView : System.Windows.Controls.UserControl, ReactiveUI.IViewFor<Plugin.App.Wpf.ViewModels.PrimaryUserEditorViewModel>, ReactiveUI.IViewFor, ReactiveUI.IActivatableView {

        /// <summary>
        /// PrimaryUserEditorView
        /// </summary>
        public PrimaryUserEditorView(Resto.Front.Api.IOperationService operationService)
        {
            // Must run before activation wires bindings, because SetupBindings refers to named
            // controls that exist only once the XAML has loaded.
            this.InitializeComponent();

            this.WhenActivated(this.SetupBindings);

            Splat.IReadonlyDependencyResolver resolver = Splat.Locator.Current;

            // With no resolver, theming is skipped, but the bindings registered above still work
            // with the default resources.
            if (resolver == null) return;

            // The null-conditional call leaves the theme unchanged when no ResourceService is
            // registered.
            resolver.GetService<Plugin.Sdk.Wpf.Services.ResourceService>()?.SetTheme(Resources);
        }

        /// <summary>
        /// ViewModel Dependency Property
        /// </summary>
        public static readonly System.Windows.DependencyProperty ViewModelProperty = System.Windows.DependencyProperty.Register("ViewModel", typeof(Plugin.App.Wpf.ViewModels.PrimaryUserEditorViewModel), typeof(PrimaryUserEditorView), new System.Windows.PropertyMetadata(null));

        /// <summary>
        /// Backed by the dependency property, so a value set from XAML or code is seen by
        /// ReactiveUI's WhenAny-based bindings.
        /// </summary>
        public Plugin.App.Wpf.ViewModels.PrimaryUserEditorViewModel ViewModel
        {
            get
            {
                return ((Plugin.App.Wpf.ViewModels.PrimaryUserEditorViewModel)(this.GetValue(PrimaryUserEditorView.ViewModelProperty)));
            }
            set
            {
                this.SetValue(PrimaryUserEditorView.ViewModelProperty, value);
            }
        }

        object ReactiveUI.IViewFor.ViewModel
        {
            get
            {
                return this.ViewModel;
            }
            set
            {
                // A non-null object of another type throws an InvalidCastException here; null is
                // accepted.
                this.ViewModel = ((Plugin.App.Wpf.ViewModels.PrimaryUserEditorViewModel)(value));
            }
        }

        private void SetupBindings(System.Reactive.Disposables.CompositeDisposable disposable) {
            // Each of these six bindings maps the mode to Visibility. Registration shows
            // RegistrationTitle, RegistrationButton and CardInput, and NewCard shows the three
            // NewCard controls. Any other mode collapses all six.
            this.OneWayBind(this.ViewModel, x => x.EditorMode, x => x.RegistrationTitle.Visibility, x => x == Plugin.App.Enums.PrimaryUserEditorMode.Registration ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed).DisposeWith(disposable);

            this.OneWayBind(this.ViewModel, x => x.EditorMode, x => x.RegistrationButton.Visibility, x => x == Plugin.App.Enums.PrimaryUserEditorMode.Registration ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed).DisposeWith(disposable);

            this.OneWayBind(this.ViewModel, x => x.EditorMode, x => x.CardInput.Visibility, x => x == Plugin.App.Enums.PrimaryUserEditorMode.Registration ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed).DisposeWith(disposable);

            this.OneWayBind(this.ViewModel, x => x.EditorMode, x => x.NewCardTitle.Visibility, x => x == Plugin.App.Enums.PrimaryUserEditorMode.NewCard ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed).DisposeWith(disposable);

            this.OneWayBind(this.ViewModel, x => x.EditorMode, x => x.NewCardButton.Visibility, x => x == Plugin.App.Enums.PrimaryUserEditorMode.NewCard ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed).DisposeWith(disposable);

            this.OneWayBind(this.ViewModel, x => x.EditorMode, x => x.NewCardInput.Visibility, x => x == Plugin.App.Enums.PrimaryUserEditorMode.NewCard ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed).DisposeWith(disposable);

            this.Bind(this.ViewModel, x => x.Phone, x => x.PhoneInput.Text).DisposeWith(disposable);

            // The clear option is offered only once Phone differs from the current culture's phone
            // code, that is, once something beyond the prefix has been entered.
            this.OneWayBind(this.ViewModel, x => x.Phone, x => x.PhoneInput.IsCleanable, x => x != Plugin.Sdk.Wpf.Helpers.PhoneHelper.GetPhoneCode(System.Globalization.CultureInfo.CurrentCulture)).DisposeWith(disposable);

            this.Bind(this.ViewModel, x => x.Card, x => x.CardInput.Text).DisposeWith(disposable);

            // Both card inputs are two-way bound to the same Card value, so text typed in one mode
            // is still there after switching to the other.
            this.Bind(this.ViewModel, x => x.Card, x => x.NewCardInput.Text).DisposeWith(disposable);

            this.Bind(this.ViewModel, x => x.PinCode, x => x.PinCodeInput.Text).DisposeWith(disposable);

            this.BindCommand(this.ViewModel, x => x.BackCommand, x => x.BackButton).DisposeWith(disposable);

            this.OneWayBind(this.ViewModel, x => x.SendSmsCodeCommand, x => x.SendSmsCodeButton.Command).DisposeWith(disposable);

            this.BindCommand(this.ViewModel, x => x.CreateGuestCommand, x => x.RegistrationButton).DisposeWith(disposable);

            this.BindCommand(this.ViewModel, x => x.CreateNewCardCommand, x => x.NewCardButton).DisposeWith(disposable);

            // Both lines write to the view's own Visibility, so the most recent IsExecuting value
            // from either command decides it.
            this.WhenAnyObservable(x => x.ViewModel.CreateGuestCommand.IsExecuting).BindTo(this, x => x.Visibility, null, new Plugin.Sdk.Wpf.Converters.TrueToHiddenConverter()).DisposeWith(disposable);

            this.WhenAnyObservable(x => x.ViewModel.CreateNewCardCommand.IsExecuting).BindTo(this, x => x.Visibility, null, new Plugin.Sdk.Wpf.Converters.TrueToHiddenConverter()).DisposeWith(disposable);
        }
    }
}
