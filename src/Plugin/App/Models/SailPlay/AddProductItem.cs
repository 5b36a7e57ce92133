using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Plugin.App.Interfaces;
using ReactiveUI;
using System;

namespace Plugin.App.Models.SailPlay
{
    /// <summary>
    /// Добавляемый продукт
    /// </summary>
    public class AddProductItem
    {
        /// <summary>
        /// Идентификатор
        /// </summary>
        public Guid Id { get; set; }
        /// <summary>
        /// Имя
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Цена
        /// </summary>
        public decimal Price { get; set; }
        /// <summary>
        /// Заказ
        /// </summary>
        public IOrder Order { get; set; }
        /// <summary>
        /// Авторизация пользователя
        /// </summary>
        public ICredentials Credentials { get; set; }
        /// <summary>
        /// Сервис операций
        /// </summary>
        public Resto.Front.Api.IOperationService OperationService { get; set; }
        /// <summary>
        /// Сервис интерфейса
        /// </summary>
        public IViewService ViewService { get; set; }
        /// <summary>
        /// Экран
        /// </summary>
        public IScreen Screen { get; set; }
    }
}
