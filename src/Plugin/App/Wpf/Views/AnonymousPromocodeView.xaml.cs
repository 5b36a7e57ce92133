/*
 * Connects the "Промокод" window to AnonymousPromocodeViewModel through ReactiveUI bindings
 * created on activation and disposed on deactivation. Typed promocode text flows both ways with
 * EnteredPromocode, and three buttons drive back, continue and apply commands. The status panel
 * shows the view model's message, or an instruction prompt when there is none. The whole view's
 * visibility follows whether LoadCommand is executing. The theme is applied once from
 * ResourceService when one is registered.
 */
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Plugin.App.Wpf.ViewModels;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Plugin.Sdk.Wpf.Converters;
using System.IO.Packaging;
using Plugin.Sdk.Wpf.Controls;
using System.Windows;
using Splat;

namespace Plugin.App.Wpf.Views
{
    /// <summary>
    /// Логика взаимодействия для AnonymousPromocodeView.xaml
    /// </summary>
    public partial class AnonymousPromocodeView : IViewFor<AnonymousPromocodeViewModel>
    {
        #region Старт
        
        /// <summary>
        /// Создает окно "Промокод"
        /// </summary>
        public AnonymousPromocodeView()
        {
            // Must precede the bindings so PromocodeInput, the buttons and PromocodeStatusPanel
            // exist.
            InitializeComponent();
            
            this.WhenActivated(disposable =>
            {
                // Two-way: keystrokes update EnteredPromocode, and view model changes, such as a
                // reset, rewrite the text box.
                this.Bind(ViewModel, x => x.EnteredPromocode, x => x.PromocodeInput.Text).DisposeWith(disposable);
                this.BindCommand(ViewModel, x => x.BackCommand, x => x.BackButton).DisposeWith(disposable);
                this.BindCommand(ViewModel, x => x.ContinueCommand, x => x.ContinueButton).DisposeWith(disposable);
                this.BindCommand(ViewModel, x => x.ApplyPromocodeCommand, x => x.ApplyPromocodeButton).DisposeWith(disposable);
                // A null or empty status shows the two-line instruction prompt; any other text,
                // e.g. an error message from the view model, is shown unchanged.
                this.OneWayBind(ViewModel, x => x.PromoCodeStatusText, x => x.PromocodeStatusPanel.Text,
                    x => string.IsNullOrEmpty(x) ? "Введите промокод\nи нажмите кнопку «Применить»" : x).DisposeWith(disposable);
                this.OneWayBind(ViewModel, x => x.PromocodeState, x => x.PromocodeStatusPanel.State).DisposeWith(disposable);

                // WhenAnyObservable resubscribes when ViewModel is replaced, following the new
                // LoadCommand. Its IsExecuting value is converted by TrueToHiddenConverter onto
                // this view's own Visibility, affecting the whole window rather than one control.
                this.WhenAnyObservable(x => x.ViewModel.LoadCommand.IsExecuting)
                    .BindTo(this, x => x.Visibility, null, new TrueToHiddenConverter())
                    .DisposeWith(disposable);

                this.BindCommand(ViewModel, x => x.ContinueCommand, x => x.ContinueButton).DisposeWith(disposable);
                this.BindCommand(ViewModel, x => x.BackCommand, x => x.BackButton).DisposeWith(disposable);
            });

            // Skipped when no ResourceService is registered; runs once at construction.
            Locator.Current.GetService<Sdk.Wpf.Services.ResourceService>()?.SetTheme(Resources);
        }
        #endregion

        #region Свойства
        /// <summary>
        /// Получает и задает модель представления
        /// </summary>
        public AnonymousPromocodeViewModel ViewModel
        {
            get => (AnonymousPromocodeViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }
        #endregion

        #region Поля
        /// <summary>
        /// Описывает свойство модели представления
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(nameof(ViewModel),
                typeof(AnonymousPromocodeViewModel), typeof(AnonymousPromocodeView));
        #endregion

        #region Реализация IViewFor
        /// <summary>
        /// A non-null value of another type throws InvalidCastException; null is accepted.
        /// </summary>
        object IViewFor.ViewModel { get => ViewModel; set => ViewModel = (AnonymousPromocodeViewModel)value; }
        #endregion
    }
}
