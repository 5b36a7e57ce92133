using System;
using System.IO;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using LazyCache;
using Newtonsoft.Json;
using Plugin.Sdk.Models;
using Serilog;
using TerminalService.Sdk.Interfaces;

namespace Plugin.Sdk.Services
{
	/// <summary>
	/// Конфигурация компонента: приходит из терминального сервиса, хранится в файле <see cref="ConfigFileName"/>
	/// в папке конфигураций плагина; о каждом сохранении сообщает <see cref="Changed"/>.
	/// </summary>
	public abstract class RemoteConfigurationService<T> : IDisposable where T : class
	{
		private readonly object _sync = new object();
		private readonly Subject<T> _changed = new Subject<T>();
		private readonly GeneralTerminalInfo _terminalInfo;
		private readonly IAppCache _appCache;
		private readonly IDisposable _subscription;

		/// <summary>Подписывается на конфигурацию терминального сервиса: пришедшая сохраняется в файл.</summary>
		protected RemoteConfigurationService(ITerminalService terminalService, GeneralTerminalInfo terminalInfo, IAppCache appCache, ILogger logger)
		{
			_terminalInfo = terminalInfo;
			_appCache = appCache;
			Logger = logger;
			_subscription = terminalService.SubscribeUpdateConfiguration<T>(OnConfigurationUpdated);
		}

		/// <summary>Журнал.</summary>
		protected ILogger Logger { get; }

		/// <summary>Имя файла конфигурации.</summary>
		protected abstract string ConfigFileName { get; }

		/// <summary>Конфигурация по умолчанию, когда файла ещё нет.</summary>
		protected abstract T GetDefaultConfig();

		/// <summary>Новая конфигурация после каждого сохранения.</summary>
		public IObservable<T> Changed => _changed.AsObservable();

		/// <summary>Путь к файлу конфигурации.</summary>
		protected string ConfigFilePath => Path.Combine(_terminalInfo?.ConfigsDirectoryPath ?? string.Empty, ConfigFileName);

		private string CacheKey => "remote-configuration:" + ConfigFilePath;

		/// <summary>Текущая конфигурация (из кэша; иначе из файла; иначе по умолчанию).</summary>
		public T Get() => _appCache.GetOrAdd(CacheKey, () => Load() ?? GetDefaultConfig());

		/// <summary>Прочитать конфигурацию из файла; null, если файла нет или он не читается.</summary>
		public virtual T Load()
		{
			var path = ConfigFilePath;
			lock (_sync)
			{
				if (!File.Exists(path))
				{
					return null;
				}
				try
				{
					return JsonConvert.DeserializeObject<T>(File.ReadAllText(path));
				}
				catch (Exception e)
				{
					Logger?.Error(e, "Не удалось прочитать конфигурацию {Path}", path);
					return null;
				}
			}
		}

		/// <summary>Сохранить конфигурацию в файл и разослать её подписчикам <see cref="Changed"/>.</summary>
		public void Save(T config)
		{
			var path = ConfigFilePath;
			lock (_sync)
			{
				var directory = Path.GetDirectoryName(path);
				if (!string.IsNullOrEmpty(directory))
				{
					Directory.CreateDirectory(directory);
				}
				File.WriteAllText(path, JsonConvert.SerializeObject(config, Formatting.Indented));
				_appCache.Remove(CacheKey);
			}
			try
			{
				_changed.OnNext(Get());
			}
			catch (Exception e)
			{
				Logger?.Error(e, "Подписчик конфигурации {File} завершился ошибкой: {ErMsg}", ConfigFileName, e.Message);
			}
		}

		private void OnConfigurationUpdated(T config)
		{
			if (config == null)
			{
				return;
			}
			Logger?.Information("Получена конфигурация {File} из терминального сервиса", ConfigFileName);
			Save(config);
		}

		/// <summary>Снять подписку на терминальный сервис.</summary>
		public void Dispose()
		{
			_subscription?.Dispose();
			_changed.Dispose();
		}
	}
}
