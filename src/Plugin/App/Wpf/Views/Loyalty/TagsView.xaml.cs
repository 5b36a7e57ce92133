/*
 * Shows the tags held by TagsViewModel, with a loading overlay while they are fetched and a button
 * for opening tag editing that appears only when there are no tags. All bindings are made on
 * activation and disposed on deactivation, and the view model's subscriptions share that lifetime.
 * Fetching starts from the Loaded handler through LoadTagsCommand.
 */
using System.Linq;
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
	/// Interaction logic for TagsView.xaml
	/// </summary>
	public partial class TagsView :
        UserControl,
        IViewFor<TagsViewModel>
    {
        #region IViewFor implementation

        /// <summary>
        /// Dependency property so the view model can also be assigned through WPF binding.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(
                "ViewModel",
                typeof(TagsViewModel),
                typeof(TagsView));

        public TagsViewModel ViewModel
        {
            get => (TagsViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        object? IViewFor.ViewModel
        {
            get => ViewModel;
            // Cast used when ReactiveUI sets the view model; a value of another type throws
            // InvalidCastException.
            set => ViewModel = (TagsViewModel)value;
        }

        #endregion

        public TagsView()
        {
            InitializeComponent();
            this.WhenActivated(
                disposable =>
                {
                    this.OneWayBind(ViewModel,
                            x => x.Tags,
                            x => x.TagsItemsControl.ItemsSource)
                        .DisposeWith(disposable);
                    // The same button that opens tag editing is also the empty-state prompt, shown
                    // only by the visibility binding below.
                    this.BindCommand(ViewModel,
                            x => x.OpenTagsEditCommand,
                            x => x.NoTagsButton)
                        .DisposeWith(disposable);
                    // The overlay follows LoadTagsCommand execution, visible while the command
                    // runs.
                    this.WhenAnyObservable(x => x.ViewModel.LoadTagsCommand.IsExecuting)
                        .BindTo(this, x => x.LoadingTagsBorder.Visibility, null, new TrueToVisibleConverter())
                        .DisposeWith(disposable);
                    // A null or empty Tags gives Visible, so the button appears before any tags
                    // exist; with three tags Any() is true and the button is Collapsed.
                    this.OneWayBind(ViewModel,
                            x => x.Tags,
                            x => x.NoTagsButton.Visibility,
                            x => x == null ||
                                 !x.Any() ? Visibility.Visible : Visibility.Collapsed)
                        .DisposeWith(disposable);
                    // The view model's subscriptions are disposed with this activation, alongside
                    // the bindings above.
                    ViewModel.InitSubscriptions(disposable);
                });
            Locator.Current?.GetService<ResourceService>()?.SetTheme(Resources);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs the tag load without awaiting it and with no cancellation token, so it cannot
            // be stopped from the view.
            ViewModel.LoadTagsCommand
                .Execute()
                .RunAsync(CancellationToken.None);
        }
    }
}
