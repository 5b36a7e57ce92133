/*
 * View for choosing modifiers: while active it binds the modifier list, the min, max and added
 * counts, and the back and add-to-order buttons to a ModifyChangeViewModel, then applies the
 * shared theme to its resources.
 */
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using Plugin.App.Models.SailPlay;
using Plugin.App.Wpf.ViewModels;
using Plugin.Sdk.Wpf.Services;
using ReactiveUI;
using Splat;

namespace Plugin.App.Wpf.Views {
   public partial class ModifyChangeView :
      UserControl,
      IViewFor<ModifyChangeViewModel> {
      /// <summary>
      /// Holding the view model in a dependency property lets XAML or a router set it through
      /// binding.
      /// </summary>
      public static readonly DependencyProperty ViewModelProperty = DependencyProperty
                                                                   .Register(nameof(ViewModel), typeof (ModifyChangeViewModel), typeof (ModifyChangeView));

      public ModifyChangeView () {
         InitializeComponent();
         // Every binding is added to the activation disposable, so all of them are removed when
         // the view deactivates and recreated on the next activation.
         this.WhenActivated(disposable => {
            this.OneWayBind(ViewModel, vm => vm.ModifyItems, v => v.ModifyList.ItemsSource)
                .DisposeWith(disposable);

            // The count bindings are two-way, so edits in the text boxes are written back to the
            // view model.
            this.Bind(ViewModel, vm => vm.MinModifyCount, v => v.MinCountTextControl.Text)
                .DisposeWith(disposable);
            
            this.Bind(ViewModel, vm => vm.MaxModifyCount, v => v.MaxCountTextControl.Text)
                .DisposeWith(disposable);
            
            this.Bind(ViewModel, vm => vm.AddedModifyCount, v => v.AddedCountTextControl.Text)
                .DisposeWith(disposable);

            // BindCommand attaches the command to the button, so clicks run it and its can-execute
            // state controls the button.
            this.BindCommand(ViewModel, vm => vm.BackNavigateCommand, v => v.BackNavigateButton)
                .DisposeWith(disposable);

            this.BindCommand(ViewModel, vm => vm.AddModifyToOrderCommand, v => v.AddModifyToOrderButton)
                .DisposeWith(disposable);
         });
         // If no locator or ResourceService is registered the null checks skip theming.
         Locator.Current?.GetService<ResourceService>()?.SetTheme(Resources);
      }

      public ModifyChangeViewModel ViewModel {
         get => (ModifyChangeViewModel)GetValue(ViewModelProperty);
         set => SetValue(ViewModelProperty, value);
      }

      object IViewFor.ViewModel {
         get => ViewModel;
         // The cast accepts null but throws for any other type.
         set => ViewModel = (ModifyChangeViewModel)value;
      }
   }
}
