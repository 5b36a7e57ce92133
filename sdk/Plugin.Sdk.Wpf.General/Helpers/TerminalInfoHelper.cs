using System;
using System.Text.RegularExpressions;
using LazyCache;
using Serilog;

namespace Plugin.Sdk.Helpers
{
	/// <summary>Сведения о терминале iiko.</summary>
	public static class TerminalInfoHelper
	{
		/// <summary>
		/// Номер терминала: число в конце имени текущего терминала iiko ("Касса 3" — 3), запоминается в кэше;
		/// 0, если номера в имени нет.
		/// </summary>
		public static int GetTerminalNumber(IAppCache appCache, ILogger logger) =>
			appCache.GetOrAdd("sdk-terminal-number", () =>
			{
				try
				{
					var name = Resto.Front.Api.PluginContext.Operations.GetHostTerminal().Name ?? string.Empty;
					var match = Regex.Match(name, @"(\d+)\s*$");
					return match.Success ? int.Parse(match.Groups[1].Value) % 10000 : 0;
				}
				catch (Exception e)
				{
					logger?.Error(e, "Не удалось получить номер терминала: {ErMsg}", e.Message);
					return 0;
				}
			});
	}
}
