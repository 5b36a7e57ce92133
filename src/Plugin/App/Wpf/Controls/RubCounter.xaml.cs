/*
 * Code-behind for a numeric counter whose minus and plus buttons step the value in its text box by
 * one, never going below zero.
 */
using System.Windows;

namespace Plugin.App.Wpf.Controls {
   public partial class RubCounter {
      /// <summary>
      /// Registered without metadata, so the default is false.
      /// </summary>
      public static readonly DependencyProperty IsDropdownOpenProperty = DependencyProperty
                                                                        .Register("IsDropdownOpen", typeof(bool), typeof(RubCounter));

      public bool IsDropdownOpen {
         set => SetValue(IsDropdownOpenProperty, value);
         get => (bool)GetValue(IsDropdownOpenProperty);
      }

      public RubCounter () =>
         InitializeComponent();

      private void MinusControl_OnClick (object sender, RoutedEventArgs e) {
         var value = 0m;
         // TryParse leaves value at 0 on failure, so unparsable text counts as zero.
         decimal.TryParse(RubCounterText.Text,out value);
         // Values at or below 1 become 0, e.g. "3" gives 2, "0.5" gives 0.
         RubCounterText.Text = (value <= 1 ? 0 : value - 1).ToString();
      }

      private void PlusControl_OnClick (object sender, RoutedEventArgs e) {
         var value = 0m;
         decimal.TryParse(RubCounterText.Text,out value);
         RubCounterText.Text = (value + 1).ToString();
      }
   }
}
