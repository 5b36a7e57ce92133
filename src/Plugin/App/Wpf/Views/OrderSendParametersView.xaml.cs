/*
 * Code-behind for a WPF view that binds an order-sending settings view model to its controls
 * through ReactiveUI. On construction the view loads its XAML, registers activation handling and
 * applies a theme from a resource service found through the Splat locator. Each activation wires
 * two-way bindings for the source text and the send checkboxes, and one-way bindings that dim and
 * disable the source and delivery controls when delivery orders are off. It also hooks up commands
 * for adding a source, saving and closing. Every binding is added to the activation's disposable,
 * so all of them end when the view deactivates.
 */
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using ReactiveUI;
using Splat;
using Plugin.App.Wpf.ViewModels;
using Plugin.Sdk.Wpf.Converters;
using Plugin.Sdk.Wpf.Services;

namespace Plugin.App.Wpf.Views
{
    /// <summary>
    /// Логика взаимодействия для OrderSendParametersView.xaml
    /// </summary>
    public partial class OrderSendParametersView : IViewFor<OrderSendParametersViewModel>
    {
        public OrderSendParametersView()
        {
            // The named controls must exist before the activation handler binds to them.
            InitializeComponent();

            this.WhenActivated(OnActivated);

            // If no locator or service is registered, both null-conditionals short-circuit and the
            // view keeps its default resources.
            var resourceService = Locator.Current?.GetService<ResourceService>();
            resourceService?.SetTheme(Resources);
        }

        /// <summary>
        /// Backing store for ViewModel, which ReactiveUI watches to rebind on change; it starts as
        /// null.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
            nameof(ViewModel), typeof(OrderSendParametersViewModel), typeof(OrderSendParametersView), new PropertyMetadata(default(OrderSendParametersViewModel)));

        public OrderSendParametersViewModel ViewModel
        {
            get => (OrderSendParametersViewModel) GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            // A value of any other type throws on this cast.
            set => ViewModel = (OrderSendParametersViewModel) value;
        }

#pragma warning disable CA1502 // Avoid excessive complexity
        private void OnActivated(CompositeDisposable disposable)
        {
            this.Bind(ViewModel, x => x.SourceForSending, x => x.SourceForSendingInput.Text).DisposeWith(disposable);
            this.Bind(ViewModel, x => x.SendHallOrders, x => x.SendHallOrdersCheckBox.IsChecked).DisposeWith(disposable);
            this.Bind(ViewModel, x => x.SendDeliveryOrders, x => x.SendDeliveryOrdersCheckBox.IsChecked).DisposeWith(disposable);
            this.Bind(ViewModel, x => x.SendDeliveryOrdersWithoutSource, x => x.SendDeliveryWithoutSourceCheckBox.IsChecked).DisposeWith(disposable);
            // This is a two-way binding, so the block's enabled state and the view model's
            // delivery flag follow each other.
            this.Bind(ViewModel, vm => vm.SendDeliveryOrders, v => v.SendDeliveryWithoutSourceBlock.IsEnabled).DisposeWith(disposable);
            // The list becomes 0.25 opaque when delivery orders are off, and fully opaque when
            // they are on.
            this.OneWayBind(ViewModel, vm => vm.SendDeliveryOrders, v => v.SourceForSendingList.Opacity, sendDeliveryOrders => sendDeliveryOrders ? 1.0d : 0.25d).DisposeWith(disposable);
            this.OneWayBind(ViewModel, vm => vm.SendDeliveryOrders, v => v.SourceForSendingList.IsEnabled, sendDeliveryOrders => sendDeliveryOrders).DisposeWith(disposable);
            // When delivery is off the checkbox shows unchecked; when it is on, the checkbox shows
            // the view model's without-source flag as read when the binding fires.
            this.OneWayBind(ViewModel, vm => vm.SendDeliveryOrders, v => v.SendDeliveryWithoutSourceCheckBox.IsChecked, sendDeliveryOrders => (bool?) (sendDeliveryOrders && ViewModel.SendDeliveryOrdersWithoutSource)).DisposeWith(disposable);
            this.OneWayBind(ViewModel, vm => vm.SendDeliveryOrders, v => v.SendDeliveryWithoutSourceBlock.Opacity, sendDeliveryOrders => sendDeliveryOrders ? 1.0d : 0.25d).DisposeWith(disposable);
            this.OneWayBind(ViewModel, vm => vm.SendDeliveryOrders, v => v.SourceForSendingInput.IsEnabled, sendDeliveryOrders => sendDeliveryOrders).DisposeWith(disposable);
            this.OneWayBind(ViewModel, vm => vm.SendDeliveryOrders, v => v.AddSourceForSendingButton.IsEnabled, sendDeliveryOrders => sendDeliveryOrders).DisposeWith(disposable);
            this.OneWayBind(ViewModel, x => x.SourceForSendingList, x => x.SourceForSendingList.ItemsSource).DisposeWith(disposable);
            this.BindCommand(ViewModel, x => x.AddSourceCommand, x => x.AddSourceForSendingButton).DisposeWith(disposable);
            // While the save command is executing, the view's Visibility is set through
            // TrueToHiddenConverter.
            this.WhenAnyObservable(x => x.ViewModel.SaveConfigCommand.IsExecuting)
                .BindTo(this, x => x.Visibility, null, new TrueToHiddenConverter()).DisposeWith(disposable);
            // The continue button runs the save command and is enabled according to that command's
            // ability to execute.
            this.BindCommand(ViewModel, x => x.SaveConfigCommand, x => x.ContinueButton).DisposeWith(disposable);
            this.WhenAnyObservable(x => x.ViewModel.SaveConfigCommand.IsExecuting)
                .BindTo(this, x => x.Visibility, null, new TrueToHiddenConverter()).DisposeWith(disposable);
            this.BindCommand(ViewModel, x => x.CloseCommand, x => x.CloseButton).DisposeWith(disposable);
        }
#pragma warning restore CA1502 // Avoid excessive complexity
    }
}
