// Стенд вместо TerminalMonitoring.Sdk (мониторинг терминалов разработчика SDK): приём результатов проверок.
using TerminalMonitoring.Sdk.Models;

namespace TerminalMonitoring.Sdk.Interfaces
{
	/// <summary>Принимает результаты проверок терминала.</summary>
	public interface IDiagnosticItemProcessingService
	{
		/// <summary>Принять результат проверки.</summary>
		void AcceptModel(DiagnosticItem item);
	}
}
