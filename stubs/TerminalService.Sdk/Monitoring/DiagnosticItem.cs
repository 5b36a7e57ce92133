// Стенд вместо TerminalMonitoring.Sdk (мониторинг терминалов разработчика SDK): пункт диагностики.
using System;

namespace TerminalMonitoring.Sdk.Models
{
	/// <summary>Результат одной проверки терминала.</summary>
	public sealed class DiagnosticItem
	{
		/// <summary>Идентификатор записи.</summary>
		public Guid Id { get; set; }

		/// <summary>Терминал.</summary>
		public Guid TerminalId { get; set; }

		/// <summary>Ключ компонента (плагина).</summary>
		public string ComponentKey { get; set; }

		/// <summary>Описание проблемы.</summary>
		public string Description { get; set; }

		/// <summary>Проверка пройдена.</summary>
		public bool Success { get; set; }

		/// <summary>Ключ проверки.</summary>
		public string DiagnosticKey { get; set; }

		/// <summary>Время проверки.</summary>
		public DateTimeOffset ExecutionTime { get; set; }
	}
}
