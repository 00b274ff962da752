/*
 * Loads lookup lists for selection controls from the database. Most methods open their own
 * short-lived context through ProgramShared.CreateContext and return plain IdName, EntityInfo,
 * PipeInfo, PointInfo, ZoneInfo or MeterInfo objects. Where a record can be retired, the usual
 * pattern is two queries: active rows first, then inactive rows whose display names carry the
 * "{Inactive} " prefix, so both halves can share one list. Product-category filters for pipelines,
 * points, meters and counterparties first load the ids of gas and crude products, then test each
 * row's product ids against those sets in memory. Meter lists build on
 * RecentMeterProductsQueryable, and GetPipeForMeterProduct searches a MeterInfo list such as the
 * one GetMetersByProductAsync returns.
 */
using Fast.Database.Models;
using Fast.Models;
using Microsoft.EntityFrameworkCore;
using Fast.Shared;
using ProductCategory = Fast.Models.Enums.ProductCategory;

namespace Fast.Logic;

/// <summary>
/// Static container with no fields, so calls share no state and may be made in any order.
/// </summary>
public static class DataHelper
{
    #region Get Data for Select Controls
    #region Companies/Counterparties
    /// <summary>
    /// Returns counterparties with relationship id 2 that either have no product rows or have a
    /// product in the requested category. Active ones come first and inactive ones after, each half
    /// ordered by full name. With includeHybrid set, products whose category id is 3 also match
    /// when the requested category is NaturalGasAndLng or CrudeOil; for any other requested
    /// category it adds nothing.
    /// </summary>
    public static async Task<List<IdName>> GetIndexesAsync(bool includeHybrid, bool useShortNames, ProductCategory productCategory)
    {
        using MyDbContext db = ProgramShared.CreateContext();

        // Active here means InactiveDate is null, so a counterparty with a future inactive date
        // lands in the inactive half. The short name is shown when useShortNames is set and
        // ShortName is non-null; only null is checked, so an empty short name is still shown.
        List<IdName> selectCounterparties = await db.Counterparties
                .Where(q => q.InactiveDate == null &&
                            q.CounterpartyRelationships.Any(r => r.BusinessRelationshipId == 2) &&
                            (q.CounterpartyProducts.Count == 0 || (includeHybrid ? q.CounterpartyProducts.Any(x => x.Product.CategoryId == (short)productCategory ||
                                                                                                                    (productCategory == ProductCategory.NaturalGasAndLng && x.Product.CategoryId == 3) ||
                                                                                                                    (productCategory == ProductCategory.CrudeOil && x.Product.CategoryId == 3)) :
                                                                                                                    q.CounterpartyProducts.Any(x => x.Product.CategoryId == (short)productCategory))))
                .OrderBy(q => q.Name)
                .Select(q => new IdName(q.Id, useShortNames && q.ShortName != null ? q.ShortName : q.Name))
                .ToListAsync();

        // Uses the same relationship and product filter as the active query. Inactive entries
        // always show the full name, never the short name, behind the "{Inactive} " prefix.
        List<IdName> inactiveCounterparties = await db.Counterparties
            .Where(q => q.InactiveDate != null &&
                        q.CounterpartyRelationships.Any(r => r.BusinessRelationshipId == 2) &&
                        (q.CounterpartyProducts.Count == 0 || (includeHybrid ? q.CounterpartyProducts.Any(x => x.Product.CategoryId == (short)productCategory ||
                                                                                                                (productCategory == ProductCategory.NaturalGasAndLng && x.Product.CategoryId == 3) ||
                                                                                                                (productCategory == ProductCategory.CrudeOil && x.Product.CategoryId == 3)) :
                                                                                                                q.CounterpartyProducts.Any(x => x.Product.CategoryId == (short)productCategory))))
            .OrderBy(q => q.Name)
            .Select(q => new IdName(q.Id, "{Inactive} " + q.Name))
            .ToListAsync();

        // Concatenation keeps the order, so every active entry precedes every inactive one.
        List<IdName> return1 = selectCounterparties.Concat(inactiveCounterparties).ToList();

        return return1;
    }

    /// <summary>
    /// Splits counterparties with relationship id 2 into active and inactive, as GetIndexesAsync
    /// does, but with no product filter, so every such counterparty is listed. Unlike there, a
    /// blank or whitespace ShortName falls back to Name when useNickNames is set.
    /// </summary>
    public static async Task<List<IdName>> GetProducersAsync(bool useNickNames)
    {
        using MyDbContext db = ProgramShared.CreateContext();

        List<IdName> activeProducers = await db.Counterparties
            .Where(q => q.InactiveDate == null &&
                        q.CounterpartyRelationships.Any(x => x.BusinessRelationshipId == 2))
            .OrderBy(q => q.Name)
            .Select(q => new IdName(q.Id, useNickNames && !string.IsNullOrWhiteSpace(q.ShortName) ? q.ShortName : q.Name))
            .ToListAsync();

        // Inactive entries ignore useNickNames and always show the prefixed full name.
        List<IdName> inactiveProducers = await db.Counterparties
            .Where(q => q.InactiveDate != null &&
                        q.CounterpartyRelationships.Any(x => x.BusinessRelationshipId == 2))
            .OrderBy(q => q.Name)
            .Select(q => new IdName(q.Id, "{Inactive} " + q.Name))
            .ToListAsync();

        List<IdName> return1 = activeProducers.Concat(inactiveProducers).ToList();

        return return1;
    }

    /// <summary>
    /// Lists counterparties with relationship id 1 as EntityInfo, carrying a short name, a full
    /// name and an IsActive flag. Activity is judged against today's date: an InactiveDate later
    /// than today still counts as active, and one on or before today counts as inactive. Each
    /// counterparty therefore falls in exactly one half.
    /// </summary>
    public static async Task<List<EntityInfo>> GetInternalEntitiesAsync(bool orderByShortName)
    {
        using MyDbContext db = ProgramShared.CreateContext();

        // Takes the date from the local clock, then converts it to DateOnly so it compares
        // directly with the InactiveDate column.
        DateTime todaysDate = DateTime.Now.Date;
        DateOnly currentDateOnly = DateOnly.FromDateTime(todaysDate);

        // ShortName falls back to Name when the short name is null, empty or whitespace, so it is
        // blank only if Name is.
        List<EntityInfo> activeCounterparties = await db.Counterparties
            .Where(q => (q.InactiveDate == null || q.InactiveDate > currentDateOnly) &&
                        q.CounterpartyRelationships.Any(x => x.BusinessRelationshipId == 1))
            .Select(q => new EntityInfo
            {
                EntityId = q.Id,
                ShortName = q.ShortName != null && !string.IsNullOrWhiteSpace(q.ShortName) ? q.ShortName : q.Name,
                FullName = q.Name,
                IsActive = true
            })
            .AsNoTracking()
            .ToListAsync();

        // Sorting runs in memory after the query, on whichever name orderByShortName selects.
        activeCounterparties = activeCounterparties.OrderBy(x => orderByShortName ? x.ShortName : x.FullName).ToList();

        // Both names get the "{Inactive} " prefix, so sorting on either keeps this half ordered by
        // the underlying name.
        List<EntityInfo> inactiveCounterparties = await db.Counterparties
           .Where(q => q.InactiveDate != null &&
                       q.InactiveDate <= currentDateOnly &&
                       q.CounterpartyRelationships.Any(x => x.BusinessRelationshipId == 1))
           .Select(q => new EntityInfo
           {
               EntityId = q.Id,
               ShortName = "{Inactive} " + (q.ShortName != null && !string.IsNullOrWhiteSpace(q.ShortName) ? q.ShortName : q.Name),
               FullName = "{Inactive} " + q.Name,
               IsActive = false
           })
           .AsNoTracking()
           .ToListAsync();

        inactiveCounterparties = inactiveCounterparties.OrderBy(x => orderByShortName ? x.ShortName : x.FullName).ToList();

        List<EntityInfo> return1 = activeCounterparties.Concat(inactiveCounterparties).ToList();

        return return1;
    }

    /// <summary>
    /// Returns IdName instead of EntityInfo. Active means InactiveDate is null, so any counterparty
    /// with an inactive date, even a future one, is listed as inactive. Both halves are ordered by
    /// full name in SQL, even when short names are displayed.
    /// </summary>
    public static async Task<List<IdName>> GetInternalEntitiesOldAsync(bool useShortNames)
    {
        using MyDbContext db = ProgramShared.CreateContext();

        List<IdName> activeCounterparties = await db.Counterparties
            .Where(q => q.InactiveDate == null &&
                        q.CounterpartyRelationships.Any(x => x.BusinessRelationshipId == 1))
            .OrderBy(q => q.Name)
            .Select(q => new IdName(q.Id, useShortNames && q.ShortName != null && !string.IsNullOrWhiteSpace(q.ShortName) ? q.ShortName : q.Name))
            .ToListAsync();

        // The inactive label honours useShortNames, with the same blank-to-full-name fallback as
        // the active half.
        List<IdName> inactiveCounterparties = await db.Counterparties
           .Where(q => q.InactiveDate != null &&
                       q.CounterpartyRelationships.Any(x => x.BusinessRelationshipId == 1))
           .OrderBy(q => q.Name)
           .Select(q => new IdName(q.Id, "{Inactive} " + (useShortNames && q.ShortName != null && !string.IsNullOrWhiteSpace(q.ShortName) ? q.ShortName : q.Name)))
           .ToListAsync();

        List<IdName> return1 = activeCounterparties.Concat(inactiveCounterparties).ToList();

        return return1;
    }
    #endregion

    /// <summary>
    /// Only books flagged active are returned, ordered by name; a null name is shown as an empty
    /// string.
    /// </summary>
    public static async Task<List<IdName>> GetBooksAsync()
    {
        using MyDbContext db = ProgramShared.CreateContext();

        List<IdName> return1 = await db.Books
            .Where(q => q.IsActive == true)
            .OrderBy(q => q.Name)
            .Select(q => new IdName(q.Id, q.Name ?? ""))
            .ToListAsync();

        return return1;
    }

    /// <summary>
    /// Returns every broker, with no activity filter; null names become empty strings.
    /// </summary>
    public static async Task<List<IdName>> GetBrokersAsync()
    {
        using MyDbContext db = ProgramShared.CreateContext();

        List<IdName> return1 = await db.Brokers
            .OrderBy(q => q.Name)
            .Select(q => new IdName(q.Id, q.Name ?? ""))
            .ToListAsync();

        return return1;
    }

    /// <summary>
    /// Returns every broker account, with no activity filter, ordered by name.
    /// </summary>
    public static async Task<List<IdName>> GetBrokerAccountsAsync()
    {
        using MyDbContext db = ProgramShared.CreateContext();

        List<IdName> return1 = await db.BrokerAccounts
            .OrderBy(q => q.Name)
            .Select(q => new IdName(q.Id, q.Name ?? ""))
            .ToListAsync();

        return return1;
    }

    /// <summary>
    /// Returns every deal purpose type, ordered by name.
    /// </summary>
    public static async Task<List<IdName>> GetDealPurposesAsync()
    {
        using MyDbContext db = ProgramShared.CreateContext();

        List<IdName> return1 = await db.DealPurposeTypes
            .OrderBy(q => q.Name)
            .Select(q => new IdName(q.Id, q.Name ?? ""))
            .ToListAsync();

        return return1;
    }

    /// <summary>
    /// Returns every deal status, ordered by name.
    /// </summary>
    public static async Task<List<IdName>> GetDealStatusesAsync()
    {
        using MyDbContext db = ProgramShared.CreateContext();

        List<IdName> return1 = await db.DealStatuses
            .OrderBy(q => q.Name)
            .Select(q => new IdName(q.Id, q.Name ?? ""))
            .ToListAsync();

        return return1;
    }

    /// <summary>
    /// Reads PhysicalDealTypes and keeps only the active ones.
    /// </summary>
    public static async Task<List<IdName>> GetDealTypesAsync()
    {
        using MyDbContext db = ProgramShared.CreateContext();

        List<IdName> return1 = await db.PhysicalDealTypes
            .Where(q => q.IsActive == true)
            .OrderBy(q => q.Name)
            .Select(q => new IdName(q.Id, q.Name ?? ""))
            .ToListAsync();

        return return1;
    }

    /// <summary>
    /// Only active portfolios are returned, ordered by name.
    /// </summary>
    public static async Task<List<IdName>> GetPortfoliosAsync()
    {
        using MyDbContext db = ProgramShared.CreateContext();

        List<IdName> return1 = await db.Portfolios
            .Where(q => q.IsActive == true)
            .OrderBy(q => q.Name)
            .Select(q => new IdName(q.Id, q.Name ?? ""))
            .ToListAsync();

        return return1;
    }

    /// <summary>
    /// Only active regions are returned, ordered by name.
    /// </summary>
    public static async Task<List<IdName>> GetRegionsAsync()
    {
        using MyDbContext db = ProgramShared.CreateContext();

        List<IdName> return1 = await db.Regions
            .Where(q => q.IsActive == true)
            .OrderBy(q => q.Name)
            .Select(q => new IdName(q.Id, q.Name ?? ""))
            .ToListAsync();

        return return1;
    }

    /// <summary>
    /// Lists every business relationship by name, with no activity filter.
    /// </summary>
    public static async Task<List<IdName>> GetRelationshipsAsync()
    {
        using MyDbContext db = ProgramShared.CreateContext();

        List<IdName> return1 = await db.BusinessRelationships
            .OrderBy(q => q.Name)
            .Select(q => new IdName(q.Id, q.Name ?? ""))
            .ToListAsync();

        return return1;
    }

    /// <summary>
    /// Only active strategies are returned, ordered by name.
    /// </summary>
    public static async Task<List<IdName>> GetStrategiesAsync()
    {
        using MyDbContext db = ProgramShared.CreateContext();

        List<IdName> return1 = await db.Strategies
            .Where(q => q.IsActive == true)
            .OrderBy(q => q.Name)
            .Select(q => new IdName(q.Id, q.Name ?? ""))
            .ToListAsync();

        return return1;
    }

    /// <summary>
    /// Offers every app user as a trader, ordered and labelled by DisplayName; no role or activity
    /// filter is applied.
    /// </summary>
    public static async Task<List<IdName>> GetTradersAsync()
    {
        using MyDbContext db = ProgramShared.CreateContext();

        List<IdName> return1 = await db.AppUsers
            .OrderBy(q => q.DisplayName)
            .Select(q => new IdName(q.Id, q.DisplayName ?? ""))
            .ToListAsync();

        return return1;
    }

    /// <summary>
    /// Returns every transaction type, ordered by name.
    /// </summary>
    public static async Task<List<IdName>> GetTransactionTypesAsync()
    {
        using MyDbContext db = ProgramShared.CreateContext();

        List<IdName> return1 = await db.TransactionTypes
            .OrderBy(q => q.Name)
            .Select(q => new IdName(q.Id, q.Name ?? ""))
            .ToListAsync();

        return return1;
    }

    /// <summary>
    /// Returns every territory, ordered by name.
    /// </summary>
    public static async Task<List<IdName>> GetTerritoriesAsync()
    {
        using MyDbContext db = ProgramShared.CreateContext();

        List<IdName> return1 = await db.Territories
            .OrderBy(q => q.Name)
            .Select(q => new IdName(q.Id, q.Name ?? ""))
            .ToListAsync();

        return return1;
    }

    /// <summary>
    /// Returns every contract status, ordered by name.
    /// </summary>
    public static async Task<List<IdName>> GetContractStatusesAsync()
    {
        using MyDbContext db = ProgramShared.CreateContext();

        List<IdName> return1 = await db.ContractStatuses
            .OrderBy(q => q.Name)
            .Select(q => new IdName(q.Id, q.Name ?? ""))
            .ToListAsync();

        return return1;
    }

    /// <summary>
    /// Lists active plants first, then inactive ones with the "{Inactive} " prefix; each half is
    /// sorted by name.
    /// </summary>
    public static async Task<List<IdName>> GetPlantsAsync()
    {
        using MyDbContext db = ProgramShared.CreateContext();

        List<IdName> activePlants = await db.Plants
            .Where(q => q.IsActive == true)
            .OrderBy(q => q.Name)
            .Select(q => new IdName(q.Id, q.Name))
            .ToListAsync();

        List<IdName> inactivePlants = await db.Plants
            .Where(q => q.IsActive == false)
            .OrderBy(q => q.Name)
            .Select(q => new IdName(q.Id, "{Inactive} " + q.Name))
            .ToListAsync();

        List<IdName> return1 = activePlants.Concat(inactivePlants).ToList();

        return return1;
    }

    /// <summary>
    /// Returns every product category, ordered by name.
    /// </summary>
    public static async Task<List<IdName>> GetProductCategoriesAsync()
    {
        using MyDbContext db = ProgramShared.CreateContext();

        List<IdName> return1 = await db.ProductCategories
            .OrderBy(q => q.Name)
            .Select(q => new IdName(q.Id, q.Name))
            .ToListAsync();

        return return1;
    }

    /// <summary>
    /// Orders by category id, then SortIndex rather than name, so the list follows the configured
    /// order within each category. With includeCategoryPrefix the label is the category prefix, a
    /// hyphen and the product name; for example, prefix "NG" and product "Spot" give "NG - Spot".
    /// </summary>
    public static async Task<List<IdName>> GetProductsAsync(bool includeCategoryPrefix = true)
    {
        using MyDbContext db = ProgramShared.CreateContext();

        List<IdName> return1 = await db.Products
            .OrderBy(q => q.CategoryId).ThenBy(q => q.SortIndex)
            .Select(q => new IdName(q.Id, includeCategoryPrefix ? string.Format("{0} - {1}", q.Category.Prefix, q.Name) : q.Name))
            .ToListAsync();

        return return1;
    }

    /// <summary>
    /// Each zone carries its PipelineId as PipeId, which lets a list of zones be narrowed to one
    /// pipe.
    /// </summary>
    public static async Task<List<ZoneInfo>> GetZonesAsync()
    {
        using MyDbContext db = ProgramShared.CreateContext();

        List<ZoneInfo> return1 = await db.Zones
            .OrderBy(q => q.Name)
            .Select(q => new ZoneInfo
            {
                ZoneId = q.Id,
                ZoneName = q.Name,
                PipeId = q.PipelineId
            })
            .ToListAsync();

        return return1;
    }

    /// <summary>
    /// Built in memory with no database call. Ids 1 to 12 match DateTime.Month, so January is 1 and
    /// December is 12.
    /// </summary>
    public static List<IdName> GetMonths()
    {
        List<IdName> return1 =
            new()
            {
                new IdName(1, "January"),
                new IdName(2, "February"),
                new IdName(3, "March"),
                new IdName(4, "April"),
                new IdName(5, "May"),
                new IdName(6, "June"),
                new IdName(7, "July"),
                new IdName(8, "August"),
                new IdName(9, "September"),
                new IdName(10, "October"),
                new IdName(11, "November"),
                new IdName(12, "December")
            };

        return return1;
    }

    /// <summary>
    /// Labels each unit-price combination as currency symbol, slash, unit symbol; for example, "$"
    /// and "bbl" give "$/bbl". The list is ordered by id, not by label.
    /// </summary>
    public static async Task<List<IdName>> GetPriceUnits()
    {
        using MyDbContext db = ProgramShared.CreateContext();

        List<IdName> return1 = await db.UnitPriceCombinations
            .OrderBy(q => q.Id)
            .Select(q => new IdName(q.Id, q.CurrencyType.Symbol + "/" + q.UnitOfMeasure.Symbol))
            .ToListAsync();

        return return1;
    }





    #region Meters, Pipes, Points

    /// <summary>
    /// Lists pipelines whose ProductIds column is non-null, flags each as gas and/or crude from
    /// those ids, and sorts active pipes before inactive ones, each by name. The pipe named exactly
    /// "UNALLOCATED" is left out unless hasUnallocated is true. A pipe whose ids match neither
    /// category is still listed, with both flags false.
    /// </summary>
    public static async Task<List<PipeInfo>> GetPipelinesAsync(bool hasUnallocated)
    {
        using MyDbContext db = ProgramShared.CreateContext();

        // Get all product ids (we need gas/crude distinction)
        var productCategories = await db.Products
            .Where(p => p.CategoryId == (short)ProductCategory.CrudeOil ||
                        p.CategoryId == (short)ProductCategory.NaturalGasAndLng)
            .Select(p => new { p.Id, p.CategoryId })
            .AsNoTracking()
            .ToListAsync();

        // Builds sets of gas and crude product ids, used below to classify each pipe from its
        // comma-separated product list.
        var gasProductIds = productCategories
            .Where(p => p.CategoryId == (short)ProductCategory.NaturalGasAndLng)
            .Select(p => p.Id)
            .ToHashSet();

        var crudeProductIds = productCategories
            .Where(p => p.CategoryId == (short)ProductCategory.CrudeOil)
            .Select(p => p.Id)
            .ToHashSet();

        // This filter, including the name comparison, is translated to SQL, so its case
        // sensitivity follows the database collation.
        var pipelinesRaw = await db.Pipelines
            .Where(q => q.ProductIds != null &&
                        (hasUnallocated || q.Name != "UNALLOCATED"))
            .Select(q => new
            {
                q.Id,
                q.Name,
                q.ProductIds,
                q.PipeShort
            })
            .AsNoTracking()
            .ToListAsync();

        // Inactivity is inferred from the name containing "inactive" in any case; OrderBy on that
        // bool puts false, the active pipes, first. ProductIds such as "4,9" parse to 4 and 9,
        // empty entries from ",," are skipped, and a non-numeric entry makes int.Parse throw
        // FormatException.
        var result = pipelinesRaw
            .Select(q => new
            {
                Pipe = q,
                IsInactive = q.Name != null && q.Name.Contains("inactive", StringComparison.CurrentCultureIgnoreCase),
                ProductIds = q.ProductIds.Split(",", StringSplitOptions.RemoveEmptyEntries)
                                         .Select(int.Parse)
            })
            .OrderBy(a => a.IsInactive)
            .ThenBy(a => a.Pipe.Name)
            .Select(a => new PipeInfo
            {
                PipeId = a.Pipe.Id,
                PipeName = a.Pipe.Name,
                PipeShort = a.Pipe.PipeShort ?? a.Pipe.Name,
                IsGasPipe = a.ProductIds.Any(gasProductIds.Contains),
                IsCrudePipe = a.ProductIds.Any(crudeProductIds.Contains),
                ProductIds = a.ProductIds.ToList()
            })
            .ToList();

        return result;
    }

    /// <summary>
    /// Returns points whose product list contains a product of the requested category, where All
    /// accepts both gas and crude and any other value accepts neither, giving an empty list.
    /// IsGasPoint and IsCrudePoint report what the point actually carries, even beyond the request.
    /// The result lists active points first, then orders by pipe name when includePipe is set, then
    /// by label.
    /// </summary>
    public static async Task<List<PointInfo>> GetPointsAsync(bool includePipe, ProductCategory productCategory)
    {
        using var db = ProgramShared.CreateContext();

        bool includeGas = productCategory is ProductCategory.All or ProductCategory.NaturalGasAndLng;
        bool includeCrude = productCategory is ProductCategory.All or ProductCategory.CrudeOil;

        // Get product type IDs efficiently
        var productTypeIds = await db.Products
            .Where(p => p.CategoryId == (short)ProductCategory.CrudeOil ||
                        p.CategoryId == (short)ProductCategory.NaturalGasAndLng)
            .Select(p => new { p.Id, p.CategoryId })
            .AsNoTracking()
            .ToListAsync();

        // Holds the ids in hash sets so each point's ids are tested in constant time.
        var gasProductIds = productTypeIds
            .Where(x => x.CategoryId == (short)ProductCategory.NaturalGasAndLng)
            .Select(x => x.Id)
            .ToHashSet();

        var crudeProductIds = productTypeIds
            .Where(x => x.CategoryId == (short)ProductCategory.CrudeOil)
            .Select(x => x.Id)
            .ToHashSet();

        // FETCH RAW DATA using AsNoTracking and specific columns
        var rawData = await db.Points
            .Join(db.Pipelines,
                q => q.PipelineId,
                pipeline => pipeline.Id,
                (q, pipeline) => new { q, pipeline })
            .Where(x => x.q.PipelineId != null && !string.IsNullOrEmpty(x.q.ProductIds))
            .Select(x => new
            {
                x.q.Id,
                x.q.Name,
                x.q.IsActive,
                x.q.PipelineId,
                x.q.ProductIds,
                PipeName = !string.IsNullOrWhiteSpace(x.pipeline.PipeShort)
                    ? x.pipeline.PipeShort
                    : x.pipeline.Name
            })
            .AsNoTracking()
            .ToListAsync();

        // Pre-allocate List with capacity
        var return1 = new List<PointInfo>(rawData.Count);

        // The inner join drops points whose pipeline id has no matching pipeline, and SQL already
        // removed rows with empty ProductIds, so every item here has a pipe and a non-empty id
        // string.
        foreach (var item in rawData)
        {
            // A value such as "2,5" becomes [2, 5]. A string of commas alone gives an empty list,
            // so the point matches no category and is skipped. A non-numeric entry throws
            // FormatException.
            var productIdsList = item.ProductIds
                .Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(int.Parse)
                .ToList();

            var containsGas = productIdsList.Any(gasProductIds.Contains);
            var containsCrude = productIdsList.Any(crudeProductIds.Contains);

            // Keeps a point only if it carries a product of a requested category; for example,
            // with CrudeOil requested, a gas-only point is skipped.
            if ((includeGas && containsGas) || (includeCrude && containsCrude))
            {
                // With includePipe the label reads "pipe / point", using the pipe's short name
                // when it has one and its name otherwise.
                var fullName = includePipe ? $"{item.PipeName} / {item.Name}" : item.Name ?? "";

                // Inactive points are kept, with the "{Inactive} " prefix in front of the whole
                // label, pipe part included. PipelineId was filtered non-null in the query, so
                // .Value cannot fail here.
                return1.Add(new PointInfo
                {
                    PointId = item.Id,
                    PointName = item.IsActive ? fullName : "{Inactive} " + fullName,
                    PipeId = item.PipelineId!.Value,
                    PipeName = item.PipeName,
                    IsGasPoint = containsGas,
                    IsCrudePoint = containsCrude,
                    ProductIds = productIdsList,
                    IsActive = item.IsActive
                });
            }
        }

        // Sort in memory
        return includePipe
            ? return1.OrderByDescending(x => x.IsActive).ThenBy(x => x.PipeName).ThenBy(x => x.PointName).ToList()
            : return1.OrderByDescending(x => x.IsActive).ThenBy(x => x.PointName).ToList();
    }

    /// <summary>
    /// Returns a queryable that selects, for each (MeterId, ProductId) pair, the most recent
    /// MeterProduct rows whose EffectiveDate is on or before <paramref name="asOfDate"/>.
    /// </summary>
    public static IQueryable<MeterProduct> RecentMeterProductsQueryable(
        MyDbContext db,
        DateOnly? asOfDate = null)
    {
        // A null asOfDate means today by the local clock.
        DateOnly asOfDateLocal = asOfDate ?? DateOnly.FromDateTime(DateTime.Now.Date);

        // Finds the latest effective date for each meter and product among rows dated on or before
        // the as-of date. Later-dated rows are ignored, so a scheduled change does not hide the
        // row in force.
        var recentPairsQuery = db.MeterProducts
            .Where(q => q.EffectiveDate <= asOfDateLocal)
            .GroupBy(q => new { q.MeterId, q.ProductId })
            .Select(g => new
            {
                g.Key.MeterId,
                g.Key.ProductId,
                MaxEffective = g.Max(x => x.EffectiveDate)
            });

        // Joining back on meter, product and that date returns full rows; two rows sharing the
        // latest date for one pair would both come back. Nothing executes until the caller
        // enumerates, so the passed context must still be open then.
        var result = from q in db.MeterProducts
                     join d in recentPairsQuery
                       on new { q.MeterId, q.ProductId, q.EffectiveDate }
                       equals new { d.MeterId, d.ProductId, EffectiveDate = d.MaxEffective }
                     select q;

        return result;
    }

    /// <summary>
    /// Builds MeterInfo entries from the latest meter-product rows as of asOfDate, optionally
    /// narrowed to meterIds, where null or empty means all meters. Active crude and gas rows are
    /// merged and sorted by meter name, then inactive rows likewise, with the active block first. A
    /// meter carrying several products yields one entry per product, each with its own ProductId,
    /// which is what GetPipeForMeterProduct matches on.
    /// </summary>
    public static async Task<List<MeterInfo>> GetMetersByProductAsync(ProductCategory productCategory, List<int>? meterIds = null, DateOnly? asOfDate = null)
    {
        // Gives each query its own context because one EF Core context cannot run two queries at
        // once; the three queries are started together and awaited later.
        Func<MyDbContext> createContext = () => ProgramShared.CreateContext();

        // Determine product filters
        var filterAsOfDate = asOfDate ?? DateOnly.FromDateTime(DateTime.Now.Date);
        // Uses the same mapping as GetPointsAsync: All selects both categories, and any other
        // category selects neither, giving an empty result.
        bool includeGas = productCategory == ProductCategory.NaturalGasAndLng ||
                          productCategory == ProductCategory.All;
        bool includeCrude = productCategory == ProductCategory.CrudeOil ||
                            productCategory == ProductCategory.All;

        // Pre-fetch product IDs to avoid N+1 queries
        using var crudeDb = createContext();
        // Starts the query without awaiting it, so it overlaps the other two.
        var crudeProductIdsTask = crudeDb.Products
            .Where(x => x.CategoryId == (short)ProductCategory.CrudeOil)
            .Select(x => x.Id)
            .ToListAsync();

        using var gasDb = createContext();
        var gasProductIdsTask = gasDb.Products
            .Where(x => x.CategoryId == (short)ProductCategory.NaturalGasAndLng)
            .Select(x => x.Id)
            .ToListAsync();

        // Execute base query with all needed includes
        using var db = createContext();
        // The latest rows are chosen as of asOfDate (today when it is null).
        var recentMetersTask = RecentMeterProductsQueryable(db, asOfDate)
            .Include(x => x.Meter)
            .Include(x => x.SourceZone)
            .Include(x => x.MeterProductSourcePoints)
            .Select(q => q)
            .AsNoTracking()
            .ToListAsync();

        // Await all concurrent tasks
        List<MeterInfo> activeMetersCrudeLocal = [];
        List<MeterInfo> activeMetersGasLocal = [];
        List<MeterInfo> inactiveMetersCrudeLocal = [];
        List<MeterInfo> inactiveMetersGasLocal = [];

        // Awaits only after all three queries have started; the using declarations keep every
        // context alive until the method ends.
        var gasProductIds = await gasProductIdsTask;
        var crudeProductIds = await crudeProductIdsTask;
        var recentMeters = await recentMetersTask;

        // Process the 4 scenarios in memory

        // --- Active Crude ---
        if (includeCrude)
        {
            // A meter is active when it has no InactiveDate or the as-of date is before it, so a
            // meter inactivated on the as-of date itself counts as inactive. The crude and gas
            // branches differ only in the product set they test and the flags they set.
            activeMetersCrudeLocal = recentMeters
                .Select(mp => new
                {
                    MeterProduct = mp,
                    IsActive = !mp.Meter.InactiveDate.HasValue || filterAsOfDate < mp.Meter.InactiveDate.Value
                })
                .Where(a => a.IsActive && crudeProductIds.Contains(a.MeterProduct.ProductId)
                         && (meterIds == null || meterIds.Count == 0 || meterIds.Contains(a.MeterProduct.MeterId)))
                .Select(a => new MeterInfo
                {
                    MeterId = a.MeterProduct.MeterId,
                    MeterName = a.MeterProduct.Meter.Name,
                    MeterNum = a.MeterProduct!.Number ?? "",
                    ZoneId = a.MeterProduct!.SourceZoneId ?? 0,
                    PipeId = a!.MeterProduct!.SourceZone == null ? 0 : a.MeterProduct!.SourceZone!.PipelineId,
                    MeterNameAndNum = a.MeterProduct.Meter.Name + "/" + a.MeterProduct.Number,
                    PlantIdsStr = a.MeterProduct.PlantIds,
                    PointIds = a.MeterProduct.MeterProductSourcePoints.Select(sp => sp.PointId).ToList(),
                    ProducerIdsStr = a.MeterProduct.Meter.ProducerIds,
                    IsCrudeMeter = true,
                    IsGasMeter = false,
                    ProductId = a.MeterProduct.ProductId
                })
                .Distinct()
                .ToList();
        }

        // With no source zone, ZoneId and PipeId are 0 rather than null. MeterNameAndNum joins
        // name and number with a slash, so a null number leaves a trailing slash.
        if (includeGas)
        {
            // --- Active Gas ---
            activeMetersGasLocal = recentMeters
                .Select(mp => new
                {
                    MeterProduct = mp,
                    IsActive = !mp.Meter.InactiveDate.HasValue || filterAsOfDate < mp.Meter.InactiveDate.Value
                })
                .Where(
                    a =>
                        a.IsActive
                     && gasProductIds.Contains(a.MeterProduct.ProductId)
                     && (meterIds == null || meterIds.Count == 0 || meterIds.Contains(a.MeterProduct.MeterId)))
                .Select(a => new MeterInfo
                {
                    MeterId = a.MeterProduct.MeterId,
                    MeterName = a.MeterProduct.Meter.Name,
                    MeterNum = a.MeterProduct!.Number ?? "",
                    ZoneId = a.MeterProduct!.SourceZoneId ?? 0,
                    PipeId = a!.MeterProduct!.SourceZone == null ? 0 : a.MeterProduct!.SourceZone!.PipelineId,
                    MeterNameAndNum = a.MeterProduct.Meter.Name + "/" + a.MeterProduct.Number,
                    PlantIdsStr = a.MeterProduct.PlantIds,
                    PointIds = a.MeterProduct.MeterProductSourcePoints.Select(sp => sp.PointId).ToList(),
                    ProducerIdsStr = a.MeterProduct.Meter.ProducerIds,
                    IsCrudeMeter = false,
                    IsGasMeter = true,
                    ProductId = a.MeterProduct.ProductId
                })
                .Distinct()
                .ToList();

            // --- Inactive Gas ---
            inactiveMetersGasLocal = recentMeters
                .Select(mp => new
                {
                    MeterProduct = mp,
                    IsInactive = mp.Meter.InactiveDate.HasValue && mp.Meter.InactiveDate.Value <= filterAsOfDate
                })
                .Where(a =>
                    a.IsInactive
                 && gasProductIds.Contains(a.MeterProduct.ProductId)
                 && (meterIds == null || meterIds.Count == 0 || meterIds.Contains(a.MeterProduct.MeterId)))
                .Select(a => new MeterInfo
                {
                    MeterId = a.MeterProduct.MeterId,
                    MeterName = "{Inactive} " + a.MeterProduct.Meter.Name,
                    MeterNum = a.MeterProduct!.Number ?? "",
                    ZoneId = a.MeterProduct!.SourceZoneId ?? 0,
                    PipeId = a!.MeterProduct!.SourceZone == null ? 0 : a.MeterProduct!.SourceZone!.PipelineId,
                    MeterNameAndNum = "{Inactive} " + a.MeterProduct.Meter.Name + "/" + a.MeterProduct.Number,
                    PlantIdsStr = a.MeterProduct.PlantIds,
                    PointIds = a.MeterProduct.MeterProductSourcePoints.Select(sp => sp.PointId).ToList(),
                    ProducerIdsStr = a.MeterProduct.Meter.ProducerIds,
                    IsCrudeMeter = false,
                    IsGasMeter = true,
                    ProductId = a.MeterProduct.ProductId
                })
                .Distinct()
                .ToList();
        }

        // --- Inactive Crude ---
        if (includeCrude)
        {
            // The inactive test is the exact complement of the active one, so each latest row
            // lands in exactly one list for its category. Inactive entries carry the "{Inactive} "
            // prefix on both MeterName and MeterNameAndNum.
            inactiveMetersCrudeLocal = recentMeters
                .Select(mp => new
                {
                    MeterProduct = mp,
                    IsInactive = mp.Meter.InactiveDate.HasValue && mp.Meter.InactiveDate.Value <= filterAsOfDate
                })
                .Where(a =>
                    a.IsInactive
                 && crudeProductIds.Contains(a.MeterProduct.ProductId)
                 && (meterIds == null || meterIds.Count == 0 || meterIds.Contains(a.MeterProduct.MeterId)))
                .Select(a => new MeterInfo
                {
                    MeterId = a.MeterProduct.MeterId,
                    MeterName = "{Inactive} " + a.MeterProduct.Meter.Name,
                    MeterNum = a.MeterProduct!.Number ?? "",
                    ZoneId = a.MeterProduct!.SourceZoneId ?? 0,
                    PipeId = a!.MeterProduct!.SourceZone == null ? 0 : a.MeterProduct!.SourceZone!.PipelineId,
                    MeterNameAndNum = "{Inactive} " + a.MeterProduct.Meter.Name + "/" + a.MeterProduct.Number,
                    PlantIdsStr = a.MeterProduct.PlantIds,
                    PointIds = a.MeterProduct.MeterProductSourcePoints.Select(sp => sp.PointId).ToList(),
                    ProducerIdsStr = a.MeterProduct.Meter.ProducerIds,
                    IsCrudeMeter = true,
                    IsGasMeter = false,
                    ProductId = a.MeterProduct.ProductId
                })
                .Distinct()
                .ToList();
        }

        // Combine results and apply sorting
        var activeMeters = activeMetersCrudeLocal.Concat(activeMetersGasLocal).OrderBy(x => x.MeterName).ToList();
        // LINQ OrderBy is stable, so a crude entry and a gas entry with the same name keep crude
        // first.
        var inactiveMeters = inactiveMetersCrudeLocal.Concat(inactiveMetersGasLocal).OrderBy(x => x.MeterName).ToList();

        // Do parsing in memory (it can't be done in SQL easily for lists of strings)

        List<MeterInfo> activeMetersFull = [];
        // Copies each entry into a new MeterInfo, turning the comma-separated PlantIdsStr and
        // ProducerIdsStr into int lists; a non-numeric entry makes int.Parse throw
        // FormatException.
        foreach (var f in activeMeters)
        {
            MeterInfo mi = new MeterInfo();

            mi.MeterId = f.MeterId;
            mi.MeterName = f.MeterName;
            mi.MeterNum = f.MeterNum;
            mi.ZoneId = f.ZoneId;
            mi.PipeId = f.PipeId;
            mi.MeterNameAndNum = f.MeterNameAndNum;
            // Entries are trimmed and empty ones dropped, so "3, 7" and "3,,7" parse to [3, 7]. A
            // null or empty string gives an empty list.
            mi.PlantIds = f.PlantIdsStr == null ? [] : f.PlantIdsStr.Split(",", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(x => int.Parse(x)).ToList();
            mi.PointIds = f.PointIds == null ? [] : f.PointIds;
            // ProducerIdsStr comes from the meter, not the meter-product row, so every product
            // entry of one meter shows the same producers.
            mi.ProducerIds = f.ProducerIdsStr == null ? [] : f.ProducerIdsStr.Split(",", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(x => int.Parse(x)).ToList();
            mi.IsGasMeter = f.IsGasMeter;
            mi.IsCrudeMeter = f.IsCrudeMeter;
            mi.ProductId = f.ProductId;

            activeMetersFull.Add(mi);
        }

        List<MeterInfo> inactiveMetersFull = [];
        foreach (var f in inactiveMeters)
        {
            MeterInfo mi = new MeterInfo();

            mi.MeterId = f.MeterId;
            mi.MeterName = f.MeterName;
            mi.MeterNum = f.MeterNum;
            mi.ZoneId = f.ZoneId;
            mi.PipeId = f.PipeId;
            mi.MeterNameAndNum = f.MeterNameAndNum;
            // This uses the same parsing rule as the active list.
            mi.PlantIds = f.PlantIdsStr == null ? [] : f.PlantIdsStr.Split(",", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(x => int.Parse(x)).ToList();
            mi.PointIds = f.PointIds == null ? [] : f.PointIds;
            mi.ProducerIds = f.ProducerIdsStr == null ? [] : f.ProducerIdsStr.Split(",", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(x => int.Parse(x)).ToList();
            mi.IsGasMeter = f.IsGasMeter;
            mi.IsCrudeMeter = f.IsCrudeMeter;
            mi.ProductId = f.ProductId;

            inactiveMetersFull.Add(mi);
        }

        // Active entries precede inactive ones in the returned list.
        List<MeterInfo> return1 = [.. activeMetersFull, .. inactiveMetersFull];

        return return1;
    }

    /// <summary>
    /// Finds a meter's pipe in a MeterInfo list. An entry matching both meterId and productId wins;
    /// otherwise the first entry for the meter is used, whatever its product. For example, with
    /// entries (meter 5, product 1, pipe 10) and (meter 5, product 2, pipe 11), product 2 gives 11
    /// and product 3 gives 10.
    /// </summary>
    public static int? GetPipeForMeterProduct(List<MeterInfo> meters, int? meterId, int? productId)
    {
        // A null meter id yields no pipe.
        if (meterId is null) return null;

        List<MeterInfo> recheckMeters = [];
        foreach (var m in meters)
        {
            if (m.MeterId == meterId)
            {
                // Returns at the first exact match, even when earlier entries for the same meter
                // were already collected.
                if (m.ProductId == productId) return m.PipeId;
                else recheckMeters.Add(m);
            }
        }

        // When the list has no entry for meterId, First throws InvalidOperationException. The
        // returned pipe id can be 0 for a meter product without a source zone.
        return recheckMeters.First().PipeId;
    }

    /// <summary>
    /// Lists counterparties of any relationship as EntityInfo, including ChildIds, and keeps those
    /// carrying a product of a requested category. Active means no InactiveDate or one after today;
    /// the rest follow as inactive, with prefixed names. Each half is sorted by the name
    /// orderByShortName selects.
    /// </summary>
    public static async Task<List<EntityInfo>> GetCounterpartiesAsync(bool orderByShortName, ProductCategory productCategory, params ProductCategory[] productCategories)
    {
        using MyDbContext db = ProgramShared.CreateContext();

        // Merges the single productCategory with the params array and removes duplicates, so a
        // call passing CrudeOil and then NaturalGasAndLng asks for both.
        productCategories = productCategories.Append(productCategory).Distinct().ToArray();

        // All in any position turns off product filtering, even for counterparties with no product
        // rows.
        bool includeAllProducts = productCategories.Contains(ProductCategory.All);
        bool includeGas = productCategories.Contains(ProductCategory.NaturalGasAndLng) || includeAllProducts;
        bool includeCrude = productCategories.Contains(ProductCategory.CrudeOil) || includeAllProducts;

        DateTime todaysDate = DateTime.Now.Date;
        DateOnly currentDateOnly = DateOnly.FromDateTime(todaysDate);

        // Loads the distinct counterparty and category pairs once, so each counterparty's
        // categories can be checked in memory without another query.
        var productIds = await db.CounterpartyProducts
            .Select(ct => new
            {
                ct.CounterpartyId,
                ProductCategoryId = ct.Product.CategoryId
            })
            .Distinct()
            .AsNoTracking()
            .ToListAsync();

        // A lookup returns an empty sequence for a missing key. A counterparty with no product
        // rows therefore fails both category tests and is dropped unless All was requested,
        // whereas GetIndexesAsync keeps such counterparties.
        var productsByCounterpartyIdLookup = productIds
            .ToLookup(
                x => x.CounterpartyId,
                x => x.ProductCategoryId);

        // ChildIds holds the CounterpartyId of each row in CounterpartyParentParents.
        List<EntityInfo> activeCounterparties = await db.Counterparties
            .Where(c => (c.InactiveDate == null || c.InactiveDate > currentDateOnly)
                      )
            .Select(c => new EntityInfo
            {
                EntityId = c.Id,
                ShortName = c.ShortName != null && !string.IsNullOrWhiteSpace(c.ShortName) ? c.ShortName : c.Name,
                FullName = c.Name,
                IsActive = true,
                ChildIds = c.CounterpartyParentParents.Select(x => x.CounterpartyId).ToList()
            })
            .AsNoTracking()
            .ToListAsync();

        // This filter runs in memory because it reads the lookup built above.
        activeCounterparties = activeCounterparties
            .Where(q =>
                includeAllProducts ||
                (includeGas && productsByCounterpartyIdLookup[q.EntityId].Contains((short)ProductCategory.NaturalGasAndLng)) ||
                (includeCrude && productsByCounterpartyIdLookup[q.EntityId].Contains((short)ProductCategory.CrudeOil))
            )
            .OrderBy(x => orderByShortName ? x.ShortName : x.FullName)
            .ToList();

        // Mirrors the active query, but both names carry the "{Inactive} " prefix.
        List<EntityInfo> inactiveCounterparties = await db.Counterparties
            .Where(c => 
                        c.InactiveDate != null &&
                       c.InactiveDate <= currentDateOnly
                       )
            .Select(c => new EntityInfo
            {
                EntityId = c.Id,
                ShortName = "{Inactive} " + (c.ShortName != null && !string.IsNullOrWhiteSpace(c.ShortName) ? c.ShortName : c.Name),
                FullName = "{Inactive} " + c.Name,
                IsActive = false,
                ChildIds = c.CounterpartyParentParents.Select(x => x.CounterpartyId).ToList()
            })
            .AsNoTracking()
            .ToListAsync();

        // Applies the same category filter as the active half, then sorts the inactive entries.
        inactiveCounterparties = inactiveCounterparties
            .Where(q =>
                includeAllProducts ||
                (includeGas && productsByCounterpartyIdLookup[q.EntityId].Contains((short)ProductCategory.NaturalGasAndLng)) ||
                (includeCrude && productsByCounterpartyIdLookup[q.EntityId].Contains((short)ProductCategory.CrudeOil))
            )
            .OrderBy(x => orderByShortName ? x.ShortName : x.FullName)
            .ToList();

        List<EntityInfo> return1 = activeCounterparties.Concat(inactiveCounterparties).ToList();

        return return1;
    }

    /// <summary>
    /// Returns every lease, ordered by name, with null names shown as empty strings.
    /// </summary>
    public static async Task<List<IdName>> GetLeasesAsync()
    {
        using MyDbContext db = ProgramShared.CreateContext();

        List<IdName> return1 = await db.Leases
            .OrderBy(q => q.Name)
            .Select(q => new IdName(q.Id, q.Name ?? ""))
            .ToListAsync();

        return return1;
    }

    #endregion
    #endregion
}
