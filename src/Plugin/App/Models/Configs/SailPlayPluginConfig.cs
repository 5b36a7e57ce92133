using Clients.SailPlay.Models;
using Clients.Toppen.Models;
using System.Collections.Generic;

namespace Plugin.App.Models.Configs
{
    /// <summary>
    /// Настройки плагина клиента
    /// </summary>
    public class SailPlayPluginConfig
    {
        /// <summary>
        /// Настройки доступа Sail Play
        /// </summary>
        public SailPlayConfig FirstSailPlayAccount { get; set; } = new SailPlayConfig();
        /// <summary>
        /// Настройки IikoWaiter
        /// </summary>
        public IikoWaiterServerConfig IikoWaiterServerConfig { get; set; } = new IikoWaiterServerConfig();
        /// <summary>
        /// Настройки доступа Toppen
        /// </summary>
        public ToppenConfig ToppenConfig { get; set; } = new ToppenConfig();
        /// <summary>
        /// Темный режим
        /// </summary>
        public bool DarkMode { get; set; } = false;
        /// <summary>
        /// Использование бонусов
        /// </summary>
        public bool IsBonusesUse { get; set; } = false;
        /// <summary>
        /// Автоматически показывать программу лояльности при открытии заказа
        /// </summary>
        public bool AutoShowLoyalty { get; set; } = false;
        /// <summary>
        /// Авторегистрация гостя
        /// </summary>
        public bool AutoRegistrationEnabled { get; set; } = false;

        /// <summary>
        /// Регистрация гостя
        /// </summary>
        public bool RegistrationEnabled { get; set; } = false;

        /// <summary>
        /// Пропуск выбора действия iikoCard/SailPlay/прочее
        /// </summary>
        public bool SkipActionChoice { get; set; } = false;
        /// <summary>
        /// Печатать доп.информацию в чеке
        /// </summary>
        public bool PrintAdditionalInformation { get; set; } = false;

        /// <summary>
        /// Длинна номера карты
        /// </summary>
        public string RangeCountCharCardNumber { get; set; } = "10";

        /// <summary>
        /// Скрыть программы лояльности при открытии заказа.
        /// Позволяет скрыть кнопку.
        /// </summary>
        public bool HideLoyaltyButton { get; set; } = false;

        /// <summary>
        /// Работать без плагина
        /// </summary>
        public bool PluginDisabled { get; set; } = false;

        /// <summary>
        /// Отправлять nomenclature по идентификатору
        /// </summary>
        public bool SendNomenclatureById { get; set; }

        /// <summary>
        /// Количество потоков для отправки nomenclature
        /// </summary>
        public int NomenclatureSyncMaxParallelism { get; set; } = 2;

        /// <summary>
        /// Разрешён ручной чекин гостя (ввод телефона или карты)
        /// </summary>
        public bool IsAcceptManualCheckIn { get; set; } = true;

        /// <summary>
        /// Правила обработки заказа
        /// </summary>
        public OrderHandlingRule OrderHandlingRule { get; set; } = new OrderHandlingRule();

        /// <summary>
        /// Правила сканирования
        /// </summary>
        public ScanRule ScanRule { get; set; } = new ScanRule();

        /// <summary>
        /// Наборы тегов для запросов GetClientInfoByFilter и GetClientInfoById
        /// </summary>
        public List<string> TagList { get; set; } = new List<string>();
        /// <summary>
        /// Use to generate qr for self chekin and check in'
        /// </summary>
        public string SelfCheckinQrTemplate { get; set; }
        /// <summary>
        /// Enable self checkin screen
        /// </summary>
        public bool SelfCheckInEnabled { get; set; } = true;
    }

    /// <summary>
    /// Правила сканирования
    /// </summary>
    public class ScanRule
    {
        /// <summary>
        /// Обрезка в начале
        /// </summary>
        public string TrimCharStart { get; set; }
        /// <summary>
        /// Обрезка в конце
        /// </summary>
        public string TrimCharEnd { get; set; }
    }

    /// <summary>
    /// Правила обработки заказа
    /// </summary>
    public class OrderHandlingRule
    {
        /// <summary>
        /// Отправлять заказы в доставке
        /// </summary>
        public bool SendingDeliveryOrders { get; set; }
        /// <summary>
        /// Отправлять заказы в зале
        /// </summary>
        public bool SendingHallOrders { get; set; } = true;
        /// <summary>
        /// Отправлять заказы без источника
        /// </summary>
        public bool SendingDeliveryWithoutSource { get; set; }
        /// <summary>
        /// Источники доставки для отправки
        /// </summary>
        public List<string> SourcesForSendig { get; set; } = new List<string>();
        /// <summary>
        /// Метки тревоги опоздания доставки
        /// </summary>
        public List<string> DeliveryLateTags { get; set; } = new List<string>
        {
            "Опоздание заказа"
        };
        /// <summary>
        /// Расширение окна отмены на N минут.
        /// Он полезен, когда запрос не успел отправиться
        /// Сделать отмену нельзя.
        /// </summary>
        public int DeltaDeliveryLate { get; set; }
    }
}
