using Serilog;

namespace Plugin.Sdk.Extensions
{
	/// <summary>Расширения журнала.</summary>
	public static class LoggerExtensions
	{
		/// <summary>Свойство записи, по которому приёмник Sentry её пропускает.</summary>
		public const string WithoutSentryProperty = "WithoutSentry";

		/// <summary>Журнал, записи которого не уходят в Sentry (остаются только в локальном журнале).</summary>
		public static ILogger WithoutSentry(this ILogger logger) => logger.ForContext(WithoutSentryProperty, true);
	}
}
