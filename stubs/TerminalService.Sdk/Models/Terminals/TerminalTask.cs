// Стенд вместо клиента терминального сервиса разработчика SDK: задача для терминала.
using System;

namespace TerminalService.Sdk.Models.Terminals
{
	/// <summary>Задача, поставленная терминалу.</summary>
	public sealed class TerminalTask<T>
	{
		/// <summary>Идентификатор задачи.</summary>
		public Guid Id { get; set; }

		/// <summary>Метод (вид) задачи.</summary>
		public string Method { get; set; }

		/// <summary>Полезная нагрузка.</summary>
		public T Payload { get; set; }
	}
}
