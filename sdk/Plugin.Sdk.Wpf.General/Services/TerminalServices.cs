/*
 * Holds three small services: a JSON-file key-value cache in the configs directory, a product
 * lookup over iiko's assortment, and a device id read from terminal service settings.
 * DeviceService turns a failed read into Guid.Empty. The other two let exceptions propagate.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Models;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Serilog;
using TerminalService.Sdk.Interfaces;

namespace Plugin.Sdk.Services
{
	/// <summary>Локальный кэш терминала в файле папки конфигураций.</summary>
	public sealed class LocalCacheService : ILocalCacheService
	{
		/// <summary>Файл кэша.</summary>
		public const string FileName = "local_cache.json";

		/// <summary>
		/// Each value is stored as JSON text inside the store's own JSON file, so every entry is
		/// serialized twice.
		/// </summary>
		private readonly JsonFileStore _store;

		/// <summary>Кэш в папке конфигураций терминала.</summary>
		public LocalCacheService(GeneralTerminalInfo terminalInfo)
		{
			// A null configs directory leaves a bare file name, relative to the working directory.
			_store = new JsonFileStore(Path.Combine(terminalInfo.ConfigsDirectoryPath ?? string.Empty, FileName));
		}

		/// <inheritdoc />
		public T Get<T>(string key) => _store.Get(key) is string json ? JsonConvert.DeserializeObject<T>(json) : default;

		/// <inheritdoc />
		public void Insert<T>(string key, T value) => _store.Set(key, JsonConvert.SerializeObject(value));
	}

	/// <summary>Поиск продуктов номенклатуры iiko.</summary>
	public sealed class AssortmentService : IAssortmentService
	{
		private readonly IOperationService _operationService;

		/// <summary>Сервис над операциями iiko.</summary>
		public AssortmentService(IOperationService operationService)
		{
			_operationService = operationService;
		}

		/// <inheritdoc />
		public IProduct GetProductByIdentifier(string skuOrNumber)
		{
			// Blank input returns null without loading the catalog.
			if (string.IsNullOrWhiteSpace(skuOrNumber))
			{
				return null;
			}
			// Materialized once, because the list may be scanned twice: first by number, then by
			// Guid id.
			var products = _operationService.GetAllProducts().ToList();
			return products.FirstOrDefault(x => x.Number == skuOrNumber)
				?? (Guid.TryParse(skuOrNumber, out var id) ? products.FirstOrDefault(x => x.Id == id) : null);
		}
	}

	/// <summary>Устройство терминала из настроек терминального сервиса.</summary>
	public sealed class DeviceService : IDeviceService
	{
		private readonly ITerminalServiceConfiguration _configuration;
		private readonly ILogger _logger;

		/// <summary>Сервис над настройками терминального сервиса.</summary>
		public DeviceService(ITerminalServiceConfiguration configuration, ILogger logger)
		{
			_configuration = configuration;
			_logger = logger;
		}

		/// <inheritdoc />
		public Guid TryGetDeviceGuid()
		{
			try
			{
				return _configuration.DeviceGuid;
			}
			catch (Exception e)
			{
				_logger.Error(e, "Не удалось получить идентификатор устройства: {ErMsg}", e.Message);
				// Guid.Empty signals the failure, and callers cannot tell it apart from an empty
				// configured id.
				return Guid.Empty;
			}
		}
	}
}
