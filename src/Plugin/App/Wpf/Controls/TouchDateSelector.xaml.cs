/*
 * Code-behind for a year picker: buttons step the year in its text box, and text boxes select
 * their contents when first clicked.
 */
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
         // Unparsable text gives 0.
         var year = int.TryParse(YearControl.Text,out value) ? value : 0;
         // At 9999 or above the year restarts from the current year, so 9999 shows the current
         // year plus one.
         if(year >= 9999) {
            year = DateTime.Now.Year; 
         }
         YearControl.Text = (year + 1).ToString();
      }

      private void MinusControl_OnClick (object sender, RoutedEventArgs e) {
         var value = 0;
         var year = int.TryParse(YearControl.Text,out value) ? value : 0;
         // At 1900 or below, including unparsable text, the year restarts from the current year,
         // so it shows the current year minus one.
         if(year <= 1900) {
            year = DateTime.Now.Year; 
         }
         YearControl.Text = (year -1).ToString();
      }

      private void SelectAll (object sender, RoutedEventArgs e) {
         if(!(sender is TextBox textBox)) {
            return;
         }
         // The text is selected only when mouse capture succeeds.
         if(textBox.CaptureMouse()) {
            textBox.SelectAll();
         }
      }

      private void SelectivelyIgnoreMouseButton (object sender, MouseButtonEventArgs e) {
         if(!(sender is TextBox textBox)) {
            return;
         }

         // A click on an unfocused box only focuses it and is marked handled, so the box does not
         // process it further.
         if(!textBox.IsKeyboardFocusWithin) {
            textBox.Focus();
            e.Handled = true;
         }
      }
   }
}
