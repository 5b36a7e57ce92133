// Стенд вместо TerminalMonitoring.Sdk (мониторинг терминалов разработчика SDK): опрос источников проверок и приём их результатов.
using System;
using System.Collections.Generic;
using System.Linq;
using TerminalMonitoring.Sdk.Interfaces;
using TerminalMonitoring.Sdk.Models;

namespace TerminalMonitoring.Sdk.Services
{
	/// <summary>Мониторинг: по запросу опрашивает источники проверок и копит принятые результаты.</summary>
	public sealed class TerminalMonitor : IDiagnosticItemProcessingService
	{
		private readonly object _sync = new object();
		private readonly List<Func<IEnumerable<DiagnosticItem>>> _sources = new List<Func<IEnumerable<DiagnosticItem>>>();
		private readonly List<DiagnosticItem> _accepted = new List<DiagnosticItem>();

		/// <summary>Добавить источник проверок (компонент, который сам отдаёт результаты в <see cref="AcceptModel"/>).</summary>
		public void AddSource(Func<IEnumerable<DiagnosticItem>> source)
		{
			lock (_sync)
			{
				_sources.Add(source);
			}
		}

		/// <inheritdoc />
		public void AcceptModel(DiagnosticItem item)
		{
			lock (_sync)
			{
				_accepted.Add(item);
			}
		}

		/// <summary>Опросить все источники; возвращает результаты, принятые за этот опрос.</summary>
		public IReadOnlyList<DiagnosticItem> Collect()
		{
			Func<IEnumerable<DiagnosticItem>>[] sources;
			int start;
			lock (_sync)
			{
				sources = _sources.ToArray();
				start = _accepted.Count;
			}
			foreach (var source in sources)
			{
				source()?.ToList();
			}
			lock (_sync)
			{
				return _accepted.GetRange(start, _accepted.Count - start);
			}
		}
	}
}
