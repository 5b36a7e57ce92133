// Стенд вместо клиента терминального сервиса разработчика SDK: интерфейс, через который плагин с ним работает.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TerminalService.Sdk.Enums;
using TerminalService.Sdk.Models.Terminals;

namespace TerminalService.Sdk.Interfaces
{
	/// <summary>Терминальный сервис: задачи для терминала, удалённая конфигурация, атрибуты терминала.</summary>
	public interface ITerminalService
	{
		/// <summary>Подписаться на задачи с методом <paramref name="method"/>; полезная нагрузка приводится к <typeparamref name="T"/>.</summary>
		IDisposable SubscribeTaskCreated<T>(string method, Action<TerminalTask<T>> handler);

		/// <summary>Сообщить сервису итог задачи.</summary>
		Task TaskCompleteAsync(Guid taskId, TerminalTaskStatus status, object result);

		/// <summary>Подписаться на конфигурацию компонента: текущая приходит сразу, новые — при каждом изменении.</summary>
		IDisposable SubscribeUpdateConfiguration<T>(Action<T> handler);

		/// <summary>Записать атрибуты терминала.</summary>
		Task UpdateAttributesAsync(IEnumerable<KeyValuePair<string, string>> attributes, CancellationToken cancellationToken);
	}
}
