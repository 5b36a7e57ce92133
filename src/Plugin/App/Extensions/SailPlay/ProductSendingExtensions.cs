/*
 * Maps menu products and product groups to the names and SKUs sent to the loyalty service, and
 * selects the ones that belong to the host terminal group's restaurant sections. The name and SKU
 * pairs switch together on SendingById. The host-restaurant filters ask the operation service for
 * the host group's sections and then for each product's menu sections.
 */
using Plugin.App.Models;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Organization.Sections;
using System.Collections.Generic;
using System.Linq;

namespace Plugin.App.Extensions.SailPlay {
    public static class ProductSendingExtensions {
        /// <summary>
        /// With SendingById set, the name is prefixed with the bracketed brand; for example, brand
        /// "B" and name "Tea" give "[B] Tea". Otherwise the plain name is used.
        /// </summary>
        public static string GetSailPlayProductName(this IProduct product, ProductSendSettings sendSettings)
            => !sendSettings.SendingById ? product.Name : $"[{sendSettings.Brand}] {product.Name}";

        /// <summary>
        /// The SKU is the product's Guid text when sending by id, otherwise its Number.
        /// </summary>
        public static string GetSailPlayProductSku(this IProduct product, bool sendingById)
            => !sendingById ? product.Number : product.Id.ToString();

        public static string GetSailPlayProductGroupName(this IProductGroup productGroup, ProductSendSettings sendSettings)
            => !sendSettings.SendingById ? productGroup.Name : $"[{sendSettings.Brand}] {productGroup.Name}";

        public static string GetSailPlayProductGroupSku(this IProductGroup productGroup, bool sendingById)
            => !sendingById ? productGroup.Number : productGroup.Id.ToString();

        public static IReadOnlyList<IProduct> GetProductsByHostRestraunt(this IOperationService operationService) {
            var hostPosGroup = operationService.GetHostTerminalsGroup();
            // The sections go into a HashSet so that each product's section check is a hash
            // lookup.
            var sections = new HashSet<IRestaurantSection>(operationService.GetTerminalsGroupRestaurantSections(hostPosGroup));

            var allProducts = operationService.GetAllProducts();

            var filteredProducts = new List<IProduct>();
            foreach (var product in allProducts) {
                // A product with null sections is skipped; it is kept when any of its menu
                // sections is one of the host sections.
                var productSections = operationService.GetIncludedInMenuSectionsByProduct(product);
                if (productSections != null && ContainsAny(productSections, sections))
                    filteredProducts.Add(product);
            }

            return filteredProducts;
        }

        private static bool ContainsAny(IEnumerable<IRestaurantSection> source, HashSet<IRestaurantSection> set) {
            foreach (var section in source) {
                if (set.Contains(section))
                    return true;
            }

            return false;
        }

        public static IReadOnlyList<IProductGroup> GetProductGroupsByHostRestaurant(this IOperationService operationService) {
            var sections = operationService.GetTerminalsGroupRestaurantSections(operationService.GetHostTerminalsGroup());
            // Where is lazy, so the recursive filter runs when ToList enumerates the groups.
            var productGroups = operationService.GetProductGroups().Where(x => FilterProductGroupsBySections(x, sections, operationService));

            if (productGroups == null) {
                return null;
            }

            return productGroups.ToList();
        }

        /// <summary>
        /// A group passes if any direct child product is in a host section, or if any child group
        /// passes under this same rule, recursively. Child products come from the group fetched
        /// again by id, while child groups come from the group passed in.
        /// </summary>
        private static bool FilterProductGroupsBySections(IProductGroup productGroup, IReadOnlyList<IRestaurantSection> sections, IOperationService operationService) {
            var currentProductGroup = operationService.GetProductGroupById(productGroup.Id);
            var isProductGroupContainsInSection = currentProductGroup.TryGetChildProducts()?.Any(p =>
                operationService.GetIncludedInMenuSectionsByProduct(p)?.Intersect(sections)?.Any() == true) == true;
            var subProductGroups = productGroup.GetChildGroups()
                .Where(x => FilterProductGroupsBySections(x, sections, operationService)).ToList();
            return isProductGroupContainsInSection || subProductGroups.Any();
        }
    }
}
