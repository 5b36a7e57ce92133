/*
 * Reads and writes order external data in iiko. A failure becomes a null or false result plus an
 * error log. Writing a null value deletes the key if it exists. With withResend, a failed write is
 * retried once on the order re-read from iiko by its id.
 */
using System;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Serilog;

namespace Plugin.Sdk.Services
{
	/// <summary>Внешние данные заказа iiko без исключений.</summary>
	public sealed class SafeExternalDataService : ISafeExternalDataService
	{
		private readonly IOperationService _operationService;
		private readonly Func<ICredentials> _credentials;
		private readonly ILogger _logger;

		/// <summary>Сервис над операциями iiko.</summary>
		public SafeExternalDataService(IOperationService operationService, Func<ICredentials> credentials, ILogger logger)
		{
			_operationService = operationService;
			_credentials = credentials;
			_logger = logger;
		}

		/// <inheritdoc />
		public string SafeGetExternalData(string key, IOrder order)
		{
			try
			{
				return _operationService.TryGetOrderExternalDataByKey(order, key);
			}
			catch (Exception e)
			{
				_logger.Error(e, "Заказ {Number}:{Id}: не удалось прочитать внешние данные {Key}: {ErMsg}", order?.Number, order?.Id, key, e.Message);
				return null;
			}
		}

		/// <inheritdoc />
		public bool SafeSetExternalData(string key, string value, IOrder order, bool withResend = false, ICredentials credentials = null)
		{
			try
			{
				Write(key, value, order, credentials);
				return true;
			}
			catch (Exception e) when (withResend && order != null)
			{
				// Logged without the exception object. Execution then falls through to the retry
				// below, because this filter matches only when withResend is true and order is not
				// null.
				_logger.Warning("Заказ {Number}:{Id}: внешние данные {Key} не записаны ({ErMsg}), повтор по свежему заказу", order.Number, order.Id, key, e.Message);
			}
			catch (Exception e)
			{
				_logger.Error(e, "Заказ {Number}:{Id}: не удалось записать внешние данные {Key}: {ErMsg}", order?.Number, order?.Id, key, e.Message);
				return false;
			}
			try
			{
				// GetOrderById failures are caught here as well and return false.
				Write(key, value, _operationService.GetOrderById(order.Id), credentials);
				return true;
			}
			catch (Exception e)
			{
				_logger.Error(e, "Заказ {Number}:{Id}: повтор записи внешних данных {Key} не удался: {ErMsg}", order.Number, order.Id, key, e.Message);
				return false;
			}
		}

		private void Write(string key, string value, IOrder order, ICredentials credentials)
		{
			// Credentials passed by the caller win; otherwise fresh ones come from the factory.
			credentials ??= _credentials();
			if (value == null)
			{
				// The delete is issued only when a value exists, so removing an absent key changes
				// nothing.
				if (_operationService.TryGetOrderExternalDataByKey(order, key) != null)
				{
					_operationService.DeleteOrderExternalData(key, order, credentials);
				}
			}
			else
			{
				// Values are always written with the public flag set to false.
				_operationService.AddOrderExternalData(key, value, false, order, credentials);
			}
		}
	}
}
