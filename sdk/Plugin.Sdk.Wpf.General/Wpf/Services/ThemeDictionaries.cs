using System;
using System.Windows;

namespace Plugin.Sdk.Wpf.Services
{
	/// <summary>Словари тем из сборки SDK (отдельно от ResourceService, чтобы тот не тянул типы WPF при загрузке).</summary>
	internal static class ThemeDictionaries
	{
		private static ResourceDictionary _light;
		private static ResourceDictionary _dark;

		/// <summary>Загружает словари, если ещё не загружены.</summary>
		public static void Load()
		{
			_light ??= (ResourceDictionary) Application.LoadComponent(
				new Uri("/Plugin.Sdk.Wpf.General;component/Wpf/Themes/Light.xaml", UriKind.Relative));
			_dark ??= (ResourceDictionary) Application.LoadComponent(
				new Uri("/Plugin.Sdk.Wpf.General;component/Wpf/Themes/Dark.xaml", UriKind.Relative));
		}

		/// <summary>Убирает из ресурсов словарь темы и подключает нужный.</summary>
		public static void Apply(ResourceDictionary resources, bool dark)
		{
			Load();
			resources.MergedDictionaries.Remove(_light);
			resources.MergedDictionaries.Remove(_dark);
			resources.MergedDictionaries.Add(dark ? _dark : _light);
		}
	}
}
