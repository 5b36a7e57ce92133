/*
 * Shows one product as a WPF tile: its name, its price to one decimal, and a button that runs the
 * view model's add command, or an empty placeholder when there is no name. The control creates its
 * own AddProductButtonViewModel in the constructor. OnProductChanged pushes the Product dependency
 * property, set from XAML or a parent, into that view model. The bindings read from the view
 * model, not from the dependency property. They exist only while the view is activated and are
 * disposed on deactivation.
 */
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using Plugin.App.Models.SailPlay;
using Plugin.Sdk.Wpf.Services;
using ReactiveUI;
using Splat;

namespace Plugin.App.Wpf.Controls
{
    /// <summary>
    /// Логика взаимодействия для AddProductButton.xaml
    /// </summary>
    public partial class AddProductButton : UserControl, IViewFor<AddProductButtonViewModel>
    {
        
	    public AddProductButton()
        {
	        InitializeComponent();

	        // The view model is created before WhenActivated so the bindings have a source. It
	        // receives this control, which the view model only stores.
	        this.ViewModel = new AddProductButtonViewModel(this);

	        this.WhenActivated(disposable =>
	        {
		        this.OneWayBind(ViewModel, x => x.Product.Name, x => x.ProductNameTextBlock.Text).DisposeWith(disposable);
		        this.OneWayBind(ViewModel, x => x.Product.Price, x => x.ProductPriceTextBlock.Text, x=> x.ToString("0.0")).DisposeWith(disposable);
		        // MainButton and EmptyBorder are driven by the same name test with opposite
		        // results, so exactly one of them is visible; a null or whitespace name shows the
		        // empty border.
		        this.OneWayBind(ViewModel, x => x.Product.Name, x=>x.MainButton.Visibility, x => string.IsNullOrWhiteSpace(x) ? Visibility.Collapsed : Visibility.Visible).DisposeWith(disposable);
		        this.OneWayBind(ViewModel, x => x.Product.Name, x=>x.EmptyBorder.Visibility, x => string.IsNullOrWhiteSpace(x) ? Visibility.Visible : Visibility.Collapsed).DisposeWith(disposable);
		        
		        this.BindCommand(ViewModel, x=>x.AddProductCommand, x=>x.MainButton).DisposeWith(disposable);

	        });
	        
	        // If Locator.Current is null, no theme is applied; otherwise the theme service is
	        // given this control's own resource dictionary.
	        var resourceService = Splat.Locator.Current?.GetService<ResourceService>();
	        resourceService?.SetTheme(this.Resources);
        }
        
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
	        nameof(ViewModel), typeof(AddProductButtonViewModel), typeof(AddProductButton));

        public AddProductButtonViewModel ViewModel
        {
	        get => (AddProductButtonViewModel) GetValue(ViewModelProperty);
	        set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel
        {
	        get => this.ViewModel;
	        // The cast throws if a view model of another type is assigned through the non-generic
	        // interface.
	        set => this.ViewModel = (AddProductButtonViewModel) value;
        }

        public static readonly DependencyProperty ProductProperty = DependencyProperty.Register(
	        nameof(Product), typeof(AddProductItem), typeof(AddProductButton), new PropertyMetadata(OnProductChanged));
        
        public AddProductItem Product
        {
	        get => (AddProductItem) GetValue(ProductProperty);
	        set => SetValue(ProductProperty, value);
        }
        
        private static void OnProductChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
	        // The constructor assigns a view model, so a later value reaches it; if ViewModel has
	        // since been set to null, the new product is not passed on.
	        if (sender is AddProductButton addProductButton && addProductButton.ViewModel != null)
		        addProductButton.ViewModel.Product = (AddProductItem) e.NewValue;
        }
    }
}
