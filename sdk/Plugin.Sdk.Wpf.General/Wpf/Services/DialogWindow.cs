/*
 * Borderless modal windows for the single window thread. ShowRouted hosts a router screen and lets
 * the caller navigate to the first view model. ShowMessage builds a title, a text and one button.
 * Both choose an owner handle and call ShowOwned, which keeps the window in the static Open list
 * while the blocking ShowDialog runs. TopHandle uses that list to stack the next window over the
 * newest one. When a collector is given, text input and Enter are passed to it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using Plugin.Sdk.Wpf.Enums;
using Plugin.Sdk.Wpf.Interfaces;
using Plugin.Sdk.Wpf.ViewModels;
using ReactiveUI;

namespace Plugin.Sdk.Wpf.Services
{
	/// <summary>Модальное окно плагина: показывает навигацию моделей или сообщение; живёт в потоке <see cref="UiThread"/>.</summary>
	internal sealed class DialogWindow : Window, IDialogView
	{
		/// <summary>Открытые окна, последнее — верхнее.</summary>
		private static readonly List<DialogWindow> Open = new();

		private readonly DialogNotifyService _notifyService;

		private DialogWindow(DialogNotifyService notifyService, ResourceService resourceService)
		{
			_notifyService = notifyService;
			WindowStyle = WindowStyle.None;
			ResizeMode = ResizeMode.NoResize;
			SizeToContent = SizeToContent.WidthAndHeight;
			ShowInTaskbar = false;
			MinWidth = 480;
			BorderThickness = new Thickness(1);
			Padding = new Thickness(16);
			SetResourceReference(BackgroundProperty, ThemeKeys.Background);
			SetResourceReference(ForegroundProperty, ThemeKeys.Foreground);
			SetResourceReference(BorderBrushProperty, ThemeKeys.Border);
			resourceService?.SetTheme(Resources);
		}

		/// <summary>Открывает окно с навигацией; <paramref name="navigate"/> создаёт первую модель на экране окна.</summary>
		public static void ShowRouted(ProcessAttachingType attachingType, Process process, DialogNotifyService notifyService,
			ResourceService resourceService, Action<IScreen> navigate)
		{
			var window = new DialogWindow(notifyService, resourceService);
			var screen = new AppRouterScreen(window);
			window.Content = new RoutedViewHost
			{
				Router = screen.Router,
				HorizontalContentAlignment = HorizontalAlignment.Stretch,
				VerticalContentAlignment = VerticalAlignment.Stretch
			};
			// Navigation runs before showing, because ShowOwned blocks until the window closes.
			navigate(screen);

			// For Custom attachment the owner is the given process's main window, or the newest
			// plugin window when no process is passed. Otherwise the owner is the current
			// process's main window. A zero handle makes ShowOwned open a topmost, screen-centred
			// window.
			var owner = attachingType == ProcessAttachingType.Custom
				? process?.MainWindowHandle ?? TopHandle()
				: Process.GetCurrentProcess().MainWindowHandle;
			window.ShowOwned(owner);
		}

		/// <summary>Открывает сообщение с одной кнопкой поверх верхнего окна плагина.</summary>
		public static void ShowMessage(string title, string message, string buttonText, ResourceService resourceService)
		{
			var window = new DialogWindow(null, resourceService) { MaxWidth = 640 };
			var button = new Button
			{
				Content = buttonText,
				IsDefault = true,
				IsCancel = true,
				MinWidth = 160,
				HorizontalAlignment = HorizontalAlignment.Center,
				Margin = new Thickness(0, 16, 0, 0)
			};
			button.Click += (_, _) => window.Close();
			window.Content = new StackPanel
			{
				Children =
				{
					new TextBlock { Text = title, FontSize = 20, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap },
					new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) },
					button
				}
			};

			var owner = TopHandle();
			// A message stacks over the newest plugin window so it is not hidden behind an open
			// dialog. With none open, it goes over the host process's main window.
			window.ShowOwned(owner != IntPtr.Zero ? owner : Process.GetCurrentProcess().MainWindowHandle);
		}

		/// <summary>Символы с клавиатуры (и сканера) — в сборщик кодов.</summary>
		protected override void OnPreviewTextInput(TextCompositionEventArgs e)
		{
			// A carriage return arriving as text is skipped so that Enter never lands in the code
			// buffer. Enter is handled in OnPreviewKeyDown instead.
			if (e.Text != "\r")
				_notifyService?.AcceptText(e.Text, DateTime.Now);
			base.OnPreviewTextInput(e);
		}

		/// <summary>Enter после быстрого ввода — считанный код, дальше не передаётся.</summary>
		protected override void OnPreviewKeyDown(KeyEventArgs e)
		{
			// When a code was published, marking the key handled stops Enter from reaching the
			// focused control, such as a default button. An Enter after slow typing passes
			// through. AcceptEnter clears the buffer in both cases.
			if (e.Key == Key.Enter && _notifyService?.AcceptEnter(DateTime.Now) == true)
				e.Handled = true;
			base.OnPreviewKeyDown(e);
		}

		private static IntPtr TopHandle() =>
			Open.Count > 0 ? new WindowInteropHelper(Open[Open.Count - 1]).Handle : IntPtr.Zero;

		private void ShowOwned(IntPtr owner)
		{
			if (owner != IntPtr.Zero)
			{
				new WindowInteropHelper(this).Owner = owner;
				WindowStartupLocation = WindowStartupLocation.CenterOwner;
			}
			else
			{
				Topmost = true;
				WindowStartupLocation = WindowStartupLocation.CenterScreen;
			}

			// Removal in finally keeps Open in step even if ShowDialog throws, so a window that
			// failed to show does not remain the stacking target.
			Open.Add(this);
			try
			{
				ShowDialog();
			}
			finally
			{
				Open.Remove(this);
			}
		}
	}
}
