// Стенд вместо сервера iikoWaiter: состояние сервера и передача запросов обработчику плагина в процессе.
using System;
using Newtonsoft.Json;
using Server.IikoWaiter.Exceptions;
using Server.IikoWaiter.Interfaces;
using Server.IikoWaiter.Models;

namespace Server.IikoWaiter.Services
{
	/// <summary>Запрос iikoWaiter к точкам лояльности.</summary>
	public enum IikoWaiterOperation
	{
		/// <summary>Привязать гостя.</summary>
		CheckIn,

		/// <summary>Снять гостя.</summary>
		CancelCheckIn,

		/// <summary>Лояльность гостя.</summary>
		Loyalty,

		/// <summary>Пределы оплаты.</summary>
		PaymentLimits
	}

	/// <summary>Ответ сервера: код как у HTTP и тело в JSON.</summary>
	public sealed class IikoWaiterResponse
	{
		/// <summary>Код ответа.</summary>
		public int StatusCode { get; set; }

		/// <summary>Тело в JSON.</summary>
		public string Body { get; set; }
	}

	/// <summary>Сервер iikoWaiter в процессе: помнит, запущен ли он и где, и отдаёт запросы обработчику плагина.</summary>
	public sealed class IikoWaiterServer : IIikoWaiterServer
	{
		private readonly Lazy<IIikoWaiterIntegrationService> _integration;

		/// <summary>Сервер с обработчиком запросов.</summary>
		public IikoWaiterServer(Lazy<IIikoWaiterIntegrationService> integration)
		{
			_integration = integration;
		}

		/// <summary>Сервер запущен.</summary>
		public bool IsRunning { get; private set; }

		/// <summary>Адрес, на котором запущен сервер.</summary>
		public string Host { get; private set; }

		/// <summary>Порт, на котором запущен сервер.</summary>
		public int Port { get; private set; }

		/// <summary>Запустить на адресе (запущенный сервер переходит на новый адрес).</summary>
		public void Start(string host, int port)
		{
			Host = host;
			Port = port;
			IsRunning = true;
		}

		/// <inheritdoc />
		public void Stop() => IsRunning = false;

		/// <inheritdoc />
		public void Restart(string host, int port)
		{
			Stop();
			Start(host, port);
		}

		/// <summary>Обработать запрос iikoWaiter по заказу; <paramref name="body"/> — JSON запроса привязки.</summary>
		public IikoWaiterResponse Handle(IikoWaiterOperation operation, Guid orderId, string body = null)
		{
			if (!IsRunning)
			{
				return Reply(503, new { message = "Сервер не запущен" });
			}
			try
			{
				var service = _integration.Value;
				switch (operation)
				{
					case IikoWaiterOperation.CheckIn:
						return Reply(200, service.CheckIn(orderId, JsonConvert.DeserializeObject<CheckinRequest>(body ?? "{}")));
					case IikoWaiterOperation.CancelCheckIn:
						service.CancelCheckIn(orderId);
						return Reply(200, new { });
					case IikoWaiterOperation.Loyalty:
						var loyalty = service.GetLoyalty(orderId);
						return loyalty == null ? Reply(204, null) : Reply(200, loyalty);
					default:
						return Reply(200, service.GetPaymentLimits(orderId));
				}
			}
			catch (OrderNotFoundException e)
			{
				return Reply(404, new { message = e.Message });
			}
			catch (UserFacingException e)
			{
				return Reply(400, new { message = e.Message });
			}
			catch (Exception e)
			{
				return Reply(500, new { message = e.Message });
			}
		}

		private static IikoWaiterResponse Reply(int code, object body) =>
			new IikoWaiterResponse { StatusCode = code, Body = body == null ? null : JsonConvert.SerializeObject(body) };
	}
}
