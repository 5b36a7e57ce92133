using System.Collections.Generic;
using Plugin.Sdk.Interfaces;

namespace Plugin.Sdk.DTOs.Sentry
{
	/// <summary>Теги записей журнала (как в Sentry): выпуск, компонент и теги плагина.</summary>
	public sealed class SentryTags
	{
		/// <summary>Теги по имени.</summary>
		public Dictionary<string, string> Values { get; } = new Dictionary<string, string>();

		/// <summary>Теги из постоянных плагина и его собственных тегов.</summary>
		public static SentryTags From(IGeneralConstantsService constants, IDictionary<string, string> pluginTags)
		{
			var tags = new SentryTags();
			tags.Values["ComponentKey"] = constants.ComponentKey;
			tags.Values["ReleaseType"] = constants.ReleaseType;
			tags.Values["ReleaseVersion"] = constants.ReleaseVersion;
			foreach (var tag in pluginTags ?? new Dictionary<string, string>())
			{
				tags.Values[tag.Key] = tag.Value;
			}
			return tags;
		}
	}
}
