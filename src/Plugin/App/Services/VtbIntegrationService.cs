/*
 * Exposes four external operations under one service name (Checkin, LoyaltyStatus, Payment and
 * LoyaltySettings), each taking a JSON request string and returning a JSON string. The constructor
 * registers them immediately and subscribes to screen changes, and Dispose releases all five
 * subscriptions. Checkin looks up the order and the customer, attaches the customer, recalculates
 * loyalty discounts and reports the balance. When that order is open on screen, the change goes
 * through the current-order editing context, tracked by _openedOrderId. Most failures become JSON
 * error objects, while LoyaltyStatus returns null instead.
 */
using System;
using System.Globalization;
using System.Linq;
using Clients.General.HttpClient.Extensions;
using Clients.SailPlay.ResponceContent;
using Newtonsoft.Json;
using Plugin.App.Enums;
using Plugin.App.Interfaces;
using Plugin.App.Models.Vtb;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;
using Serilog;
using ErrorResponse = Plugin.App.Models.Vtb.ErrorResponse;
using IOperationService = Resto.Front.Api.IOperationService;

namespace Plugin.App.Services {

    public sealed class VtbIntegrationService : IDisposable 
    {
        /// <summary>
        /// Used only by LoyaltyStatus: dates are written as yyyy-MM-dd with invariant culture, and
        /// null properties stay in the output. The other operations serialize with default
        /// settings.
        /// </summary>
        private readonly JsonSerializerSettings _jsonSerializerSettings;
        private readonly IOrderDiscountService          _discountService;
        private readonly ILoyaltySailPlayService        _loyaltyService;
        private readonly IOrderUserService              _orderUserService;
        private readonly ISailPlayUserService           _userService;
        private readonly IOperationService              _operationService;
        private readonly ICredentials                   _credentials;
        private readonly ILogger                        _logger;
        private IDisposable          _checkinSubscription            ;
        private IDisposable          _loyaltyStatusSubscription      ;
        private IDisposable          _loyaltySettingsSubscription    ;
        private IDisposable          _paymentSubscription            ;
        private IDisposable          _screenChangedSubscription      ;
        /// <summary>
        /// Holds the id of the order shown on the order edit screen, or Guid.Empty when another
        /// screen is active. Checkin compares against it to decide whether it must edit through the
        /// current-order context.
        /// </summary>
        private Guid                 _openedOrderId                  ;
        
        /// <summary>
        /// All four operations share this service name; the operation names below are the keys
        /// callers use to reach each handler.
        /// </summary>
        const           string      OperationServiceName                = "LoyaltyExchange"                 ;
        const           string      CheckinOperationName                = "Checkin"                         ;
        const           string      LoyaltyStatusOperationName          = "LoyaltyStatus"                   ;
        const           string      LoyaltySettingsOperationName        = "LoyaltySettings"                 ;
        const           string      PaymentOperationName                = "Payment"                         ;
        
        public VtbIntegrationService(
            ILoyaltySailPlayService         loyaltyService      ,
            IOrderDiscountService           discountService     ,
            IOrderUserService               orderUserService    ,
            ISailPlayUserService            userService         ,
            IOperationService               operationService    ,
            ICredentials                    credentials         ,
            ILogger                         logger                
        )
        {
            _discountService                            = discountService                                                   ;
            _loyaltyService                             = loyaltyService                                                    ;
            _orderUserService                           = orderUserService                                                  ;
            _userService                                = userService                                                       ;
            _operationService                           = operationService                                                  ;
                                        
                                                            _jsonSerializerSettings = new JsonSerializerSettings()              
                                                            {                                                                   
                                                                DateFormatString            = "yyyy-MM-dd"                  ,
                                                                Culture                     = CultureInfo.InvariantCulture  ,
                                                                NullValueHandling           = NullValueHandling.Include     
                                                            }                                                                   ;

            _credentials                                = credentials                                                       ;
            _logger                                     = logger                                                            ;

            // Registration comes last, so every field, including the logger it writes to, is
            // already assigned before any operation can be invoked.
            Register();
        }

        /// <summary>
        /// Each registration returns an IDisposable kept in its own field so Dispose can unregister
        /// it. Every handler receives a tuple of request JSON, token, timeout and guid, but the
        /// handlers here read only the request text.
        /// </summary>
        private void Register()
        {
            _screenChangedSubscription      = PluginContext.Notifications.ScreenChanged.Subscribe( OnScreenChanged );

            _checkinSubscription            = _operationService.RegisterExternalOperation(
                                                    OperationServiceName        ,
                                                    CheckinOperationName        ,
                                                    new Func<(string request, string token, int timeout, Guid guid), string>( Checkin )
                                                );

            _loyaltyStatusSubscription      = _operationService.RegisterExternalOperation(
                                                    OperationServiceName        ,
                                                    LoyaltyStatusOperationName  ,
                                                    new Func<(string request, string token, int timeout, Guid guid), string>( LoyaltyStatus )
                                                );

            _paymentSubscription            = _operationService.RegisterExternalOperation(
                                                    OperationServiceName        ,
                                                    PaymentOperationName        ,
                                                    new Func<(string request, string token, int timeout, Guid guid), string>( Payment )
                                                );

            _loyaltySettingsSubscription    = _operationService.RegisterExternalOperation(
                                                    OperationServiceName        ,
                                                    LoyaltySettingsOperationName,
                                                    new Func<(string request, string token, int timeout, Guid guid), string>( LoyaltySettings )
                                                );

            _logger.Information("Операции для интеграции с ВТБ зарегистрированы.");
        }

        /// <summary>
        /// Ignores the request and always returns a default-constructed LoyaltySettingsResponse.
        /// </summary>
        private string LoyaltySettings((string request, string token, int timeout, Guid guid) tuple)
        {
            LoyaltySettingsResponse response = new ();

            return JsonConvert.SerializeObject( response );
        }

        /// <summary>
        /// Deserialization sits outside the try block, so an exception from FromJson reaches the
        /// caller instead of being turned into an error JSON.
        /// </summary>
        private string Checkin((string request, string token, int timeout, Guid guid) tuple)
        {
            var request = tuple.request.FromJson<CheckinRequest>();
            
            try {
                IOrder          order       = GetOrder              ( request.OrderId   );
                Clients.SailPlay.Models.UserData userData    = GetUserData           ( request            );
                
                if( userData is null )
                {
                    return Error<CheckinResponse>( "Не удалось получить информацию о клиенте." );
                }

                // When the operator has this very order open, edits go through
                // TryEditCurrentOrder, which supplies the order and an operation service bound to
                // that editing session. The result is captured through the closure; if the
                // callback never runs, response stays null and serializes as "null".
                if( order.Id == _openedOrderId )
                {
                    CheckinResponse response = null;
                    _operationService.TryEditCurrentOrder( (args) => response = CheckBillAndMakeCheckin( args.order, userData, MapCheckInTypeFromRequest(request), args.operationService ) );
                    return JsonConvert.SerializeObject( response );
                }
                else
                {
                    // An order not open on screen is changed directly through the injected
                    // operation service.
                    return JsonConvert.SerializeObject( CheckBillAndMakeCheckin( order, userData, MapCheckInTypeFromRequest(request), _operationService ) );
                }
            }
            catch (Exception e) {
                // Exception messages from GetOrder and GetUserData, such as an unknown order id or
                // a failed customer lookup, are returned as an error response with Error set to
                // true.
                return Error<CheckinResponse>(e.Message);
            }
        }

        /// <summary>
        /// Any screen other than an order edit screen clears the tracked id, so Checkin then takes
        /// the direct path.
        /// </summary>
        private void OnScreenChanged( IScreen screen )
        {
            if( screen is IOrderEditScreen orderEditScreen )
            {
                _openedOrderId = orderEditScreen.Order.Id;
            }
            else
            {
                _openedOrderId = Guid.Empty;
            }
            
        }

        /// <summary>
        /// Unlike Checkin and Payment, this returns null both when no calculation is available and
        /// on any exception; the exception is logged rather than sent back to the caller.
        /// </summary>
        private string LoyaltyStatus((string request, string token, int timeout, Guid guid) tuple)
        {
            try
            {
                var request = tuple.request.FromJson<LoyaltyStatusRequest>();
                
                IOrder order = GetOrder( request.OrderId );

                CalcData calc = _loyaltyService.GetCalc(order);

                if( calc is null )
                {
                    _logger.Information( "Calc был null, возврат по операции - null" );
                    return null;
                }

                // Discounts from the fresh calculation are written through the injected operation
                // service, not through an editing session, even when the order is open on screen.
                _discountService.UpdateDiscount( order, calc.Cart, _operationService );

                // Customer data comes from the order itself, so it reflects whoever an earlier
                // Checkin attached.
                var userData = _orderUserService.GetUserData(order);

                // Missing data is tolerated field by field. With no customer, the name fields are
                // null and Bonus is 0. With no cart, MaxToApply is 0 and Discount is null. With
                // positions discounted by 50 and 25, Discount is 75.
                LoyaltyStatusResponse response = new()
                {
                    Client = new ClientInfo ()
                    {
                        Name        = userData?.FirstName   ,
                        Surname     = userData?.LastName    ,
                        Birthday    = userData?.BirthDate   ,
                        Phone       = userData?.Phone
                    }                                       ,
                    Balance = new BalanceInfo()
                    {
                        Bonus           = userData?.Points?.Confirmed ?? decimal.Zero           ,
                        MaxToApply      = calc.Cart?.TotalDiscountPointsMaxForUser ?? decimal.Zero,
                        SmsConfirmation = false
                    }                                       ,
                    Discount        = calc.Cart?.Positions?.Sum(x => x.Discount)
                };

                // The custom settings make date values such as Birthday serialize as yyyy-MM-dd
                // and keep null fields present in the JSON.
                return JsonConvert.SerializeObject( response, _jsonSerializerSettings );
            }
            catch( Exception e )
            {
                _logger.Error( e, "При выполнении метода LoyaltyStatus произошла ошибка" );
                return null;
            }
        }

        /// <summary>
        /// As in Checkin, a malformed request fails in FromJson before the try block and is not
        /// converted into an error response.
        /// </summary>
        private string Payment((string request, string token, int timeout, Guid guid) tuple)
        {
            var request = tuple.request.FromJson<PaymentRequest>();
            try {
                // Only negative sums are rejected; a zero sum passes and still goes through both
                // loyalty calls below.
                if (request.Sum < 0)
                {
                    return Error<ErrorResponse>( "sum меньше 0" );
                }

                IOrder order = GetOrder(request.OrderId);
                
                // The requested sum is recorded as provisional points on the order before the
                // loyalty service adds or updates the order's payments.
                _loyaltyService.AddProvisionalPoints( request.Sum, order );
                _loyaltyService.AddOrUpdatePayments( order, _operationService );

                // A freshly created ErrorResponse, with Error and ErrorMessage left unset, is the
                // success reply.
                return JsonConvert.SerializeObject(new ErrorResponse());
            }
            catch (Exception e) {
                return Error<ErrorResponse>(e.Message);
            }
        }

        /// <summary>
        /// Wraps MakeCheckin for orders that already have a bill. The bill is cancelled, the
        /// customer is attached and discounts are recalculated, and then the bill is printed again.
        /// An order that had a bill before check-in therefore has one afterwards, with the new
        /// discounts.
        /// </summary>
        private CheckinResponse CheckBillAndMakeCheckin( IOrder                                 order       , 
                                                         Clients.SailPlay.Models.UserData       userData    , 
                                                         CheckInType                            checkinType ,
                                                         IOperationService                      operationService
                                                        )
        {
            if( order.Status == OrderStatus.Bill )
            {
                operationService.CancelBill( order, _credentials );
                // The order is read again after CancelBill so that MakeCheckin works on its
                // post-cancellation state rather than the instance captured earlier.
                order = operationService.GetOrderById( order.Id );

                CheckinResponse result = MakeCheckin( order, userData, checkinType, operationService );
                // Read once more so the reprinted bill includes the customer and discounts that
                // MakeCheckin just applied.
                order = operationService.GetOrderById( order.Id );
                operationService.PrintBillCheque( order, _credentials );

                return result;
            }
            else
            {
                return MakeCheckin( order, userData, checkinType, operationService );
            }
        }

        /// <summary>
        /// The order of steps matters here. The customer is attached first so GetCalc calculates
        /// for that customer, and the resulting cart (possibly null) then drives the discount
        /// update.
        /// </summary>
        private CheckinResponse MakeCheckin( IOrder                                 order       ,
                                             Clients.SailPlay.Models.UserData       userData    ,
                                             CheckInType                            checkinType ,
                                             IOperationService                      operationService
                                           )
        {
            _orderUserService.AddUser( order, userData, checkinType, operationService );
                                
            CalcData calc = _loyaltyService.GetCalc( order );

            _discountService.UpdateDiscount( order, calc?.Cart, operationService );
                                
            // The client and balance come from the looked-up userData, not from the order. A null
            // Points throws at this point, and Checkin's catch turns that into an error response.
            CheckinResponse response = new()
            {
                Client = new ClientInfo ()
                {
                    Name        = userData.FirstName        ,
                    Surname     = userData.LastName         ,
                    Birthday    = userData.BirthDate        ,
                    Phone       = userData.Phone            
                }                                           ,
                Balance = new BalanceInfo()
                {
                    Bonus           = userData.Points.Confirmed                                 ,
                    MaxToApply      = calc?.Cart?.TotalDiscountPointsMaxForUser ?? decimal.Zero ,
                    SmsConfirmation = false                                            
                }                                           ,
                Discount        = calc?.Cart?.Positions?.Sum(x => x.Discount)
            };

            return response;
        }

        /// <summary>
        /// Returns only orders that can still be changed. A missing order throws "not found", and
        /// any status declared after Bill in OrderStatus throws "unavailable". Bill itself and
        /// earlier statuses pass, which lets CheckBillAndMakeCheckin cancel an existing bill.
        /// </summary>
        private IOrder GetOrder(Guid orderId)
        {
            IOrder order = _operationService.TryGetOrderById(orderId);
            if (order == null)
            {
                throw new Exception($"Заказ {orderId} не найден.");
            }

            if ( order.Status > OrderStatus.Bill )
            {
                throw new Exception($"Заказ {orderId} недоступен, закрыт, либо удалён.");
            }

            return order;
        }

        /// <summary>
        /// A Phone request is looked up by phone number and a Card request by card number; any
        /// other identifier type throws. A null result or any status other than Ok also throws, so
        /// callers never receive null from here.
        /// </summary>
        private Clients.SailPlay.Models.UserData GetUserData( CheckinRequest request )
        {
            Clients.SailPlay.Models.UserData userData;
            if ( request.Type is CheckinIdentifierType.Phone )
            {
                userData = _userService.GetUserDataByPhone( request.Number, 10, 1 );
            }
            else if ( request.Type is CheckinIdentifierType.Card )
            {
                userData = _userService.GetUserData(request.Number, 10, 1);
            }
            else
            {
                throw new Exception($"Неизвестный тип Number {request.Type}.");
            }

            if( userData?.Status != Clients.SailPlay.Enums.ResponceStatus.Ok )
            {
                throw new Exception($"Не удалось получить данные от SailPlay по пользователю {request.Number}.");
            }

            return userData;
        }

        /// <summary>
        /// Card maps to Card and Phone maps to Phone; anything else becomes Unknown. Checkin calls
        /// GetUserData first, which throws on other types, so Unknown does not arise there.
        /// </summary>
        CheckInType MapCheckInTypeFromRequest( CheckinRequest request )
        {
            return request.Type switch
            {
                CheckinIdentifierType.Card  => CheckInType.Card     ,
                CheckinIdentifierType.Phone => CheckInType.Phone    , 
                _                           => CheckInType.Unknown
            };
        }

        /// <summary>
        /// T must derive from ErrorResponse and have a parameterless constructor, so
        /// CheckinResponse and plain ErrorResponse share the Error and ErrorMessage fields. The
        /// result is serialized with default settings, not the date format used by LoyaltyStatus.
        /// </summary>
        private string Error<T>(string errorMessage) where T : ErrorResponse, new()
        {
            T errorResponse = new();
            errorResponse.Error = true;
            errorResponse.ErrorMessage = errorMessage;
            return JsonConvert.SerializeObject(errorResponse);
        }

        /// <summary>
        /// Disposing removes the screen subscription and unregisters all four operations, so the
        /// host can no longer route requests to this instance.
        /// </summary>
        public void Dispose()
        {
            _screenChangedSubscription?.Dispose();
            _checkinSubscription?.Dispose();
            _loyaltyStatusSubscription?.Dispose();
            _paymentSubscription?.Dispose();
            _loyaltySettingsSubscription?.Dispose();
        }
    }

}
