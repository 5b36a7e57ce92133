using Clients.Toppen.ResponceContent;
using RestSharp;

namespace Clients.Toppen.Interfaces
{
	/// <summary>Подтверждение телефона гостя кодом через Toppen.</summary>
	public interface IToppenClient
	{
		/// <summary>Отправляет код на телефон: 201 — отправлен, 400 — ошибка текстом.</summary>
		RestResponse<SendCodeResponceContent> SendSmsCode(string phone, string countryIso2);

		/// <summary>Проверяет код, названный гостем: 204 — верен, 400 — ошибка текстом.</summary>
		RestResponse VerifyCode(string phone, string code);
	}
}
