using System;
using Newtonsoft.Json;
using Plugin.Sdk.Models.Payload;
using Resto.Front.Api;
using Serilog;

namespace Plugin.Sdk.Extensions.Operations
{
	/// <summary>Типизированные внешние операции iiko: запрос — JSON входа, ответ — <see cref="ExternalOperationResponse{T}"/> в JSON.</summary>
	public static class ExternalOperationExtensions
	{
		/// <summary>
		/// Зарегистрировать операцию. Ошибка обработчика при <paramref name="throwOnError"/> уходит вызывающему исключением,
		/// иначе возвращается в поле Error ответа.
		/// </summary>
		public static IDisposable RegisterExternalOperation<TIn, TOut>(this IOperationService operationService, string serviceName, string operationName,
			Func<(TIn request, string token, int timeout, Guid guid), TOut> handler, ILogger logger, bool throwOnError)
		{
			return operationService.RegisterExternalOperation(serviceName, operationName, args =>
			{
				var response = new ExternalOperationResponse<TOut>();
				try
				{
					response.Data = handler((JsonConvert.DeserializeObject<TIn>(args.request ?? "null"), args.token, args.timeout, args.guid));
				}
				catch (Exception e)
				{
					logger?.Error(e, "Внешняя операция {Service}.{Operation} завершилась ошибкой: {ErMsg}", serviceName, operationName, e.Message);
					if (throwOnError)
					{
						throw;
					}
					response.Error = e.Message;
				}
				return JsonConvert.SerializeObject(response);
			});
		}

		/// <summary>Зарегистрирована ли операция в iiko каким-либо плагином (вызывающий — модуль <paramref name="moduleId"/>).</summary>
		public static bool IsOperationRegistered(this IOperationService operationService, int moduleId, string serviceName, string operationName, bool throwOnError) =>
			operationService.IsExternalOperationRegistered(serviceName, operationName);

		/// <summary>
		/// Вызвать операцию. Ошибку (отказ iiko или поле Error ответа) при <paramref name="throwOnError"/> бросает,
		/// иначе пишет в журнал и возвращает значение по умолчанию.
		/// </summary>
		public static TOut CallExternalOperation<TIn, TOut>(this IOperationService operationService, int moduleId, string serviceName, string operationName,
			TIn request, ILogger logger, bool throwOnError)
		{
			try
			{
				var json = operationService.CallExternalOperation(serviceName, operationName, JsonConvert.SerializeObject(request));
				var response = JsonConvert.DeserializeObject<ExternalOperationResponse<TOut>>(json ?? "null");
				if (response?.Error != null)
				{
					throw new InvalidOperationException(response.Error);
				}
				return response == null ? default : response.Data;
			}
			catch (Exception e) when (!throwOnError)
			{
				logger?.Error(e, "Модуль {ModuleId}: вызов внешней операции {Service}.{Operation} не удался: {ErMsg}", moduleId, serviceName, operationName, e.Message);
				return default;
			}
		}
	}
}
