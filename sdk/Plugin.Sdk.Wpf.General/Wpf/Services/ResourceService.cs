using System.Windows;

namespace Plugin.Sdk.Wpf.Services
{
	/// <summary>Ресурсы оформления окон плагина: светлая и тёмная темы; наследник решает, какая включена.</summary>
	public abstract class ResourceService
	{
		/// <summary>Включена ли тёмная тема.</summary>
		protected abstract bool IsDarkTheme { get; }

		/// <summary>Загружает словари обеих тем.</summary>
		public void Load() => ThemeDictionaries.Load();

		/// <summary>Подключает к ресурсам представления словарь текущей темы вместо прежнего.</summary>
		public void SetTheme(ResourceDictionary resources) => ThemeDictionaries.Apply(resources, IsDarkTheme);
	}
}
