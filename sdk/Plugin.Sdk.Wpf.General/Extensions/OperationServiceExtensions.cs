using System;
using Resto.Front.Api;

namespace Plugin.Sdk.Extensions
{
	/// <summary>Сообщения кассиру от имени плагина.</summary>
	public static class OperationServiceExtensions
	{
		/// <summary>Подпись сообщений (имя плагина); задаётся при старте.</summary>
		public static string MessageSource { get; set; } = "Plugin";

		/// <summary>Сообщение об ошибке.</summary>
		public static void AddErrorMessage(this IOperationService operationService, string message) =>
			operationService.AddErrorMessage(message, MessageSource);

		/// <summary>Сообщение об ошибке на заданное время.</summary>
		public static void AddErrorMessage(this IOperationService operationService, string message, TimeSpan timeout) =>
			operationService.AddErrorMessage(message, MessageSource, timeout);

		/// <summary>Предупреждение.</summary>
		public static void AddWarningMessage(this IOperationService operationService, string message) =>
			operationService.AddWarningMessage(message, MessageSource);

		/// <summary>Уведомление.</summary>
		public static void AddNotificationMessage(this IOperationService operationService, string message) =>
			operationService.AddNotificationMessage(message, MessageSource);
	}
}
