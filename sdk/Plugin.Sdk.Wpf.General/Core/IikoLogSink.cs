/*
 * Sends each Serilog event to iiko's plugin log. Verbose and Debug map to Debug, Information to
 * Info, Warning to Warn, and every other level to Error.
 */
using Serilog.Core;
using Serilog.Events;

namespace Plugin.Sdk
{
	/// <summary>Приёмник журнала: записи плагина в журнал iiko Front.</summary>
	internal sealed class IikoLogSink : ILogEventSink
	{
		public void Emit(LogEvent logEvent)
		{
			var log = Resto.Front.Api.PluginContext.Log;
			// Events that arrive while iiko provides no log are dropped.
			if (log == null)
			{
				return;
			}
			// The exception's full string form is appended after the rendered message, separated
			// by one space.
			var text = logEvent.RenderMessage() + (logEvent.Exception == null ? string.Empty : " " + logEvent.Exception);
			switch (logEvent.Level)
			{
				case LogEventLevel.Verbose:
				case LogEventLevel.Debug:
					log.Debug(text);
					break;
				case LogEventLevel.Information:
					log.Info(text);
					break;
				case LogEventLevel.Warning:
					log.Warn(text);
					break;
				default:
					log.Error(text);
					break;
			}
		}
	}
}
