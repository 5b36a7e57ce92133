/*
 * Serves two terminal tasks for orders. guest_checkin attaches a SailPlay guest to an order,
 * optionally writes off bonuses, and reapplies the discount if it changed. write_off_points only
 * writes off bonuses. Each handler looks up the order by the payload's id, reports every failure
 * through SendTaskFailedWithLog, and completes the task with a result object on success.
 * ApplyWriteOff is shared by both handlers and clamps the requested amount to the maximum
 * available for the order.
 */
using System;
using System.Reactive.Disposables;
using Autofac;
using Clients.SailPlay.Models;
using Plugin.App.Enums;
using Plugin.App.Interfaces;
using Plugin.App.Models.Tasks;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Serilog;
using TerminalService.Sdk.Enums;
using TerminalService.Sdk.Interfaces;
using TerminalService.Sdk.Models.Terminals;

namespace Plugin.App.EventsHandlers
{
    [Precreation]
    public sealed class TaskHandler : IEventsHandler
    {
        private readonly IOperationService _operationService;
        private readonly IOrderUserService _orderUserService;
        private readonly ISailPlayUserService _sailPlayUserService;
        private readonly IOrderDiscountService _orderDiscountService;
        private readonly ITerminalService _terminalService;
        private readonly ILogger _logger;
        private readonly ILifetimeScope _scope;

        public TaskHandler(
            ILifetimeScope scope,
            IOperationService operationService,
            ITerminalService terminalService,
            IOrderUserService orderUserService,
            ISailPlayUserService sailPlayUserService,
            IOrderDiscountService orderDiscountService,
            ILogger logger)
        {
            _scope = scope;
            _terminalService = terminalService;
            _operationService = operationService;
            _orderUserService = orderUserService;
            _sailPlayUserService = sailPlayUserService;
            _orderDiscountService = orderDiscountService;
            _logger = logger;

            _terminalService.SubscribeTaskCreated<GuestCheckinPayload>("guest_checkin",
                OnCheckin);
            _terminalService.SubscribeTaskCreated<WriteOffPayload>("write_off_points", OnWriteOff);
        }
        public ILoyaltySailPlayService LoyaltyService => _scope.Resolve<ILoyaltySailPlayService>();
        private void OnCheckin(TerminalTask<GuestCheckinPayload> task)
        {
            try
            {
                var order = _operationService.GetOrderById(task.Payload.OrderId);

                if (order == null)
                {
                    SendTaskFailedWithLog(task.Id, task.Method, $"Не удалось найти заказ по Id:{task.Payload.OrderId}");
                    return;
                }

                UserData sailPlayClient;
                CheckInType checkInType;

                // The phone takes precedence over the card: when both are present, only the phone
                // is looked up and the check-in type is Phone.
                if (!string.IsNullOrWhiteSpace(task.Payload.GuestPhone))
                {
                    sailPlayClient = _sailPlayUserService.GetUserDataByPhone(task.Payload.GuestPhone);
                    checkInType = CheckInType.Phone;
                }
                else if (!string.IsNullOrWhiteSpace(task.Payload.GuestCard))
                {
                    sailPlayClient = _sailPlayUserService.GetUserData(task.Payload.GuestCard);
                    checkInType = CheckInType.Card;
                }
                else
                {
                    SendTaskFailedWithLog(task.Id, task.Method, $"Информация о госте не была передана, чекин не будет выполнен");
                    return;
                }

                // A null response also fails here, because the null-conditional yields null, which
                // is not Ok.
                if (sailPlayClient?.Status != Clients.SailPlay.Enums.ResponceStatus.Ok)
                {
                    SendTaskFailedWithLog(task.Id, task.Method, $"Не удалось получить информацию о госте, чекин не будет выполнен");
                    return;
                }

                // The guest is attached before the initializer below runs. Initializer members are
                // evaluated in order, so the write-off adds its provisional points before GetCalc
                // is called. WriteOffResult stays null when the payload asks for no spend.
                _orderUserService.AddUser(order, sailPlayClient, checkInType, _operationService);

                var result = new GuestCheckinResult
                {
                    WriteOffResult = ApplyWriteOff(order, task.Payload.BonusesSpend, task.Payload.IsBonusesSpendMax), CalcData = LoyaltyService.GetCalc(order)
                };

                // The discount is updated only when the discount computed from the SailPlay cart
                // differs from the order's current one; a null CalcData passes a null cart. The
                // Bill-status branch changes only the log message, and the same UpdateDiscount
                // call follows either way.
                if (_orderDiscountService.GetSailPlayDiscount(order, result.CalcData?.Cart)
                    != _orderDiscountService.GetOrderDiscount(order))
                {
                    if (order.Status == OrderStatus.Bill)
                    {
                        _logger.Debug("После таски чекина изменилась скидка для заказа {Number}:{Id}, будет произведена попытка установки скидки через отмену пречека",
                            order.Number, order.Id);
                    }
                    else
                    {
                        _logger.Debug("После таски чекина изменилась скидка для заказа {Number}:{Id}, будет произведена попытка установки скидки",
                            order.Number, order.Id);
                    }
                    
                    _orderDiscountService.UpdateDiscount(order, result.CalcData?.Cart, _operationService, true);
                }

                _terminalService.TaskCompleteAsync(task.Id, TerminalTaskStatus.Completed, result);
            }
            catch (Exception e)
            {
                SendTaskFailedWithLog(task.Id, task.Method, e.Message);
            }
        }
        private void OnWriteOff(TerminalTask<WriteOffPayload> task)
        {
            try
            {
                var order = _operationService.GetOrderById(task.Payload.OrderId);

                if (order == null)
                {
                    SendTaskFailedWithLog(task.Id, task.Method, $"Не удалось найти заказ по Id:{task.Payload.OrderId}");
                    return;
                }

                // Rejects a payload that neither asks for the maximum nor gives a positive amount,
                // which ApplyWriteOff would otherwise answer with null.
                if (!task.Payload.IsBonusesSpendMax && task.Payload.BonusesSpend <= 0)
                {
                    SendTaskFailedWithLog(task.Id, task.Method, "В теле запроса не было информации о списании");
                    return;
                }

                var writeOffResult = ApplyWriteOff(order, task.Payload.BonusesSpend, task.Payload.IsBonusesSpendMax);

                _terminalService.TaskCompleteAsync(task.Id, TerminalTaskStatus.Completed, writeOffResult);
            }
            catch (Exception e)
            {
                SendTaskFailedWithLog(task.Id, task.Method, e.Message);
            }
        }
        private WriteOffResult ApplyWriteOff(IOrder order, decimal bonusesSpend, bool isBonusesSpendMax)
        {
            // Re-reads the order by id, so the maximum is taken from the current order state
            // rather than the instance passed in.
            order = _operationService.GetOrderById(order.Id);
            var maxPoints = LoyaltyService.GetPointsMax(order);
            string warnMessage = null;

            // A positive explicit amount takes priority over the max flag and is clamped to the
            // maximum. For example, a request of 500 with 300 available spends 300 and returns a
            // warning. A zero or negative amount with the flag spends the full maximum. Otherwise
            // null is returned and nothing is applied.
            if (bonusesSpend > 0)
            {
                if (maxPoints < bonusesSpend)
                {
                    warnMessage = $"В таске списания запрошено большее количество бонусов ({bonusesSpend}) чем доступно ({maxPoints})";
                    bonusesSpend = maxPoints;
                    _logger.Error(warnMessage);
                }
            }
            else if (isBonusesSpendMax)
            {
                bonusesSpend = maxPoints;
            }
            else
            {
                return null;
            }

            _logger.Debug("Запрос списания применит {Points} бонусов к заказу {Number}:{Id}", bonusesSpend, order.Number, order.Id);
            LoyaltyService.AddProvisionalPoints(bonusesSpend, order);
            
            return new WriteOffResult
            {
                BonusesSpend = bonusesSpend,
                WarnMessage = warnMessage
            };
        }

        private void SendTaskFailedWithLog(Guid taskId, string taskName, string errorMessage)
        {
            // Every failure is logged with the task method name, then reported as Failed with the
            // same message.
            _logger.WithoutSentry().Error("task {TaskName}, error message: {Message}", taskName, errorMessage);
            _terminalService.TaskCompleteAsync(taskId, TerminalTaskStatus.Failed, new TaskFailedResult { ErrorMessage = errorMessage });
        }
        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }
    }
}
