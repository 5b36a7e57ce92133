/*
 * A border with the theme background and a centred loading label, at least 48 units tall, that
 * covers whatever lies beneath it while shown.
 */
using System.Windows;
using System.Windows.Controls;
using Plugin.Sdk.Wpf.Services;

namespace Plugin.Sdk.Wpf.Controls
{
	/// <summary>Заслонка «Загрузка…» поверх содержимого, пока идёт загрузка.</summary>
	public class WaitBorder : Border
	{
		/// <summary>Создаёт заслонку.</summary>
		public WaitBorder()
		{
			MinHeight = 48;
			SetResourceReference(BackgroundProperty, ThemeKeys.Background);
			Child = new TextBlock
			{
				Text = "Загрузка…",
				HorizontalAlignment = HorizontalAlignment.Center,
				VerticalAlignment = VerticalAlignment.Center
			};
		}
	}
}
