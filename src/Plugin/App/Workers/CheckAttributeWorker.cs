/*
 * Makes sure the purchase attributes "is_order_split" and "child_orders" exist through the
 * purchase client, and creates any that are missing. The constructor fills the list of required
 * names and starts the worker with a one-day period. Each Elapsed call waits until a purchase
 * client is present, fetches the existing attributes once and checks every required name against
 * that single response. Creation results are only logged, so an attribute whose creation failed is
 * still missing and is tried again on the next run.
 */
using Awesome.Worker.Base;
using Clients.SailPlay.Interfaces;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using RestSharp;

namespace Plugin.App.Workers
{
    /// <summary>
    /// Инициализирующий воркер, проверяющий наличие атрибутов, необходимых для корректной работы плагина.
    /// Если какой либо из атрибутов отсутствует, то воркер выполнит создание данного атрибута.
    /// </summary>
    [Plugin.Sdk.Attributes.Precreation]
    public class CheckAttributeWorker : BaseWorker
    {
        private readonly IPurchaseClient _purchaseClient;
        private readonly ILogger _logger;
        /// <summary>
        /// Required attribute aliases. They are matched against existing aliases ignoring case and
        /// by substring.
        /// </summary>
        private readonly List<string> _purchaseAttributes;

        /// <inheritdoc />
        /// <param name="logger"></param>
        /// <param name="purchaseClient"></param>
        public CheckAttributeWorker(
            ILogger logger,
            IPurchaseClient purchaseClient)
            : base(nameof(CheckAttributeWorker), TimeSpan.FromDays(1), logger)
        {
            _purchaseClient = purchaseClient;
            _logger = logger;
            _purchaseAttributes = new List<string> { "is_order_split", "child_orders" };
            // Start is called last, so every field is already assigned when the worker begins.
            Start();
        }

        /// <inheritdoc />
        public override void Elapsed()
        {
            while (_purchaseClient == null)
            {
                Thread.Sleep(TimeSpan.FromSeconds(2));
            }
            CheckPurchaseAttribute();
        }

        private void CheckPurchaseAttribute()
        {
            var response = _purchaseClient?.GetPurchaseAttribute();
            // A failed or null response ends the check with nothing created or logged until the
            // next run.
            if (response?.IsSuccessStatusCode == true)
            {
                foreach (var attribute in _purchaseAttributes)
                {
                    _logger?.Information($"Checking attribute {attribute}");
                    // Substring match ignoring case: an existing alias such as
                    // "Is_Order_Split_Old" counts as present for "is_order_split", so no attribute
                    // is created for it.
                    var containAttribute = response.Data.Attributes.Any(q => q.Alias.ToLower().Contains(attribute.ToLower()));
                    if (!containAttribute)
                    {
                        var createResponse = _purchaseClient.CreatePurchaseAttribute(attribute);
                        if (createResponse.IsSuccessStatusCode)
                        {
                            _logger?.Information("[Success] Create purchase attribute: {@0}", createResponse.Data);
                        }
                        else
                        {
                            _logger?.Error(createResponse?.ErrorException, "[Error] Create purchase attribute in error: {0}", createResponse?.ErrorException?.Message);
                        }
                    }
                }
            }
        }
    }
}
