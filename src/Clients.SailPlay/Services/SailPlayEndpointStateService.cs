/*
 * Caches SailPlay tokens in memory per server and store credentials. It logs in through the
 * caller's delegate only when no unexpired token is held.
 */
using System;
using System.Collections.Concurrent;
using Clients.SailPlay.Models;

namespace Clients.SailPlay.Services
{
	/// <summary>Хранит токены SailPlay по адресу сервера и учётным данным магазина; токен живёт 12 часов.</summary>
	public class SailPlayEndpointStateService : ISailPlayEndpointStateService
	{
		private static readonly TimeSpan TokenLifetime = TimeSpan.FromHours(12);
		private readonly ConcurrentDictionary<string, Tuple<string, DateTime>> _tokens = new();

		/// <inheritdoc />
		public string GetToken(SailPlayConfig config, Func<string> login)
		{
			// Two configs that differ in any of these four values get separate tokens.
			var key = string.Join("|", config.Server, config.StoreDepartmentId, config.StoreDepartmentKey, config.PinCode);
			if (_tokens.TryGetValue(key, out var known) && known.Item2 > DateTime.UtcNow)
				return known.Item1;

			var token = login();
			// A null or empty token is returned to the caller but not cached, so the next call
			// logs in again.
			if (!string.IsNullOrEmpty(token))
				_tokens[key] = Tuple.Create(token, DateTime.UtcNow + TokenLifetime);
			return token;
		}
	}
}
