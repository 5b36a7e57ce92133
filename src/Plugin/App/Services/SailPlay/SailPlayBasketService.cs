/*
 * Pushes the host restaurant's product groups and products to the loyalty basket API as categories
 * and products. SendNomenclature refreshes the cached brand, reads the send settings and walks the
 * group tree level by level. It sends the categories of every level first, then the active
 * products of each level, with each level's items sent in parallel up to a bounded degree.
 * Parentless products follow in a final parallel pass. Each item's fingerprint is compared with
 * one kept in the local cache per store department and SKU; an unchanged item is skipped,
 * otherwise it is added, or edited when the add reports it already exists. Outcomes are counted in
 * a per-run metrics object that is logged once at the end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Clients.SailPlay.Enums;
using Clients.SailPlay.Interfaces;
using Clients.SailPlay.Models.Department;
using Plugin.App.Extensions.SailPlay;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using RestSharp;
using Serilog;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Plugin.App.Models.Configs;

namespace Plugin.App.Services.SailPlay;

public sealed class SailPlayBasketService : ISailPlayBasketService
{
    private readonly IOperationService _operationService;
    private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;
    private readonly ILocalCacheService _localCache;
    private readonly IBasketClient _basketClient;
    private readonly ILogger _logger;
    /// <summary>
    /// Serializes whole runs of SendNomenclature. The brand refresh and settings read happen before
    /// this lock, so a waiting caller has already done them.
    /// </summary>
    private readonly object _sendNomenclatureLock = new();
    /// <summary>
    /// Guards each single fingerprint Get or Insert on the local cache while parallel workers call
    /// them; it does not span the check, the HTTP call and the write together.
    /// </summary>
    private readonly object _basketFingerprintCacheLock = new();

    /// <summary>
    /// Joins the fingerprint fields so that, for example, ("ab", "c") and ("a", "bc") produce
    /// different fingerprints, as long as the separator never appears inside a name or SKU.
    /// </summary>
    private const string BasketFingerprintSeparator = "\u001e";

    public SailPlayBasketService(
        RemoteConfigurationService<SailPlayPluginConfig> configurationService,
        ILocalCacheService localCache,
        IOperationService operationService,
        IBasketClient basketClient,
        ILogger logger)
    {
        _configurationService = configurationService;
        _localCache = localCache;
        _operationService = operationService;
        _basketClient = basketClient;
        _logger = logger;
    }

    /// <summary>
    /// SendingById is read from the remote configuration on every call. Brand is the value
    /// UpdateBrandName stored under "brand-key", or an empty string if nothing has been stored yet.
    /// </summary>
    public ProductSendSettings GetSendingSettings()
    {
        return new ProductSendSettings
        {
            SendingById = _configurationService.Get().SendNomenclatureById,
            Brand = _localCache.Get<string>("brand-key") ?? string.Empty
        };
    }

    /// <summary>
    /// Looks up the department whose Id equals the configured StoreDepartmentId and reads its
    /// "brand" attribute. Only a non-blank value is cached, so any failed lookup leaves the
    /// previously cached brand in place.
    /// </summary>
    public void UpdateBrandName()
    {
        var departments = _basketClient.GetDepartments();
        // Matches only a non-null response whose Data is non-null and has status Ok.
        if (departments is
            {
                Data.Status: ResponceStatus.Ok
            })
        {
            // The null-conditional chain yields null if the department list, the matching
            // department, its attributes or the brand attribute is missing. Each of these cases
            // takes the error branch below.
            string? brandName = departments.Data.Departments?.FirstOrDefault(x => x.Id == _configurationService.Get().FirstSailPlayAccount.StoreDepartmentId)?.Attributes?.FirstOrDefault(x => x.AttributeName == "brand")?.AttributeValue;
            if (!string.IsNullOrWhiteSpace(brandName))
            {
                _localCache.Insert("brand-key", brandName);
            }
            else
            {
                _logger.WithoutSentry().Error("Не удалось найти значение атрибута [brand] для текущего Store Department Id");
            }
        }
        else
        {
            _logger.WithoutSentry().Error("Не удалось получить значение атрибута [brand]");
        }
        return;
    }

    /// <summary>
    /// Отправка номенклатуры SailPlay по API: сначала категории всего дерева по уровням (параллельно внутри уровня),
    /// затем только продукты с родителем (в тех же уровнях). Корни без <c>Parent</c> с товарами — отдельный параллельный проход по продуктам.
    /// Одновременный второй запуск из другого потока дожидается завершения предыдущего (<c>lock</c>).
    /// </summary>
    public void SendNomenclature()
    {
        // Runs before GetSendingSettings so that the settings carry the freshly cached brand.
        UpdateBrandName();
        ProductSendSettings sendSettings = GetSendingSettings();
        int parallelism = GetNomenclatureMaxParallelism();
        var metrics = new NomenclatureSyncMetrics();
        var sw = Stopwatch.StartNew();

        lock (_sendNomenclatureLock)
        {
            try
            {
                _logger.WithoutSentry().Information(
                    "SailPlay basket: старт синхронизации номенклатуры (параллелизм {Parallelism}, SendById={SendById})",
                    parallelism,
                    sendSettings.SendingById);

                // Only top-level groups are taken here; deeper groups are reached through child
                // links in SendProductGroupTreeByLevels.
                var rootGroups = _operationService
                    .GetProductGroupsByHostRestaurant()
                    .Where(item => item.TryGetParent() == null)
                    .ToList();

                SendProductGroupTreeByLevels(rootGroups, sendSettings, parallelism, metrics);

                // Unlike grouped products, these are not filtered by IsActive. The query is lazy
                // and is enumerated inside SendUngroupedProducts.
                var rootProducts = _operationService
                    .GetProductsByHostRestraunt()
                    .Where(item => item.TryGetParent() == null);

                SendUngroupedProducts(rootProducts, sendSettings, parallelism, metrics);
            }
            catch (Exception e)
            {
                _logger.Error(e, "Ошибка при отправке номенклатуры");
                // Rethrows after logging. The finally block still writes the metrics summary with
                // whatever counts were reached.
                throw;
            }
            finally
            {
                sw.Stop();
                metrics.LogSummary(_logger, sw.ElapsedMilliseconds);
            }
        }
    }

    /// <summary>
    /// A non-positive setting falls back to the processor count, clamped to the range 1 to 8; any
    /// positive setting is capped at 32. For example, 0 on 4 cores gives 4, 0 on 16 cores gives 8,
    /// 6 gives 6 and 50 gives 32.
    /// </summary>
    private int GetNomenclatureMaxParallelism()
    {
        int configured = _configurationService.Get().NomenclatureSyncMaxParallelism;
        if (configured <= 0)
        {
            return Math.Min(8, Math.Max(1, Environment.ProcessorCount));
        }

        return Math.Min(configured, 32);
    }

    /// <summary>
    /// Makes two breadth-first passes over the same tree. The first sends categories; because
    /// Parallel.ForEach returns only after the whole level is done, every parent category is
    /// attempted before its children. The second pass restarts from the roots and sends each
    /// level's active products. A failed item is counted and logged but does not stop its level,
    /// and children of a failed group are still sent.
    /// </summary>
    private void SendProductGroupTreeByLevels(
        IReadOnlyList<IProductGroup> initialLevel,
        ProductSendSettings sendSettings,
        int maxParallelism,
        NomenclatureSyncMetrics metrics)
    {
        var parallelOptions = new ParallelOptions { MaxDegreeOfParallelism = maxParallelism };
        var currentLevel = initialLevel.ToList();

        while (currentLevel.Count > 0)
        {
            try
            {
                // Each item's exception is caught inside the loop body, so one failing group does
                // not cancel the rest of the level. The outer AggregateException handler is
                // reached only if the inner handler itself throws.
                Parallel.ForEach(currentLevel, parallelOptions, group =>
                {
                    try
                    {
                        SendProductGroupCategory(group, sendSettings, metrics);
                    }
                    catch (Exception e)
                    {
                        metrics.CategoryFailed();
                        _logger.Error(e, "Ошибка при отправке группы {GroupId}:{GroupName}", group.Id, group.Name);
                    }
                });
            }
            catch (AggregateException ae)
            {
                _logger.Error(ae, "Ошибки при параллельной отправке категорий уровня");
                foreach (Exception inner in ae.InnerExceptions)
                {
                    _logger.Error(inner, "Внутренняя ошибка при отправке категорий");
                }
            }

            // The loop ends when the current level has no child groups.
            currentLevel = CollectChildGroupsForNextLevel(currentLevel);
        }

        // Restarts from the roots so that products are sent only after the category pass has
        // finished for the whole tree.
        currentLevel = initialLevel.ToList();
        while (currentLevel.Count > 0)
        {
            var productsOnLevel = new List<IProduct>();
            foreach (IProductGroup group in currentLevel)
            {
                // A null result means the group returned no product list; only active products are
                // sent.
                IEnumerable<IProduct>? children = group.TryGetChildProducts()?.Where(item => item.IsActive);
                if (children == null)
                {
                    continue;
                }

                foreach (IProduct product in children)
                {
                    productsOnLevel.Add(product);
                }
            }

            if (productsOnLevel.Count > 0)
            {
                try
                {
                    Parallel.ForEach(productsOnLevel, parallelOptions, product =>
                    {
                        try
                        {
                            SendProduct(product, sendSettings, metrics, ProductMetricScope.InGroup);
                        }
                        catch (Exception e)
                        {
                            metrics.ProductInGroupFailed();
                            _logger.Error(e, "Ошибка при отправке продукта {ProductId}:{ProductName}", product.Id, product.Name);
                        }
                    });
                }
                catch (AggregateException ae)
                {
                    _logger.Error(ae, "Ошибки при параллельной отправке продуктов уровня");
                    foreach (Exception inner in ae.InnerExceptions)
                    {
                        _logger.Error(inner, "Внутренняя ошибка при отправке продуктов");
                    }
                }
            }

            currentLevel = CollectChildGroupsForNextLevel(currentLevel);
        }
    }

    /// <summary>
    /// Flattens the child groups of every group in the current level, in order, skipping groups
    /// whose child list is null. An empty result ends the caller's loop.
    /// </summary>
    private static List<IProductGroup> CollectChildGroupsForNextLevel(IReadOnlyList<IProductGroup> currentLevel)
    {
        var next = new List<IProductGroup>();
        foreach (IProductGroup group in currentLevel)
        {
            IEnumerable<IProductGroup>? children = group.TryGetChildGroups();
            if (children == null)
            {
                continue;
            }

            foreach (IProductGroup child in children)
            {
                next.Add(child);
            }
        }

        return next;
    }

    /// <summary>
    /// Sends parentless products in parallel and counts them under the Ungrouped scope. Per-item
    /// failures are caught inside the body, just as in the level passes.
    /// </summary>
    private void SendUngroupedProducts(
        IEnumerable<IProduct> products,
        ProductSendSettings sendSettings,
        int maxParallelism,
        NomenclatureSyncMetrics metrics)
    {
        var parallelOptions = new ParallelOptions { MaxDegreeOfParallelism = maxParallelism };
        try
        {
            Parallel.ForEach(products, parallelOptions, product =>
            {
                try
                {
                    SendProduct(product, sendSettings, metrics, ProductMetricScope.Ungrouped);
                }
                catch (Exception e)
                {
                    metrics.ProductUngroupedFailed();
                    _logger.Error(e, "Ошибка при отправке продукта {ProductId}:{ProductName}", product.Id, product.Name);
                }
            });
        }
        catch (AggregateException ae)
        {
            _logger.Error(ae, "Ошибки при параллельной отправке продуктов");
            foreach (Exception inner in ae.InnerExceptions)
            {
                _logger.Error(inner, "Внутренняя ошибка при отправке продуктов");
            }
        }
    }

    /// <summary>
    /// Builds the category's name, SKU and parent SKU, where the parent SKU is null for a root
    /// group. It skips the category if the cached fingerprint matches; otherwise it adds it and
    /// records the fingerprint only when the final response is not an error, so failed categories
    /// are retried on the next run.
    /// </summary>
    private void SendProductGroupCategory(
        IProductGroup group,
        ProductSendSettings sendSettings,
        NomenclatureSyncMetrics metrics)
    {
        try
        {
            string name = group.GetSailPlayProductGroupName(sendSettings);
            string sku = group.GetSailPlayProductGroupSku(sendSettings.SendingById);
            string? parentSku = group.TryGetParent()?.GetSailPlayProductGroupSku(sendSettings.SendingById);

            if (TrySkipUnchangedBasketCategory(name, sku, parentSku))
            {
                metrics.CategoryCacheSkipped();
                return;
            }

            RestResponse rest = _basketClient.AddCategory(name, sku, parentSku);

            // If the add response body contains "already exist", the category is edited instead,
            // and rest is reassigned to the edit response. A failed edit therefore falls into the
            // next branch and is counted as an HTTP error. When the phrase is absent, the add
            // response itself is judged.
            if (rest?.Content != null && rest.Content.IndexOf("already exist", StringComparison.OrdinalIgnoreCase) >= 0
                && !IsSailPlayBasketErrorResponse(rest = _basketClient.EditCategory(name, sku, parentSku)))
            {
                RememberBasketCategory(name, sku, parentSku);
                metrics.CategorySynced();
            }
            else if (IsSailPlayBasketErrorResponse(rest))
            {
                metrics.CategoryHttpError();
            }
            else
            {
                // The add succeeded without a conflict.
                RememberBasketCategory(name, sku, parentSku);
                metrics.CategorySynced();
            }
        }
        catch (Exception e)
        {
            _logger.Error(e, "Ошибка при отправке группы {GroupId}:{GroupName}", group.Id, group.Name);
            // Rethrows so the parallel loop's handler also counts CategoryFailed; the error is
            // therefore logged twice.
            throw;
        }
    }

    /// <summary>
    /// Uses the same skip, add, then edit-on-conflict flow as SendProductGroupCategory. The scope
    /// only selects which set of product counters is incremented.
    /// </summary>
    private void SendProduct(
        IProduct product,
        ProductSendSettings sendSettings,
        NomenclatureSyncMetrics metrics,
        ProductMetricScope scope)
    {
        try
        {
            string name = product.GetSailPlayProductName(sendSettings);
            string sku = product.GetSailPlayProductSku(sendSettings.SendingById);
            // Null for products without a parent group, which are sent without a category.
            string? categorySku = product.TryGetParent()?.GetSailPlayProductGroupSku(sendSettings.SendingById);

            if (TrySkipUnchangedBasketProduct(name, sku, categorySku))
            {
                if (scope == ProductMetricScope.InGroup)
                {
                    metrics.ProductInGroupCacheSkipped();
                }
                else
                {
                    metrics.ProductUngroupedCacheSkipped();
                }

                return;
            }

            RestResponse rest = _basketClient.AddProduct(name, sku, categorySku);

            if (rest?.Content != null && rest.Content.IndexOf("already exist", StringComparison.OrdinalIgnoreCase) >= 0
                && !IsSailPlayBasketErrorResponse(rest = _basketClient.EditProduct(name, sku, categorySku)))
            {
                RememberBasketProduct(name, sku, categorySku);
                if (scope == ProductMetricScope.InGroup)
                {
                    metrics.ProductInGroupSynced();
                }
                else
                {
                    metrics.ProductUngroupedSynced();
                }
            }
            else if (IsSailPlayBasketErrorResponse(rest))
            {
                if (scope == ProductMetricScope.InGroup)
                {
                    metrics.ProductInGroupHttpError();
                }
                else
                {
                    metrics.ProductUngroupedHttpError();
                }
            }
            else
            {
                RememberBasketProduct(name, sku, categorySku);
                if (scope == ProductMetricScope.InGroup)
                {
                    metrics.ProductInGroupSynced();
                }
                else
                {
                    metrics.ProductUngroupedSynced();
                }
            }
        }
        catch (Exception e)
        {
            _logger.Error(e, "Ошибка при отправке продукта {ProductId}:{ProductName}", product.Id, product.Name);
            throw;
        }
    }

    /// <summary>
    /// Null parts become empty strings, so a null parent SKU and an empty one give the same
    /// fingerprint. For example, name "Tea", SKU "12" and no parent give "Tea", separator, "12",
    /// separator, then nothing.
    /// </summary>
    private static string BuildBasketCategoryFingerprint(string name, string sku, string? parentSku) =>
        string.Join(BasketFingerprintSeparator, name ?? string.Empty, sku ?? string.Empty, parentSku ?? string.Empty);

    private static string BuildBasketProductFingerprint(string name, string sku, string? categorySku) =>
        string.Join(BasketFingerprintSeparator, name ?? string.Empty, sku ?? string.Empty, categorySku ?? string.Empty);

    /// <summary>
    /// Prefixing the key with the configured store department makes fingerprints from another store
    /// miss, which forces a resend after the department changes. Categories and products use
    /// different prefixes, so a group and a product with the same SKU do not collide.
    /// </summary>
    private string BasketCategoryFingerprintCacheKey(string sku)
    {
        string store = _configurationService.Get().FirstSailPlayAccount?.StoreDepartmentId ?? string.Empty;
        return $"sp-bs-cat-sig:{store}:{sku}";
    }

    private string BasketProductFingerprintCacheKey(string sku)
    {
        string store = _configurationService.Get().FirstSailPlayAccount?.StoreDepartmentId ?? string.Empty;
        return $"sp-bs-prd-sig:{store}:{sku}";
    }

    /// <summary>
    /// Returns true only on an exact string match. A missing cache entry never matches, because the
    /// built fingerprint is never null.
    /// </summary>
    private bool TrySkipUnchangedBasketCategory(string name, string sku, string? parentSku)
    {
        string want = BuildBasketCategoryFingerprint(name, sku, parentSku);
        string cacheKey = BasketCategoryFingerprintCacheKey(sku);
        lock (_basketFingerprintCacheLock)
        {
            return _localCache.Get<string>(cacheKey) == want;
        }
    }

    /// <summary>
    /// Called only after a non-error response, so the next run skips this category until its name,
    /// SKU or parent changes.
    /// </summary>
    private void RememberBasketCategory(string name, string sku, string? parentSku)
    {
        string fingerprint = BuildBasketCategoryFingerprint(name, sku, parentSku);
        string cacheKey = BasketCategoryFingerprintCacheKey(sku);
        lock (_basketFingerprintCacheLock)
        {
            _localCache.Insert(cacheKey, fingerprint);
        }
    }

    private bool TrySkipUnchangedBasketProduct(string name, string sku, string? categorySku)
    {
        string want = BuildBasketProductFingerprint(name, sku, categorySku);
        string cacheKey = BasketProductFingerprintCacheKey(sku);
        lock (_basketFingerprintCacheLock)
        {
            return _localCache.Get<string>(cacheKey) == want;
        }
    }

    private void RememberBasketProduct(string name, string sku, string? categorySku)
    {
        string fingerprint = BuildBasketProductFingerprint(name, sku, categorySku);
        string cacheKey = BasketProductFingerprintCacheKey(sku);
        lock (_basketFingerprintCacheLock)
        {
            _localCache.Insert(cacheKey, fingerprint);
        }
    }

    /// <summary>
    /// Сервер иногда возвращает HTTP 2xx с телом вроде <c>{"code":null,"status":"error",...}</c> — это нужно считать ошибкой.
    /// Ошибкой считается и ответ без успеха: таймаут, сбой сети, HTTP-статус ошибки.
    /// </summary>
    private static bool IsSailPlayBasketErrorResponse(RestResponse rest)
    {
        // A null response also fails this pattern, so it counts as an error.
        if (rest is not { IsSuccessful: true })
        {
            return true;
        }

        // A successful response with no body counts as success.
        if (rest.Content == null)
        {
            return false;
        }

        string body = rest.Content;
        // Recognizes only these two spellings of an error status; any other spacing in the body is
        // not detected.
        return body.IndexOf("\"status\": \"error\"", StringComparison.OrdinalIgnoreCase) >= 0
               || body.IndexOf("\"status\":\"error\"", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Holds twelve counters: four outcomes (synced, cache skip, API error, failure) for each of
    /// categories, grouped products and ungrouped products. Parallel workers update them through
    /// Interlocked. A new instance is created per run, and LogSummary reads the fields directly
    /// after all loops have returned.
    /// </summary>
    private sealed class NomenclatureSyncMetrics
    {
        private int _categoryCacheSkipped;
        private int _categorySynced;
        private int _categoryHttpError;
        private int _categoryFailed;
        private int _productInGroupCacheSkipped;
        private int _productInGroupSynced;
        private int _productInGroupHttpError;
        private int _productInGroupFailed;
        private int _productUngroupedCacheSkipped;
        private int _productUngroupedSynced;
        private int _productUngroupedHttpError;
        private int _productUngroupedFailed;

        public void CategoryCacheSkipped() => Interlocked.Increment(ref _categoryCacheSkipped);

        public void CategorySynced() => Interlocked.Increment(ref _categorySynced);

        public void CategoryHttpError() => Interlocked.Increment(ref _categoryHttpError);

        public void CategoryFailed() => Interlocked.Increment(ref _categoryFailed);

        public void ProductInGroupCacheSkipped() => Interlocked.Increment(ref _productInGroupCacheSkipped);

        public void ProductInGroupSynced() => Interlocked.Increment(ref _productInGroupSynced);

        public void ProductInGroupHttpError() => Interlocked.Increment(ref _productInGroupHttpError);

        public void ProductInGroupFailed() => Interlocked.Increment(ref _productInGroupFailed);

        public void ProductUngroupedCacheSkipped() => Interlocked.Increment(ref _productUngroupedCacheSkipped);

        public void ProductUngroupedSynced() => Interlocked.Increment(ref _productUngroupedSynced);

        public void ProductUngroupedHttpError() => Interlocked.Increment(ref _productUngroupedHttpError);

        public void ProductUngroupedFailed() => Interlocked.Increment(ref _productUngroupedFailed);

        public void LogSummary(ILogger logger, long elapsedMs)
        {
            logger.WithoutSentry().Information(
                "SailPlay basket: итог синхронизации номенклатуры за {ElapsedMs} мс. " +
                "Категории: синхронизировано={CatSynced}, пропуск кеш={CatCache}, ответ API error={CatHttpErr}, сбой={CatFail}. " +
                "Продукты в группах: синхронизировано={PgSynced}, пропуск кеш={PgCache}, ответ API error={PgHttpErr}, сбой={PgFail}. " +
                "Продукты без группы: синхронизировано={PuSynced}, пропуск кеш={PuCache}, ответ API error={PuHttpErr}, сбой={PuFail}.",
                elapsedMs,
                _categorySynced,
                _categoryCacheSkipped,
                _categoryHttpError,
                _categoryFailed,
                _productInGroupSynced,
                _productInGroupCacheSkipped,
                _productInGroupHttpError,
                _productInGroupFailed,
                _productUngroupedSynced,
                _productUngroupedCacheSkipped,
                _productUngroupedHttpError,
                _productUngroupedFailed);
        }
    }

    /// <summary>
    /// Selects whether a product's outcome goes to the in-group or the ungrouped counters.
    /// </summary>
    private enum ProductMetricScope
    {
        InGroup,
        Ungrouped
    }
}
