// Стенд вместо терминального сервиса: записанный итог задачи.
using System;
using TerminalService.Sdk.Enums;

namespace TerminalService.Sdk.Models.Terminals
{
	/// <summary>Итог задачи, который прислал терминал.</summary>
	public sealed class TerminalTaskResult
	{
		/// <summary>Идентификатор задачи.</summary>
		public Guid TaskId { get; set; }

		/// <summary>Статус.</summary>
		public TerminalTaskStatus Status { get; set; }

		/// <summary>Результат в JSON.</summary>
		public string Result { get; set; }
	}
}
