using System.Collections.Generic;
using Clients.SailPlay.Base;
using Clients.SailPlay.Models;
using Clients.SailPlay.Models.Department;
using Clients.SailPlay.Params;
using Clients.SailPlay.ResponceContent;
using Clients.SailPlay.Responses;
using RestSharp;

namespace Clients.SailPlay.Interfaces
{
	/// <summary>Гости SailPlay: сведения, регистрация, теги, переменные, атрибуты и акции.</summary>
	public interface IUserClient
	{
		/// <summary>Сведения о госте (users/info); <paramref name="timeout"/> в секундах, <paramref name="history"/> = 1 — с историей.</summary>
		RestResponse<UserData> GetUserInfo(KeyValuePair<UserIdParam, object> userId, int timeout, int history);

		/// <summary>Остатки акций гостя (users/actions-balance).</summary>
		RestResponse<ActionsBalance> GetUserActionsBalance(KeyValuePair<UserIdParam, object> userId);

		/// <summary>Какие из тегов <paramref name="tagNames"/> есть у гостя (users/tags/list); null — все теги гостя.</summary>
		RestResponse<UserTags> GetUserTags(KeyValuePair<UserIdParam, object> userId, List<string> tagNames);

		/// <summary>Добавляет теги гостю (users/tags/add), с кассиром, если он указан.</summary>
		RestResponse<BaseSailPlayResponceContent> AddUserTags(KeyValuePair<UserIdParam, object> userId, AddTagsParams addParams, List<string> tags);

		/// <summary>Снимает теги с гостя (users/tags/delete).</summary>
		RestResponse<BaseSailPlayResponceContent> RemoveUserTags(KeyValuePair<UserIdParam, object> userId, List<string> tags);

		/// <summary>Задаёт переменную гостя (users/custom-variables/add).</summary>
		RestResponse<BaseSailPlayResponceContent> AddCustomVar(KeyValuePair<UserIdParam, object> userId, string name, string value);

		/// <summary>Удаляет переменную гостя (users/custom-variables/delete).</summary>
		RestResponse<BaseSailPlayResponceContent> DeleteCustomVar(KeyValuePair<UserIdParam, object> userId, string name);

		/// <summary>Категории тегов (tags/categories/list).</summary>
		RestResponse<CategoriesResponceContent> GetCategoriesList();

		/// <summary>Теги категории (tags/list).</summary>
		RestResponse<CategoryTagsResponceContent> GetCategoryTags(string categoryId);

		/// <summary>Регистрирует гостя (users/add); пустые идентификаторы и поля не передаются.</summary>
		RestResponse<UserData> CreateUser(Dictionary<UserIdParam, object> userIds, Dictionary<CreateUserParam, object> fields);

		/// <summary>Переносит аккаунт карты в аккаунт телефона (users/merge).</summary>
		RestResponse<UserData> MergeUsers(KeyValuePair<FromUserParam, object> from, KeyValuePair<ToUserParam, object> to);

		/// <summary>Меняет данные гостя (users/update).</summary>
		RestResponse<UserData> UpdateUser(KeyValuePair<UserIdParam, object> userId, Dictionary<UpdateUserParam, object> fields);

		/// <summary>Атрибуты гостя (users/attributes).</summary>
		RestResponse<UserAttributes> GetUserAttributes(KeyValuePair<UserIdParam, object> userId);

		/// <summary>Акции (marketing-actions/list): все или доступные гостю.</summary>
		RestResponse<MarketingActions> GetMarketingActions(KeyValuePair<UserIdParam, object> userId = default);
	}

	/// <summary>Покупки SailPlay: расчёт, отправка, удаление и атрибуты покупок.</summary>
	public interface IPurchaseClient
	{
		/// <summary>Расчёт корзины (purchases/calc); <paramref name="forceRequestTimeout"/> в миллисекундах.</summary>
		RestResponse<CalcData> Calc(Dictionary<CalcParam, object> parameters, int? forceRequestTimeout = null);

		/// <summary>Новая покупка (purchases/new): списание и начисление баллов; гость может быть не указан.</summary>
		RestResponse<PurchaseResponceContent> CreatePurchase(Dictionary<CreatePurchaseParam, object> parameters, KeyValuePair<UserIdParam, object> user);

		/// <summary>Удаляет покупку (purchases/delete) и возвращает её баллы.</summary>
		RestResponse<DeletedPurchaseResponceContent> DeletePurchase(string orderNum);

		/// <summary>Атрибуты покупок (purchases/purchase-attributes/list).</summary>
		RestResponse<PurchaseAttributesResponceContent> GetPurchaseAttribute();

		/// <summary>Создаёт атрибут покупок (purchases/purchase-attributes/add).</summary>
		RestResponse<BaseSailPlayResponceContent> CreatePurchaseAttribute(string alias);
	}

	/// <summary>Промокоды SailPlay.</summary>
	public interface IPromocodeClient
	{
		/// <summary>Промокоды, выданные гостю (promocodes/list-for-user).</summary>
		RestResponse<PromocodesResponceContent> GetPromocodesForUser(KeyValuePair<UserIdParam, object> userId);

		/// <summary>Поиск промокода и проверка, можно ли его применить (promocodes/search).</summary>
		RestResponse<PromocodesResponceContent> SearchPromocode(string number, KeyValuePair<UserIdParam, object> userId);
	}

	/// <summary>Корзина товаров SailPlay: отделы, категории и товары.</summary>
	public interface IBasketClient
	{
		/// <summary>Отделы партнёра (basket/departments/list).</summary>
		RestResponse<StoreDepartmentsResponce> GetDepartments();

		/// <summary>Добавляет категорию (basket/categories/add).</summary>
		RestResponse AddCategory(string name, string sku, string parentSku);

		/// <summary>Меняет категорию (basket/categories/edit).</summary>
		RestResponse EditCategory(string name, string sku, string parentSku);

		/// <summary>Добавляет товар (basket/products/add).</summary>
		RestResponse AddProduct(string name, string sku, string categorySku);

		/// <summary>Меняет товар (basket/products/edit).</summary>
		RestResponse EditProduct(string name, string sku, string categorySku);
	}

	/// <summary>Вход магазина в SailPlay.</summary>
	public interface ILoginClient
	{
		/// <summary>Вход (login) с настройками клиента.</summary>
		RestResponse<LoginResponceContent> Login();
	}

	/// <summary>Отправка SMS через SailPlay.</summary>
	public interface ISenderClient
	{
		/// <summary>Отправляет гостю код подтверждения и возвращает его.</summary>
		RestResponse<SmsCodeResponce> SendSmsCode(string phone);
	}
}
