using System;
using Clients.SailPlay.Models;

namespace Clients.SailPlay
{
	/// <summary>Общее для всех клиентов состояние доступа к SailPlay: токены, полученные входом магазина.</summary>
	public interface ISailPlayEndpointStateService
	{
		/// <summary>Возвращает действующий токен для настроек или получает новый через <paramref name="login"/> (null, если вход не удался).</summary>
		string GetToken(SailPlayConfig config, Func<string> login);
	}
}
