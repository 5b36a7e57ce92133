using System.Threading.Tasks;
using Clients.Payload.Models;
using RestSharp;

namespace Clients.Payload.Interfaces
{
	/// <summary>Хранилище данных QR-кодов: ключ → JSON на ограниченное время.</summary>
	public interface IPayloadClient
	{
		/// <summary>Сохраняет запись под ключом; <paramref name="timeout"/> в секундах.</summary>
		Task<RestResponse> SetInfoAsync(string key, SetPayloadModel model, int timeout);

		/// <summary>Читает запись по ключу (null, если сервис не ответил); <paramref name="timeout"/> в секундах.</summary>
		Task<GetPayloadResponse> GetInfoAsync(string key, int timeout);
	}
}
