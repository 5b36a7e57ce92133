/*
 * Turns order items into line rows for the loyalty service. GetProducts flattens each root item
 * into rows: plain products with their modifiers, services, and both components of compound dishes
 * with their modifiers. Each row gets an integer id built from the item's Guid, and a parent id
 * that links modifiers and components to their owner. Discounts come from a caller-supplied map
 * keyed by item Guid. GetCart drops deleted items, runs GetProducts and keys the result by row id.
 */
using Clients.SailPlay.Extensions;
using Plugin.App.Models;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Plugin.App.Extensions.SailPlay {
    public static class OrderCartExtensions {
        /// <summary>
        /// Each cart price is ResultSum plus the looked-up discount, so a ResultSum of 90 with a
        /// discount of 10 is sent as 100; the Discount field itself is not copied. ToDictionary
        /// throws ArgumentException if two rows end up with the same derived Id.
        /// </summary>
        public static Dictionary<int, Clients.SailPlay.Models.Product> GetCart(this IEnumerable<IOrderRootItem> orderRootItems, ProductSendSettings sendSettings, IReadOnlyDictionary<Guid, decimal> itemsDiscounts)
            => orderRootItems.Where(item => !item.Deleted).GetProducts(sendSettings, itemsDiscounts).ToDictionary(item => item.Id,
                item => new Clients.SailPlay.Models.Product {
                    Sku = item.Sku,
                    Name = item.Name,
                    Quantity = item.Quantity,
                    Price = item.Price + item.Discount,
                    IsModifer = item.IsModifer,
                    ParentPositionNum = item.ParentPositionNum
                });

        /// <summary>
        /// A missing discount map is treated as empty, so every row then gets a zero discount. Item
        /// types other than product, service and compound add no rows.
        /// </summary>
        public static IEnumerable<Clients.SailPlay.Models.Product> GetProducts(this IEnumerable<IOrderRootItem> orderRootItems, ProductSendSettings sendSettings, IReadOnlyDictionary<Guid, decimal> itemsDiscounts = null) {
            if (itemsDiscounts == null) {
                itemsDiscounts = new Dictionary<Guid, decimal>();
            }

            // ToArray runs the projection at once, so product names, SKUs and discounts are read
            // at call time, not when the result is enumerated.
            return orderRootItems.SelectMany(item => {
                var result = new List<Clients.SailPlay.Models.Product>();

                // Обработка Товара (IOrderProductItem)
                if (item is IOrderProductItem productItem) {
                    // When Product is null, the null-conditional calls leave Name and Sku null
                    // instead of throwing.
                    result.Add(new Clients.SailPlay.Models.Product() {
                        Id = productItem.GetSailPlayId(),
                        Name = productItem.Product?.GetSailPlayProductName(sendSettings),
                        Sku = productItem.Product?.GetSailPlayProductSku(sendSettings.SendingById),
                        Quantity = productItem.Amount,
                        Price = productItem.ResultSum,
                        Discount = itemsDiscounts.TryGetValue(productItem.Id, out var discount) ? discount : decimal.Zero
                    });

                    // A modifier's Id mixes its Guid with the product item's Guid, while its
                    // ParentPositionNum is the product row's own Id, which links it back to the
                    // row above.
                    var modifiers = productItem.AssignedModifiers;
                    if (modifiers != null) {
                        modifiers.ToList().ForEach(modifier => {
                            result.Add(new Clients.SailPlay.Models.Product() {
                                Id = modifier.GetSailPlayId(productItem.Id),
                                Name = modifier.Product?.GetSailPlayProductName(sendSettings),
                                Sku = modifier.Product?.GetSailPlayProductSku(sendSettings.SendingById),
                                Quantity = modifier.Amount,
                                Price = modifier.ResultSum,
                                IsModifer = true,
                                ParentPositionNum = productItem.GetSailPlayId(),
                                Discount = itemsDiscounts.TryGetValue(modifier.Id, out var modifierDiscount) ? modifierDiscount : decimal.Zero
                            });
                        });
                    }
                }
                // Обработка Услуги (IOrderServiceItem)
                else if (item is IOrderServiceItem serviceItem) {
                    // Services are always sent with quantity 1, whatever the order holds.
                    result.Add(new Clients.SailPlay.Models.Product() {
                        Id = serviceItem.GetSailPlayId(),
                        Name = serviceItem.Service?.GetSailPlayProductName(sendSettings),
                        Sku = serviceItem.Service?.GetSailPlayProductSku(sendSettings.SendingById),
                        Quantity = 1,
                        Price = serviceItem.ResultSum,
                        Discount = itemsDiscounts.TryGetValue(serviceItem.Id, out var discount) ? discount : decimal.Zero
                    });
                }
                // Обработка составного блюда (IOrderCompoundItem)
                else if (item is IOrderCompoundItem compoundItem) {
                    // No row is emitted for the compound item itself. Its Abs id shows up only as
                    // ParentPositionNum of its components and common modifiers, and each component
                    // takes the compound's Amount as its quantity.
                    if (compoundItem.PrimaryComponent != null) {
                        result.Add(new Clients.SailPlay.Models.Product() {
                            Id = compoundItem.PrimaryComponent.GetSailPlayId(compoundItem.Id),
                            Name = compoundItem.PrimaryComponent.Product?.GetSailPlayProductName(sendSettings),
                            Sku = compoundItem.PrimaryComponent.Product?.GetSailPlayProductSku(sendSettings.SendingById),
                            Quantity = compoundItem.Amount,
                            Price = compoundItem.PrimaryComponent.ResultSum,
                            IsModifer = false,
                            ParentPositionNum = compoundItem.GetSailPlayId(),
                            Discount = itemsDiscounts.TryGetValue(compoundItem.PrimaryComponent.Id, out var discount) ? discount : decimal.Zero
                        });

                        // These modifiers build their Id from the compound's Guid but point their
                        // parent at the component row. That way a modifier of the primary
                        // component is kept apart from one of the secondary component.
                        var modifiers = compoundItem.PrimaryComponent.Modifiers;
                        if (modifiers != null) {
                            modifiers.ToList().ForEach(modifier => {
                                result.Add(new Clients.SailPlay.Models.Product() {
                                    Id = modifier.GetSailPlayId(compoundItem.Id),
                                    Name = modifier.Product?.GetSailPlayProductName(sendSettings),
                                    Sku = modifier.Product?.GetSailPlayProductSku(sendSettings.SendingById),
                                    Quantity = modifier.Amount,
                                    Price = modifier.ResultSum,
                                    IsModifer = true,
                                    ParentPositionNum = compoundItem.PrimaryComponent.GetSailPlayId(compoundItem.Id),
                                    Discount = itemsDiscounts.TryGetValue(modifier.Id, out var modifierDiscount) ? modifierDiscount : decimal.Zero
                                });
                            });
                        }
                    }

                    // The secondary component follows the same rules as the primary one, so a
                    // compound dish can yield up to two component rows, each with its own
                    // modifiers.
                    if (compoundItem.SecondaryComponent != null) {
                        result.Add(new Clients.SailPlay.Models.Product() {
                            Id = compoundItem.SecondaryComponent.GetSailPlayId(compoundItem.Id),
                            Name = compoundItem.SecondaryComponent.Product?.GetSailPlayProductName(sendSettings),
                            Sku = compoundItem.SecondaryComponent.Product?.GetSailPlayProductSku(sendSettings.SendingById),
                            Quantity = compoundItem.Amount,
                            Price = compoundItem.SecondaryComponent.ResultSum,
                            IsModifer = false,
                            ParentPositionNum = compoundItem.GetSailPlayId(),
                            Discount = itemsDiscounts.TryGetValue(compoundItem.SecondaryComponent.Id, out var discount) ? discount : decimal.Zero
                        });

                        var modifiers = compoundItem.SecondaryComponent.Modifiers;
                        if (modifiers != null) {
                            modifiers.ToList().ForEach(modifier => {
                                result.Add(new Clients.SailPlay.Models.Product() {
                                    Id = modifier.GetSailPlayId(compoundItem.Id),
                                    Name = modifier.Product?.GetSailPlayProductName(sendSettings),
                                    Sku = modifier.Product?.GetSailPlayProductSku(sendSettings.SendingById),
                                    Quantity = modifier.Amount,
                                    Price = modifier.ResultSum,
                                    IsModifer = true,
                                    ParentPositionNum = compoundItem.SecondaryComponent.GetSailPlayId(compoundItem.Id),
                                    Discount = itemsDiscounts.TryGetValue(modifier.Id, out var modifierDiscount) ? modifierDiscount : decimal.Zero
                                });
                            });
                        }
                    }

                    // Common modifiers belong to the whole compound dish, so their parent is the
                    // compound id rather than either component.
                    var commonModifiers = compoundItem.CommonModifiers;
                    if (commonModifiers != null) {
                        commonModifiers.ToList().ForEach(modifier => {
                            result.Add(new Clients.SailPlay.Models.Product() {
                                Id = modifier.GetSailPlayId(compoundItem.Id),
                                Name = modifier.Product?.GetSailPlayProductName(sendSettings),
                                Sku = modifier.Product?.GetSailPlayProductSku(sendSettings.SendingById),
                                Quantity = modifier.Amount,
                                Price = modifier.ResultSum,
                                IsModifer = true,
                                ParentPositionNum = compoundItem.GetSailPlayId(),
                                Discount = itemsDiscounts.TryGetValue(modifier.Id, out var modifierDiscount) ? modifierDiscount : decimal.Zero
                            });
                        });
                    }
                }
                // An empty list here adds nothing to the flattened sequence.
                return result;
            }).ToArray();
        }

        /// <summary>
        /// Unlike the compound and child ids, this one is not passed through Math.Abs, so it may be
        /// negative.
        /// </summary>
        public static int GetSailPlayId(this IOrderProductItem item) => item.Id.ToInt32();

        public static int GetSailPlayId(this IOrderServiceItem item) => item.Id.ToInt32();

        /// <summary>
        /// Private, since it is used only as a parent reference and never as a row Id.
        /// </summary>
        private static int GetSailPlayId(this IOrderCompoundItem item) => Math.Abs(item.Id.ToInt32());

        /// <summary>
        /// The id is the absolute sum of both Guids' integer forms. For example, integer forms of
        /// 10 and -25 give Abs(-15) = 15. Math.Abs throws OverflowException if the sum equals
        /// int.MinValue.
        /// </summary>
        public static int GetSailPlayId(this IOrderCompoundItemComponent componentItem, Guid compoundItemId) => Math.Abs(compoundItemId.ToInt32() + componentItem.Id.ToInt32());

        /// <summary>
        /// Same scheme as component ids: the parent's integer form plus the modifier's, made
        /// non-negative.
        /// </summary>
        public static int GetSailPlayId(this IOrderModifierItem modifierItem, Guid parentItemId) => Math.Abs(parentItemId.ToInt32() + modifierItem.Id.ToInt32());
    }
}
