/*
 * Tag editing screen that connects its XAML controls to a TagsEditViewModel through ReactiveUI.
 * The constructor loads the XAML, registers OnActivated and applies theme resources. Each
 * activation binds search text, empty-list messages, both tag lists, the two buttons and a loading
 * overlay, then lets the view model add its own subscriptions to the same disposable. On Loaded,
 * the view model's LoadCommand runs.
 */
using Plugin.App.Wpf.ViewModels.Loyalty;
using Plugin.Sdk.Wpf.Converters;
using System.Reactive;
using Plugin.Sdk.Wpf.Services;
using ReactiveUI;
using Splat;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace Plugin.App.Wpf.Views.Loyalty
{
    /// <summary>
    /// Логика взаимодействия для TagsEditView.xaml
    /// </summary>
    public partial class TagsEditView : UserControl, IViewFor<TagsEditViewModel>
    {
        public TagsEditView()
        {
            this.InitializeComponent();
            // Everything OnActivated adds to the CompositeDisposable is disposed when the view
            // deactivates.
            this.WhenActivated(OnActivated);

            var resolver = Splat.Locator.Current;
            // If the locator or ResourceService is missing, the null-conditional calls skip
            // theming instead of throwing.
            resolver?.GetService<ResourceService>()?.SetTheme(this.Resources);
        }
        public TagsEditViewModel ViewModel
        {
            get =>  (TagsEditViewModel)GetValue(ViewModelProperty) ;
            set => SetValue(ViewModelProperty, value);
        }

        /// <summary>
        /// A dependency property lets WPF binding as well as code assign the view model.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(nameof(ViewModel), typeof(TagsEditViewModel), typeof(TagsEditView));

        object IViewFor.ViewModel
        {
            get => ViewModel;
            // Assigning any other type throws InvalidCastException.
            set => ViewModel = (TagsEditViewModel)value;
        }
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // RunAsync subscribes, which starts the command without awaiting it. ViewModel must be
            // set before Loaded fires.
            ViewModel.LoadCommand.Execute().RunAsync(CancellationToken.None);
        }

        private void OnActivated(CompositeDisposable disposable)
        {
            // A two-way binding, so typing updates SearchStr and view model changes refill the
            // box.
            this.Bind(ViewModel, vm => vm.SearchStr, v => v.SearchTagsInput.Text)
                .DisposeWith(disposable);

            this.OneWayBind(ViewModel, x => x.ShowNoUserTagsMessage, x => x.NoUserTagsTextBlock.Visibility,
                    x => x ? Visibility.Visible : Visibility.Collapsed)
                .DisposeWith(disposable);

            this.OneWayBind(ViewModel, x => x.ShowNoTagsMessage, x => x.NoTagsTextBlock.Visibility,
                    x => x ? Visibility.Visible : Visibility.Collapsed)
                .DisposeWith(disposable);

            this.OneWayBind(ViewModel, x => x.TagsBindable, x => x.TagsItemsControl.ItemsSource)
                .DisposeWith(disposable);

            this.OneWayBind(ViewModel, x => x.UserTagsBindable, x => x.UserTagsItemsControl.ItemsSource)
                .DisposeWith(disposable);

            this.BindCommand(ViewModel, x => x.CloseCommand, x => x.BackButton)
                .DisposeWith(disposable);

            this.BindCommand(ViewModel, x => x.SaveCommand, x => x.ContinueButton)
                .DisposeWith(disposable);

            // The overlay shows only while LoadCommand is executing.
            this.WhenAnyObservable(x => x.ViewModel.LoadCommand.IsExecuting)
                .BindTo(this, x => x.LoadingTagsBorder.Visibility, null, new TrueToVisibleConverter())
                .DisposeWith(disposable);

            // This runs after the bindings, and the view model's subscriptions end with this
            // activation.
            ViewModel.InitSubscriptions(disposable);
        }
    }
}
