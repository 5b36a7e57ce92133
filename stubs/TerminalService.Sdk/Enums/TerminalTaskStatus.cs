// Стенд вместо клиента терминального сервиса разработчика SDK: итог задачи.
namespace TerminalService.Sdk.Enums
{
	/// <summary>Итог выполнения задачи терминалом.</summary>
	public enum TerminalTaskStatus
	{
		/// <summary>Выполнена.</summary>
		Completed,

		/// <summary>Не выполнена.</summary>
		Failed
	}
}
