/*
 * Stores per-order strings in iiko order external data and, depending on options, keeps a copy in
 * memory or in a JSON file in the configs directory. A read takes the iiko value first. Only when
 * iiko returns null or throws does it fall back to memory, then the file. A write updates the
 * chosen copy and then iiko, and a delete clears both copies and then iiko. Copies are keyed by
 * order id plus key.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Models;
using Plugin.Sdk.Models.CacheOptions;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Serilog;

namespace Plugin.Sdk.Services
{
	/// <summary>Внешние данные заказа поверх iiko: значение пишется в заказ и, по параметрам, копией в память или файл.</summary>
	public sealed class ExternalDataService : IExternalDataService
	{
		/// <summary>Файл копий в папке конфигураций.</summary>
		public const string CacheFileName = "external_data_cache.json";

		private readonly IOperationService _operationService;
		private readonly Func<ICredentials> _credentials;
		private readonly ILogger _logger;
		/// <summary>
		/// Lives only for the process lifetime, unlike _file.
		/// </summary>
		private readonly ConcurrentDictionary<string, string> _memory = new ConcurrentDictionary<string, string>();
		private readonly JsonFileStore _file;

		/// <summary>Сервис над операциями iiko.</summary>
		public ExternalDataService(IOperationService operationService, Func<ICredentials> credentials, GeneralTerminalInfo terminalInfo, ILogger logger)
		{
			_operationService = operationService;
			_credentials = credentials;
			_logger = logger;
			// A null configs directory leaves a bare file name, which resolves against the current
			// working directory.
			_file = new JsonFileStore(Path.Combine(terminalInfo.ConfigsDirectoryPath ?? string.Empty, CacheFileName));
		}

		/// <inheritdoc />
		public ExternalDataCacheOptions DefaultExternalDataCacheOptions { get; set; } = new ExternalDataCacheOptions();

		/// <inheritdoc />
		public string TryGetOrderExternalData(string key, IOrder order)
		{
			string value = null;
			try
			{
				value = _operationService.TryGetOrderExternalDataByKey(order, key);
			}
			catch (Exception e)
			{
				_logger.Warning(e, "Заказ {Number}:{Id}: iiko не отдал внешние данные {Key}: {ErMsg}", order.Number, order.Id, key, e.Message);
			}
			// The iiko value wins. The copies are consulted only when it is null or the read
			// threw.
			if (value != null)
			{
				return value;
			}
			var cacheKey = CacheKey(key, order);
			// Memory is checked before the file. A value stored with CacheType.Memory is never in
			// the file, so after a restart only iiko can return it.
			return _memory.TryGetValue(cacheKey, out value) ? value : _file.Get(cacheKey);
		}

		/// <inheritdoc />
		public bool SetOrderExternalData(string key, string value, IOrder order, ExternalDataCacheOptions options = null)
		{
			// Null options fall back to the defaults. Their CacheType decides where the copy goes,
			// and any other cache type writes no copy.
			options ??= DefaultExternalDataCacheOptions;
			var cacheKey = CacheKey(key, order);
			// The copy is written before iiko, so it stays even when iiko rejects the value and
			// false is returned.
			if (options.CacheType == CacheType.Memory)
			{
				_memory[cacheKey] = value;
			}
			else if (options.CacheType == CacheType.File)
			{
				_file.Set(cacheKey, value);
			}
			// The options may supply a different operation service. Credentials are fetched fresh
			// for each write.
			try
			{
				(options.OperationService ?? _operationService).AddOrderExternalData(key, value, options.IsPublic, order, _credentials());
				return true;
			}
			catch (Exception e)
			{
				_logger.Warning(e, "Заказ {Number}:{Id}: iiko не принял внешние данные {Key}: {ErMsg}", order.Number, order.Id, key, e.Message);
				return false;
			}
		}

		/// <inheritdoc />
		public bool DeleteOrderExternalData(string key, IOrder order)
		{
			var cacheKey = CacheKey(key, order);
			_memory.TryRemove(cacheKey, out _);
			// Checked first, so the file is rewritten only when the key was actually present.
			if (_file.Get(cacheKey) != null)
			{
				// A null value removes the key and rewrites the whole file.
				_file.Set(cacheKey, null);
			}
			try
			{
				_operationService.DeleteOrderExternalData(key, order, _credentials());
				return true;
			}
			catch (Exception e)
			{
				_logger.Warning(e, "Заказ {Number}:{Id}: iiko не удалил внешние данные {Key}: {ErMsg}", order.Number, order.Id, key, e.Message);
				return false;
			}
		}

		/// <summary>
		/// The key "bonus" on two different orders gives two separate entries, because the order id
		/// prefixes it.
		/// </summary>
		private static string CacheKey(string key, IOrder order) => order.Id + "/" + key;
	}
}
