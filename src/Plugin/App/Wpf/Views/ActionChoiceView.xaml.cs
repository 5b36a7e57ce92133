/*
 * Connects the "Выбор действия" window's controls to ActionChoiceViewModel through ReactiveUI
 * bindings that live only while the view is active. On activation, the status panel's state and
 * text are bound both ways and six buttons are wired to their commands. The guest card and
 * registration buttons are shown or collapsed from the single RegistrationEnabled flag. The view
 * model is held in a WPF dependency property, and the non-generic IViewFor.ViewModel reads and
 * writes through it with a cast.
 */
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using Plugin.App.Wpf.ViewModels;
using Plugin.Sdk.Wpf.Controls;
using ReactiveUI;
using Splat;

namespace Plugin.App.Wpf.Views
{
    /// <summary>
    /// Логика взаимодействия для ActionChoiceView.xaml
    /// </summary>
    public partial class ActionChoiceView : IViewFor<ActionChoiceViewModel>
    {
        #region Старт
        
        /// <summary>
        /// Создает окно "Выбор действия"
        /// </summary>
        public ActionChoiceView()
        {
            // Must run before the bindings below, since the named controls such as StatusPanel and
            // the buttons are only created here.
            InitializeComponent();
            
            // Bindings inside WhenActivated are created each time the view activates and disposed
            // on deactivation through DisposeWith, so repeated activation does not stack
            // subscriptions.
            this.WhenActivated(disposable =>
            {
                this.Bind(ViewModel, vm => vm.PanelState, v => v.StatusPanel.State).DisposeWith(disposable);
                this.Bind(ViewModel, vm => vm.StatusMessage, v => v.StatusPanel.Text).DisposeWith(disposable);

                this.BindCommand(ViewModel, x => x.GuestCheckinCommand, x => x.GuestCheckinButton).DisposeWith(disposable);
                this.BindCommand(ViewModel, x => x.GuestRegistrationCommand, x => x.GuestRegistrationButton).DisposeWith(disposable);
                this.BindCommand(ViewModel, x => x.IssueGuestCardCommand, x => x.IssueGuestCardButton).DisposeWith(disposable);
                this.BindCommand(ViewModel, x => x.AnonymousPromoCodeCommand, x => x.AnonymousPromoCodeButton).DisposeWith(disposable);
                this.BindCommand(ViewModel, x => x.ToPayCommand, x => x.ToPayButton).DisposeWith(disposable);
                this.BindCommand(ViewModel, x => x.CloseCommand, x => x.CloseButton).DisposeWith(disposable);

                // Collapsed also removes the button from layout. When RegistrationEnabled is
                // false, this button and GuestRegistrationButton below both disappear together.
                this.OneWayBind(ViewModel, vm => vm.RegistrationEnabled, v => v.IssueGuestCardButton.Visibility,
                    x => x ? Visibility.Visible : Visibility.Collapsed).DisposeWith(disposable);

                this.OneWayBind(ViewModel, vm => vm.RegistrationEnabled, v => v.GuestRegistrationButton.Visibility,
                    x => x ? Visibility.Visible : Visibility.Collapsed).DisposeWith(disposable);
            });

            // The null-conditional skips theming when no ResourceService is registered; this runs
            // once in the constructor, not on each activation.
            Locator.Current.GetService<Sdk.Wpf.Services.ResourceService>()?.SetTheme(Resources);
        }
        #endregion

        #region Свойства
        /// <summary>
        /// Получает и задает модель представления
        /// </summary>
        public ActionChoiceViewModel ViewModel
        {
            get => (ActionChoiceViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }
        #endregion

        #region Поля
        /// <summary>
        /// Описывает свойство модели представления
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(nameof(ViewModel),
                typeof(ActionChoiceViewModel), typeof(ActionChoiceView));
        #endregion

        #region Реализация IViewFor
        /// <summary>
        /// A non-null value of another type throws InvalidCastException here; null passes through.
        /// </summary>
        object IViewFor.ViewModel { get => ViewModel; set => ViewModel = (ActionChoiceViewModel)value; }
        #endregion
    }
}
