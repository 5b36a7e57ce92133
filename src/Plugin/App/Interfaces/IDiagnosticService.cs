using System.Collections.Generic;
using TerminalMonitoring.Sdk.Models;

namespace Plugin.App.Interfaces
{
	/// <summary>
	/// Сервис диагностики
	/// </summary>
	public interface IDiagnosticService
	{
		/// <summary>
		/// Получить список диагностик
		/// </summary>
		IEnumerable<DiagnosticItem> GetDiagnosticItems();
	}
}
