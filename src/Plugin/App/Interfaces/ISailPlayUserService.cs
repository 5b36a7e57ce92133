using System.Collections.Generic;
using Clients.SailPlay.Models;
using Plugin.App.Enums;
using Plugin.App.Models.SailPlay;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Gender = Clients.SailPlay.Enums.Gender;

namespace Plugin.App.Interfaces
{
	/// <summary>
	/// Сервис гостей SailPlay
	/// </summary>
	public interface ISailPlayUserService
	{
		/// <summary>
		/// Добавить теги гостю
		/// </summary>
		bool TryAddTagsToUser(List<string> tags, string phone = null, string card = null);

		/// <summary>
		/// Удалить теги у гостя
		/// </summary>
		bool TryRemoveTagsFromUser(List<string> tags, string phone = null, string card = null);

		/// <summary>
		/// Отметить начало чекина по телефону
		/// </summary>
		void StartCheckInByPhone(string phone);

		/// <summary>
		/// Отметить начало чекина по карте
		/// </summary>
		void StartCheckInByCard(string card);

		/// <summary>
		/// Отменить чекин по телефону
		/// </summary>
		void CancelCheckInByPhone(string phone);

		/// <summary>
		/// Отменить чекин по карте
		/// </summary>
		void CancelCheckInByCard(string card);

		/// <summary>
		/// Теги гостя по карте
		/// </summary>
		List<TagModel> GetTags(string card, List<TagModel> tags = null);

		/// <summary>
		/// Теги гостя по телефону
		/// </summary>
		List<TagModel> GetTagsByPhone(string phone, List<TagModel> tags = null);

		/// <summary>
		/// Теги категории
		/// </summary>
		List<TagModel> GetCategoryTags(TagCategoryName categoryName, bool force = false);

		/// <summary>
		/// Гость по карте
		/// </summary>
		UserData GetUserData(string card, int timeout = 10, int history = 1);

		/// <summary>
		/// Гость по телефону
		/// </summary>
		UserData GetUserDataByPhone(string phone, int timeout = 10, int history = 1);

		/// <summary>
		/// Привилегии гостя по карте
		/// </summary>
		UserPrivilegeItem[] GetUserPrivileges(string card);

		/// <summary>
		/// Привилегии гостя по телефону
		/// </summary>
		UserPrivilegeItem[] GetUserPrivilegesByPhone(string phone);

		/// <summary>
		/// История баллов гостя
		/// </summary>
		PointsHistoryRow[] GetPointsHistory(UserData user);

		/// <summary>
		/// История заказов гостя
		/// </summary>
		OrderHistoryRow[] GetOrdersHistory(UserData user);

		/// <summary>
		/// Персональные акции гостя по карте
		/// </summary>
		MarketingAction[] GetPersonalActions(string card);

		/// <summary>
		/// Персональные акции гостя по телефону
		/// </summary>
		MarketingAction[] GetPersonalActionsByPhone(string phone);

		/// <summary>
		/// Любимые блюда гостя по карте
		/// </summary>
		string[] GetFavoriteProducts(string card);

		/// <summary>
		/// Любимые блюда гостя по телефону
		/// </summary>
		string[] GetFavoriteProductsByPhone(string phone);

		/// <summary>
		/// Бонусные блюда гостя по карте
		/// </summary>
		string[] GetBonusProducts(string card);

		/// <summary>
		/// Бонусные блюда гостя по телефону
		/// </summary>
		string[] GetBonusProductsByPhone(string phone);

		/// <summary>
		/// Создать гостя
		/// </summary>
		UserData CreateGuest(string phone, string card, RegistrationType registrationType);

		/// <summary>
		/// Выдать гостю новую карту
		/// </summary>
		UserData CreateNewCard(string phone, string newCard, RegistrationType registrationType);

		/// <summary>
		/// Обновить данные гостя по телефону
		/// </summary>
		UserData UpdateUserDataByPhone(string phone, string newBirthDate = null, string newLastName = null, string newFirstName = null, string newMiddleName = null, Gender? newGender = null);

		/// <summary>
		/// Убедиться, что гость заказа заведён в SailPlay
		/// </summary>
		bool EnsureGuestCreated(IOrder order, RegistrationType registrationType, IOperationService operationService = null);
	}
}
