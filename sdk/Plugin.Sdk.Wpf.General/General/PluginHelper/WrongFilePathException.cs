using System;

namespace Plugin.Sdk.General.PluginHelper
{
	/// <summary>
	/// Путь к файлу или папке для установщика не существует
	/// </summary>
	public class WrongFilePathException : Exception
	{
		/// <summary>
		/// Создать исключение с сообщением
		/// </summary>
		public WrongFilePathException(string message) : base(message)
		{
		}
	}
}
