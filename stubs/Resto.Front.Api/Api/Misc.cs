// Стенд вместо iiko Front: сессия правки, интерфейс, атрибуты, исключения, кассовые задания, контексты операций.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.Editors.Stubs
{
	/// <summary>Заготовка новой позиции-блюда в сессии правки.</summary>
	public interface INewOrderProductItemStub
	{
		/// <summary>Id будущей позиции.</summary>
		Guid Id { get; }
	}

	/// <summary>Заготовка заказа доставки в сессии правки.</summary>
	public interface IDeliveryOrderStub
	{
		/// <summary>Id заказа.</summary>
		Guid Id { get; }
	}
}

namespace Resto.Front.Api.Editors
{
	/// <summary>Сессия правки заказа: правки применяются в SubmitChanges.</summary>
	public interface IEditSession
	{
		/// <summary>Добавить блюдо.</summary>
		INewOrderProductItemStub AddOrderProductItem(decimal amount, IProduct product, IOrder order, IOrderGuestItem orderGuest, IProductSize productSize = null);
		/// <summary>Добавить модификатор к новому блюду.</summary>
		void AddOrderModifierItem(decimal amount, IProduct product, IProductGroup groupModifier, IOrder order, INewOrderProductItemStub orderProductItem);
		/// <summary>Комментарий к новому блюду.</summary>
		void ChangeOrderItemComment(string comment, IOrder order, INewOrderProductItemStub orderItem);
		/// <summary>Добавить внешнюю оплату.</summary>
		IPaymentItemStub AddPaymentItem(decimal sum, ExternalPaymentItemAdditionalData additionalData, IPaymentType paymentType, IOrder order);
		/// <summary>Сменить сумму оплаты.</summary>
		void ChangePaymentItemSum(decimal sum, decimal? tipsSum, decimal? chequeSum, IPaymentItemStub paymentItem, IOrder order);
		/// <summary>Удалить оплату.</summary>
		void DeletePaymentItem(IPaymentItem paymentItem, IOrder order);
		/// <summary>Удалить внешнюю оплату.</summary>
		void DeleteExternalPaymentItem(IPaymentItem paymentItem, IOrder order);
		/// <summary>Признак проблемы доставки.</summary>
		void ChangeDeliveryProblemStatus(bool hasProblem, IDeliveryOrderStub order);
		/// <summary>Комментарий проблемы доставки.</summary>
		void ChangeDeliveryProblemComment(string comment, IDeliveryOrderStub order);
	}
}

namespace Resto.Front.Api.UI
{
	/// <summary>Диалоги и индикатор iiko Front для плагина.</summary>
	public interface IViewManager
	{
		/// <summary>Текст индикатора выполнения.</summary>
		void ChangeProgressBarMessage(string message);
		/// <summary>Вопрос да/нет.</summary>
		bool ShowYesNoPopup(string title, string message);
		/// <summary>Сообщение с кнопкой ОК.</summary>
		void ShowOkPopup(string title, string message);
		/// <summary>Сообщение об ошибке.</summary>
		void ShowErrorPopup(string message);
		/// <summary>Выбор из списка: индекс или -1.</summary>
		int ShowChooserPopup(string title, IReadOnlyList<string> items);
		/// <summary>Экранная клавиатура: введённый текст или null.</summary>
		string ShowKeyboard(string title, string initialText = null, bool isPassword = false);
	}
}

namespace Resto.Front.Api.Attributes
{
	/// <summary>Код модуля лицензии плагина.</summary>
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class PluginLicenseModuleIdAttribute : Attribute
	{
		/// <summary>Код модуля лицензии плагина.</summary>
		public PluginLicenseModuleIdAttribute(int moduleId) => ModuleId = moduleId;

		/// <summary>Код модуля.</summary>
		public int ModuleId { get; }
	}
}

namespace Resto.Front.Api.Exceptions
{
	/// <summary>Сущность не найдена.</summary>
	public class EntityNotFoundException : Exception
	{
		/// <summary>Сущность не найдена.</summary>
		public EntityNotFoundException(string message) : base(message) { }
	}

	/// <summary>Нарушено ограничение операции.</summary>
	public class ConstraintViolationException : Exception
	{
		/// <summary>Нарушено ограничение операции.</summary>
		public ConstraintViolationException(string message) : base(message) { }
	}

	/// <summary>Сущность уже используется.</summary>
	public class EntityAlreadyInUseException : Exception
	{
		/// <summary>Сущность уже используется.</summary>
		public EntityAlreadyInUseException(string message) : base(message) { }
	}

	/// <summary>Сущность изменена с момента чтения.</summary>
	public class EntityModifiedException : Exception
	{
		/// <summary>Сущность изменена с момента чтения.</summary>
		public EntityModifiedException(string message) : base(message) { }
	}

	/// <summary>Действие оплаты не выполнено.</summary>
	public class PaymentActionFailedException : Exception
	{
		/// <summary>Действие оплаты не выполнено.</summary>
		public PaymentActionFailedException(string message, bool showMessage = true) : base(message) => ShowMessage = showMessage;

		/// <summary>Показать сообщение кассиру.</summary>
		public bool ShowMessage { get; }
	}

	/// <summary>Действие оплаты отменено.</summary>
	public class PaymentActionCancelledException : Exception
	{
		/// <summary>Действие оплаты отменено.</summary>
		public PaymentActionCancelledException(string message, bool showMessage = true) : base(message) => ShowMessage = showMessage;

		/// <summary>Показать сообщение кассиру.</summary>
		public bool ShowMessage { get; }
	}
}

namespace Resto.Front.Api.Devices
{
	/// <summary>Обработчик кассовых заданий плагина.</summary>
	public interface IChequeTaskProcessor
	{
		/// <summary>Основной обработчик.</summary>
		bool IsPrimary { get; }
		/// <summary>Перед печатью чека.</summary>
		BeforeDoCheckActionResult BeforeDoCheckAction(ChequeTask chequeTask, ICashRegisterInfo device, CashRegisterChequeExtensions chequeExtensions, IViewManager viewManager);
		/// <summary>После печати чека.</summary>
		void AfterDoCheckAction(ChequeTask chequeTask, PostResult result, ICashRegisterInfo device, IViewManager viewManager);
		/// <summary>Перед открытием смены.</summary>
		void BeforeOpenSession(ICashRegisterInfo device, IUser authUser, IViewManager viewManager);
		/// <summary>После открытия смены.</summary>
		void AfterOpenSession(ICashRegisterInfo device, PostResult result, IViewManager viewManager);
		/// <summary>Перед внесением.</summary>
		void BeforePayIn(ICashRegisterInfo device, decimal sumToPayIn, bool isCloseSession, IUser cashier, IViewManager viewManager);
		/// <summary>После внесения.</summary>
		void AfterPayIn(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager);
		/// <summary>Перед изъятием.</summary>
		void BeforePayOut(ICashRegisterInfo device, decimal availableSum, ref decimal sumToPayOut, bool isCloseSession, IUser cashier, IViewManager viewManager);
		/// <summary>После изъятия.</summary>
		void AfterPayOut(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager);
		/// <summary>Перед X-отчётом.</summary>
		void BeforeXReport(ICashRegisterInfo device, IUser authUser, IViewManager viewManager);
		/// <summary>После X-отчёта.</summary>
		void AfterXReport(ICashRegisterInfo device, PostResult result, IViewManager viewManager);
		/// <summary>Перед Z-отчётом.</summary>
		void BeforeZReport(ICashRegisterInfo device, decimal cashRest, IUser authUser, IViewManager viewManager);
		/// <summary>После Z-отчёта.</summary>
		void AfterZReport(ICashRegisterInfo device, PostResult result, IUser authUser, IViewManager viewManager);
	}
}

namespace Resto.Front.Api.OperationContexts
{
	/// <summary>Контекст перехода на экран оплаты.</summary>
	public interface INavigatingToPaymentScreenOperationContext
	{
	}

	/// <summary>Контекст обновления экрана оплаты.</summary>
	public interface IPaymentScreenUpdatedContext
	{
		/// <summary>Заказ на экране.</summary>
		IOrder Order { get; }
		/// <summary>Оплаты на экране.</summary>
		IReadOnlyList<IPaymentItem> Payments { get; }
	}
}

namespace Resto.Front.Api.Extensions
{
	/// <summary>Расширения API: проверка состояния заказа.</summary>
	public static class OrderStateExtensions
	{
		/// <summary>Заказ закрыт или удалён.</summary>
		public static bool IsFinished(this IOrder order) => order.Status >= OrderStatus.Closed;
	}
}

namespace Resto.Front.Api.Search
{
	/// <summary>Поиск по номенклатуре: строка поиска.</summary>
	public sealed class SearchQuery
	{
		/// <summary>Текст поиска.</summary>
		public string Text { get; set; }
	}
}

namespace Resto.Front.Api.BindExtensions.Providers
{
	/// <summary>Поставщик значения для привязки.</summary>
	public interface IValueProvider
	{
		/// <summary>Текущее значение.</summary>
		object GetValue();
	}
}
