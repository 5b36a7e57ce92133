/*
 * Editor view for a secondary user: while active it binds name, birth date and gender fields
 * two-way to a SecondaryUserEditorViewModel and ties its save and close buttons to the model's
 * commands. The shared theme is applied to its resources after construction.
 */
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using Plugin.App.Wpf.ViewModels;
using Plugin.Sdk.Wpf.Services;
using ReactiveUI;
using Splat;

namespace Plugin.App.Wpf.Views {
   public partial class SecondaryUserEditorView :
      UserControl,
      IViewFor<SecondaryUserEditorViewModel> {
      public static readonly DependencyProperty ViewModelProperty = DependencyProperty
                                                                   .Register(nameof(ViewModel), typeof (SecondaryUserEditorViewModel), typeof (SecondaryUserEditorView));

      public SecondaryUserEditorView () {
         InitializeComponent();
         // Bindings join the activation disposable and are torn down on deactivation.
         this.WhenActivated(disposable => {
            // Birth date is bound through the input's text.
            this.Bind(ViewModel,vm => vm.BirthDate, v => v.BirthDateInput.Text).DisposeWith(disposable);
            this.Bind(ViewModel,vm => vm.FirstName, v => v.FirstNameInput.Text).DisposeWith(disposable);
            this.Bind(ViewModel,vm => vm.LastName, v => v.LastNameInput.Text).DisposeWith(disposable);
            this.Bind(ViewModel,vm => vm.MiddleName, v => v.MiddleNameInput.Text).DisposeWith(disposable);
            // Only the male radio is bound; when it becomes unchecked, IsMale receives false.
            this.Bind(ViewModel,vm => vm.IsMale, v => v.MaleRadio.IsChecked).DisposeWith(disposable);
            
            // The close button runs the command that leaves without saving.
            this.BindCommand(ViewModel,vm => vm.NotSaveCommand, x => x.CloseButton).DisposeWith(disposable);
            this.BindCommand(ViewModel,vm => vm.SaveCommand, x => x.SaveButton).DisposeWith(disposable);

         });
         // Theming is skipped when no locator or ResourceService is available.
         Locator.Current?.GetService<ResourceService>()?.SetTheme(Resources);
      }

      public SecondaryUserEditorViewModel ViewModel {
         get => (SecondaryUserEditorViewModel)GetValue(ViewModelProperty);
         set => SetValue(ViewModelProperty, value);
      }

      object IViewFor.ViewModel {
         get => ViewModel;
         // The cast accepts null but throws for any other type.
         set => ViewModel = (SecondaryUserEditorViewModel)value;
      }

      private void UserControl_Loaded (object sender, RoutedEventArgs e) {
         
      }
   }
}
