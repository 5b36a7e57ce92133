/*
 * A padded border around a wrapping, centred text block whose background follows State. Changing
 * State picks a theme brush key again. Changing Text copies the new string straight into the inner
 * TextBlock. Both properties bind two-way by default.
 */
using System.Windows;
using System.Windows.Controls;
using Plugin.Sdk.Wpf.Services;

namespace Plugin.Sdk.Wpf.Controls
{
	/// <summary>Панель с текстом состояния, цвет которой задаёт <see cref="State"/>.</summary>
	public class StatusPanel : UserControl
	{
		/// <summary>Свойство зависимости для <see cref="State"/>.</summary>
		public static readonly DependencyProperty StateProperty = DependencyProperty.Register(
			nameof(State), typeof(StatusPanelState), typeof(StatusPanel),
			new FrameworkPropertyMetadata(StatusPanelState.Default, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
				(d, e) => ((StatusPanel) d).ApplyState()));

		/// <summary>Свойство зависимости для <see cref="Text"/>.</summary>
		public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
			nameof(Text), typeof(string), typeof(StatusPanel),
			new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
				(d, e) => ((StatusPanel) d)._text.Text = (string) e.NewValue));

		private readonly Border _border;
		private readonly TextBlock _text;

		/// <summary>Создаёт панель.</summary>
		public StatusPanel()
		{
			_text = new TextBlock { TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
			_border = new Border { Padding = new Thickness(12), Margin = new Thickness(0, 8, 0, 8), Child = _text };
			Content = _border;
			// This call is needed because the State callback does not fire for the default value.
			// Without it, the border would have no background until State first changes.
			ApplyState();
		}

		/// <summary>Оценка сообщения.</summary>
		public StatusPanelState State
		{
			get => (StatusPanelState) GetValue(StateProperty);
			set => SetValue(StateProperty, value);
		}

		/// <summary>Текст сообщения.</summary>
		public string Text
		{
			get => (string) GetValue(TextProperty);
			set => SetValue(TextProperty, value);
		}

		private void ApplyState()
		{
			// SetResourceReference keeps the brush tied to the theme dictionary, so a later theme
			// swap recolours panels that already exist. Any value not listed, Default included,
			// falls back to StatusDefault.
			_border.SetResourceReference(Border.BackgroundProperty, State switch
			{
				StatusPanelState.Success => ThemeKeys.StatusSuccess,
				StatusPanelState.Positive => ThemeKeys.StatusPositive,
				StatusPanelState.Warning => ThemeKeys.StatusWarning,
				StatusPanelState.Error => ThemeKeys.StatusError,
				_ => ThemeKeys.StatusDefault
			});
		}
	}
}
