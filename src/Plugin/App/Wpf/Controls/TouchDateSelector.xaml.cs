using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Plugin.App.Wpf.Controls {
   public partial class TouchDateSelector {
      public TouchDateSelector () =>
         InitializeComponent();
      
      private void PlusControl_OnClick (object sender, RoutedEventArgs e) {
         var value = 0;
         var y = int.TryParse(YearControl.Text,out value) ? value : 0;
         if(y >= 9999) {
            y = DateTime.Now.Year; 
         }
         YearControl.Text = (y + 1).ToString();
      }

      private void MinusControl_OnClick (object sender, RoutedEventArgs e) {
         var value = 0;
         var y = int.TryParse(YearControl.Text,out value) ? value : 0;
         if(y <= 1900) {
            y = DateTime.Now.Year; 
         }
         YearControl.Text = (y -1).ToString();
      }

      private void SelectAll (object sender, RoutedEventArgs e) {
         if(!(sender is TextBox textBox)) {
            return;
         }
         if(textBox.CaptureMouse()) {
            textBox.SelectAll();
         }
      }

      private void SelectivelyIgnoreMouseButton (object sender, MouseButtonEventArgs e) {
         if(!(sender is TextBox textBox)) {
            return;
         }

         if(!textBox.IsKeyboardFocusWithin) {
            textBox.Focus();
            e.Handled = true;
         }
      }
   }
}
