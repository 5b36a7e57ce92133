/*
 * JSON model of the loyalty state shown to a guest: promotions, greeting images, recommendations,
 * point balances and the points earned for an order, flags for earning and spending bonuses, and
 * product ids to ignore. Each member is bound to a camelCase key through JsonProperty.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Plugin.App.Models.GuestScreen
{
    public class LoyaltyData
    {
        /// <summary>
        /// Promotions is a public field, not a property, and Newtonsoft.Json still reads and writes
        /// it under this key. If the key is absent, the list stays null.
        /// </summary>
        [JsonProperty("promotions")]
        public List<Promotion> Promotions;
        [JsonProperty("greetingPromoImages")]
        public List<string> GreetingPromoImages;
        [JsonProperty("recommendations")]
        public List<Recomendation> Recomendations { get; set; }
        [JsonProperty("clientPointsTotal")]
        public int ClientPointsTotal { get; set; }
        [JsonProperty("clientPointsAvailable")]
        public int ClientPointsAvailable { get; set; }
        [JsonProperty("externalLoyaltyBonusSpent")]
        public decimal ExternalLoyaltyBonusSpent { get; set; }
        [JsonProperty("orderPointsEarned")]
        public int OrderPointsEarned { get; set; }
        [JsonProperty("promotionsApplied")]
        public int PromotionsApplied { get; set; }
        [JsonProperty("promotionsAppliedNames")]
        public List<string> PromotionsAppliedNames { get; set; }
        [JsonProperty("loyaltyEnabled")]
        public bool LoyaltyEnabled { get; set; }
        [JsonProperty("bonusSpendEnabled")]
        public bool BonusSpendEnabled { get; set; }
       [JsonProperty("bonusEarnEnabled")]
        public bool BonusEarnEnabled { get; set; }
        /// <summary>
        /// A decimal amount serialized under the key "exceptedDiscount", spelled exactly that way.
        /// </summary>
        [JsonProperty("exceptedDiscount")]
        public decimal ExceptedDiscount { get; set; }
        [JsonProperty("ignoredProductsIds")]
        public List<Guid> IgnoredProductsIds { get; set; }
    }
}
