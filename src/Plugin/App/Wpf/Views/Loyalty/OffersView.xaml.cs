/*
 * Code-behind for a loyalty offers screen. While the view is active, it binds four view-model
 * collections into item lists and drives one loading border per section from that section's load
 * command IsExecuting stream. It also drives a bill message from IsBillOrder. Every binding, and
 * the view model's own subscriptions, goes on the activation's CompositeDisposable, so all of them
 * end together when the view deactivates.
 */
using System.Linq.Expressions;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Windows;
using Plugin.App.Wpf.ViewModels.Loyalty;
using Plugin.Sdk.Wpf.Converters;
using Plugin.Sdk.Wpf.Controls;
using Plugin.Sdk.Wpf.Services;
using ReactiveUI;
using Splat;

namespace Plugin.App.Wpf.Views.Loyalty
{
    /// <summary>
    /// Логика взаимодействия для OffersView.xaml
    /// </summary>
    public partial class OffersView : IViewFor<OffersViewModel>
    {
        /// <summary>
        /// Backing ViewModel with a dependency property lets XAML bindings set it and lets the
        /// WhenAny expressions below notice when it is replaced.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
            nameof(ViewModel),
            typeof(OffersViewModel),
            typeof(OffersView));

        public OffersView()
        {
            InitializeComponent();

            // InitSubscriptions runs on each activation with a fresh disposable, so the bindings
            // are rebuilt every time the view is shown again.
            this.WhenActivated(InitSubscriptions);
            
            // If no ResourceService is registered, the null-conditional call skips theming instead
            // of throwing.
            Locator.Current
                .GetService<ResourceService>()
                ?.SetTheme(Resources);
        }

        public OffersViewModel ViewModel
        {
            get => (OffersViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        private void InitSubscriptions(CompositeDisposable disposable)
        {
            this.OneWayBind(ViewModel, x => x.PersonalPreference, x => x.PersonaPreferenceItemsControl.ItemsSource)
                .DisposeWith(disposable);
            
            this.OneWayBind(ViewModel, x => x.FavoriteDishes, x => x.FavoriteDishesItemsControl.ItemsSource)
                .DisposeWith(disposable);
            this.OneWayBind(ViewModel, x => x.PersonalPromotions, x => x.PersonalPromotionsItemsControl.ItemsSource)
                .DisposeWith(disposable);
            this.OneWayBind(ViewModel, x => x.RecommendedDishes, x => x.RecommendedDishesItemsControl.ItemsSource)
                .DisposeWith(disposable);
            
            // WhenAnyObservable resubscribes when ViewModel is replaced, so the border follows the
            // current view model's command rather than the first one.
            this.WhenAnyObservable(x => x.ViewModel.LoadPersonalPreferenceCommand.IsExecuting)
                .BindTo(this, x => x.LoadingPersonalPreferenceBorder.Visibility, new TrueToVisibleConverter())
                .DisposeWith(disposable);
            this.WhenAnyObservable(x => x.ViewModel.LoadFavoriteDishesCommand.IsExecuting)
                .BindTo(this, x => x.LoadingFavoriteDishesBorder.Visibility, new TrueToVisibleConverter())
                .DisposeWith(disposable);

            this.WhenAnyObservable(x => x.ViewModel.LoadRecommendedDishesCommand.IsExecuting)
                .BindTo(this, x => x.LoadingRecommendedDishesBorder.Visibility, new TrueToVisibleConverter())
                .DisposeWith(disposable);
            
            this.WhenAnyObservable(x => x.ViewModel.LoadPersonalPromotionsCommand.IsExecuting)
                .BindTo(this, x => x.LoadingPersonalPromotionsBorder.Visibility, new TrueToVisibleConverter())
                .DisposeWith(disposable);
            
            this.WhenAnyValue(x=> x.ViewModel.IsBillOrder)
                .BindTo(this, x=> x.IsBillMessage.Visibility, new TrueToVisibleConverter())
                .DisposeWith(disposable);
            
            // ViewModel must already be set at activation, and passing the same disposable ties
            // the view model's subscriptions to this activation's lifetime.
            ViewModel.InitSubscriptions(disposable);
        }
        
        object? IViewFor.ViewModel
        {
            get => ViewModel;
            // The cast throws InvalidCastException for any other view model type, while null
            // passes through unchanged.
            set => ViewModel = (OffersViewModel)value;
        }
    }
}
