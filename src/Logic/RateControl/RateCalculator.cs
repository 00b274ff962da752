/*
 * Computes pipeline rates and percentages for one product: fuel loss percent, PTR percent, single
 * tariff rates and a summed transport rate for a gas day and a meter pair. GetInstanceAsync builds
 * the instance and loads contracts, meter zones, rate schedules, tariffs, tariff data and
 * discounted rates into dictionaries in parallel, so every public call reads those preloaded
 * tables. GetRate first asks GetDiscountedRate for a matching discount and falls back to the
 * latest seasonal tariff only when none applies. GetTransRate adds several GetRate results to a
 * demand charge. PTR figures are read on demand and cached per gas day in two concurrent
 * dictionaries, alongside a meter PTR list that is kept once it is non-empty.
 */
using Fast.Database.Models;
using Fast.Models.Enums;
using Fast.Shared;
using Microsoft.EntityFrameworkCore;
using System.Collections.Concurrent;

namespace Fast.Logic.RateControl;

public class RateCalculator
{
    /// <summary>
    /// Product id used to filter meters and contracts at load time; fixed by the constructor.
    /// </summary>
    private readonly int productId;
    /// <summary>
    /// Open contract start dates become this value, so the date range check in GetRate needs no
    /// null handling.
    /// </summary>
    private readonly DateOnly noStartDate = new(1900, 1, 1);
    /// <summary>
    /// Open contract end dates become this value, for the same reason as the start sentinel.
    /// </summary>
    private readonly DateOnly noEndDate = new(9999, 12, 31);
    /// <summary>
    /// Meter PTRs and their counterparty exclusions, built once per gas day by GetDataForGasDay and
    /// never removed.
    /// </summary>
    private readonly ConcurrentDictionary<DateOnly, PtrsAndExcludedPair> DatePtrPairs = new();

    /// <summary>
    /// Supply-level PTRs per gas day, keyed by deal, transfer deal, meter and contract through
    /// SupplyPtrComparer.
    /// </summary>
    private readonly ConcurrentDictionary<DateOnly, Dictionary<SupplyPtrKey, double?>> _PtrsAsOfDate = new();

    /// <summary>
    /// Holds only this product's contracts; GetRate and GetFuelPercent treat a contract missing
    /// here as having no rate.
    /// </summary>
    private Dictionary<int, PipeContract> pipelineContracts = [];
    /// <summary>
    /// Zone of each meter of this product; GetRate and GetDiscountedRate index it directly, so an
    /// unknown meter throws KeyNotFoundException.
    /// </summary>
    private Dictionary<int, int> zoneIdsByMeterId = [];
    /// <summary>
    /// Loaded for contracts of every product that have a rate schedule; the product filter comes
    /// from pipelineContracts.
    /// </summary>
    private Dictionary<int, int> PipelineRateScheduleIDsByContractID = [];    
    private Dictionary<int, IEnumerable<PipelineTariff>> PipelineTariffs = [];
    private Dictionary<int, IEnumerable<PipelineRateDiscounted>> PipelineRateDiscounteds = [];
    private Dictionary<int, IEnumerable<PipelineRateDiscountedFromTo>> PipelineRateDiscountedFromTos = [];
    private Dictionary<int, IEnumerable<PipelineTariffDatum>> PipelineTariffDatas = [];
    private List<MeterPtr> meterPtrs = [];

    private RateCalculator(Product product)
    {
        // Any other Product value throws NotImplementedException, so an instance always works with
        // exactly one product id.
        productId = product switch
        {
            Product.NaturalGas => 1,
            Product.CrudeOil => 3,
            Product.Condensate => 4,
            Product.Retrograde => 5,
            _ => throw new NotImplementedException("can't handle both gas and crude zones at the same time here")
        };
    }

    /// <summary>
    /// The constructor is private, so this is the only way in, and it returns only after every
    /// lookup table is filled.
    /// </summary>
    public static async Task<RateCalculator> GetInstanceAsync(Product product)
    {
        var instance = new RateCalculator(product);
        await instance.LoadDataAsync(product);
        return instance;
    }

    private async Task LoadDataAsync(Product product)
    {
        // The seven loads run in parallel, and each assigns a different field, so no two tasks
        // write the same dictionary.
        var tasks = new[] {
            Task.Run(async () => {
                // Meters of all categories are fetched and then narrowed to this product, giving a
                // meter id to zone id map.
                var zones = await DataHelper.GetMetersByProductAsync(ProductCategory.All);
                zoneIdsByMeterId = zones
                .Where(x => x.ProductId == productId)
                .ToDictionary(x => x.MeterId, x => x.ZoneId);
            }),
            Task.Run(async () =>
            {
                // Each task opens its own context because an EF Core DbContext does not support
                // concurrent operations.
                await using var db = ProgramShared.CreateContext(false);
                // Start and end dates that are null take the sentinels here, so PipeContract dates
                // are never null.
                pipelineContracts = await db.PipelineContracts
                    .Where(p => p.ProductId == productId)
                    .Select(p => new {p.Id, StartDate = p.StartDate, EndDate = p.EndDate, p.IsCapacityRelease, p.DemandCharge, p.RateUnitTimeOption})
                    .AsNoTracking()
                    .ToDictionaryAsync(p => p.Id, p => new PipeContract{
                        StartDate = p.StartDate ?? noStartDate,
                        EndDate = p.EndDate ?? noEndDate,
                        IsCapacityRelease = p.IsCapacityRelease,
                        DemandCharge = p.DemandCharge,
                        RateUnitTimeOption = p.RateUnitTimeOption
                    });
            }),
            Task.Run(async () =>
            {
                await using var db = ProgramShared.CreateContext(false);
                // Contracts without a rate schedule are left out, and GetRate returns null for
                // them.
                PipelineRateScheduleIDsByContractID = await db.PipelineContracts
                    .Where(pc => pc.RateScheduleId.HasValue)
                    .Select(pc => new {pc.Id, pc.RateScheduleId})
                    .AsNoTracking()
                    .ToDictionaryAsync(x => x.Id, x => x.RateScheduleId.GetValueOrDefault());
            }),
            Task.Run(async () =>
            {
                await using var db = ProgramShared.CreateContext(false);
                // Tariffs grouped by rate schedule id, which is what GetRate holds after its
                // contract lookup.
                PipelineTariffs = await db.PipelineTariffs
                    .AsNoTracking()
                    .GroupBy(x => x.RateScheduleId)
                    .ToDictionaryAsync(x => x.Key, x => x.Select(y => y));
            }),
            Task.Run(async () =>
            {
                await using var db = ProgramShared.CreateContext(false);
                // Tariff data rows grouped by tariff id; these carry the zone pair, season and
                // rate.
                PipelineTariffDatas = await db.PipelineTariffData
                    .AsNoTracking()
                    .GroupBy(x => x.TariffId)
                    .ToDictionaryAsync(x => x.Key, x => x.Select(y => y));
            }),
            Task.Run(async () =>
            {
                await using var db = ProgramShared.CreateContext(false);
                // Discounted rates grouped by rate schedule id, scanned by GetDiscountedRate
                // before any tariff.
                PipelineRateDiscounteds = await db.PipelineRateDiscounteds
                    .AsNoTracking()
                    .GroupBy(x => x.RateScheduleId)
                    .ToDictionaryAsync(x => x.Key, x => x.Select(y => y));
            }),
            Task.Run(async () =>
            {
                await using var db = ProgramShared.CreateContext(false);
                // From and to rows grouped by discounted rate id; they list the meters or zones a
                // discount covers.
                PipelineRateDiscountedFromTos = await db.PipelineRateDiscountedFromTos
                    .AsNoTracking()
                    .GroupBy(x => x.DiscountedRateId)
                    .ToDictionaryAsync(x => x.Key, x => x.Select(y => y));
            })};
        await Task.WhenAll(tasks);
    }

    /// <summary>
    /// GetOrAdd may run the factory more than once when two threads first ask for the same day, but
    /// only one result is stored.
    /// </summary>
    private PtrsAndExcludedPair GetDataForGasDay(DateOnly gasDay)
        => DatePtrPairs.GetOrAdd(gasDay, day =>
        {
            using var db = ProgramShared.CreateContext(false);
            // This local shadows the meterPtrs field; it holds the one chosen PTR row per meter
            // for the day.
            var meterPtrs = GetMeterPTRs(db, day);

            var mtrPtrIds = meterPtrs.Select(x => x.Id);
            // Exclusions are read only for the chosen PTR rows, keyed by PTR row id and
            // counterparty id with a value comparer so new keys match.
            var excluded = db.MeterPtrExcludeds
                .AsNoTracking()
                .Where(mpe => mtrPtrIds.Contains(mpe.MeterPtrId))
                .ToLookup(x => new MeterCounterpartyKey { MeterPtrID = x.MeterPtrId, CounterpartyID = x.CounterpartyId }, new MeterCounterpartyComparer());
            // ToDictionary on meter id throws if two rows for one meter tie on both effective date
            // and data date.
            return new PtrsAndExcludedPair
            {
                RecentPtrs = meterPtrs.ToDictionary(x => x.MeterId),
                MeterPtrExcludeds = excluded
            };
        });

    /// <summary>
    /// Picks one PTR row per meter: the latest effective date on or before the given day, then the
    /// latest data date among those. For example, rows dated effective Mar 1 data Mar 2, effective
    /// Mar 1 data Mar 10 and effective May 1 give, for Apr 15, the Mar 1 and Mar 10 row.
    /// </summary>
    private List<MeterPtr> GetMeterPTRs(MyDbContext db, DateOnly LastEffectiveDate)
    {
        var asOf = DateOnly.FromDateTime(DateTime.Today);
        // The field is filled on the first call with rows whose data date is on or before that
        // day's date, then reused for every later gas day; an empty result is queried again next
        // time.
        if (meterPtrs.Count == 0)
        {
            meterPtrs = db.MeterPtrs.Where(q => q.DataDate <= asOf).ToList();
        }
        var qryMtrPtr = meterPtrs
            .Where(v => v.EffectiveDate <= LastEffectiveDate);

        var maxEffectiveDates = qryMtrPtr.GroupBy(a => a.MeterId)
            ?.Select(g => new { MeterID = g.Key, MaxEffectiveDate = g.Max(a => a.EffectiveDate) });
        var latestEffectivePtrs = from a in qryMtrPtr
                                  join ld in maxEffectiveDates on (
                                  a.MeterId, a.EffectiveDate) equals (ld.MeterID, ld.MaxEffectiveDate)
                                  select a;

        // Second pass breaks ties among rows sharing a meter's latest effective date by taking the
        // newest data date.
        var maxDataDates = latestEffectivePtrs.GroupBy(a => new { a.MeterId, a.EffectiveDate })
            ?.Select(g => new { g.Key.MeterId, g.Key.EffectiveDate, MaxDataDate = g.Max(a => a.DataDate) });

        var rslt = from a in latestEffectivePtrs
                   join ld in maxDataDates on (a.MeterId, a.EffectiveDate, a.DataDate)
                   equals (ld.MeterId, ld.EffectiveDate, ld.MaxDataDate)
                   select a;

        return rslt.ToList();
    }

    /// <summary>
    /// Returns the PTR recorded on a gas supply row for this exact day, deal, transfer deal, meter
    /// and contract, or null when there is none.
    /// </summary>
    private double? GetPtrPercentAsOf(DateOnly gasDay, int? dealId, int? transferDealId, int meterId, int pipelineContractId)
    {
        var dictionary = _PtrsAsOfDate.GetOrAdd(gasDay, (day) =>
        {
            using var db = ProgramShared.CreateContext(false);
            // All supply rows with a PTR for the day are loaded at once; a null meter id becomes
            // 0, and two rows equal under SupplyPtrComparer make ToDictionary throw.
            return db.GasSupplies
                .AsNoTracking()
                .Where(s => s.Date == gasDay && s.Ptr.HasValue)
                .ToDictionary(x => new SupplyPtrKey { Date = x.Date, DealId = x.DealId, TransferDealId = x.TransferDealId, MeterID = x.MeterId.GetValueOrDefault(), PipelineContractId = x.PipelineContractId }, x => x.Ptr, new SupplyPtrComparer());
        });
        // Stored values come only from rows with a PTR, so a found entry always holds a value.
        if (!dictionary.TryGetValue(new SupplyPtrKey { Date = gasDay, DealId = dealId, TransferDealId = transferDealId, MeterID = meterId, PipelineContractId = pipelineContractId }, out var ptr))
        {
            return null;
        }
        return ptr;
    }

    //the lookup needs to block it out with the attached lookup on the meter ptrs
    public double? GetPtrPercent(DateOnly GasDay, int FromMeterID, int? ToMeterID, int? SupplyCounterpartyID, int? supplyDealId, int? supplyTransferDealId, int? pipelineContractId)
    {
        // A supply-level PTR is tried first; the meter PTR is used only when that gives nothing.
        double? PtrRate = null;
        // The supply lookup needs a contract and at least one of the deal ids, since those form
        // the key.
        if(((supplyDealId.HasValue || supplyTransferDealId.HasValue) && pipelineContractId.HasValue))
        {
            PtrRate = GetPtrPercentAsOf(GasDay, supplyDealId, supplyTransferDealId, FromMeterID, pipelineContractId.Value);
        }
        if (!PtrRate.HasValue)
        {
            var ptrsAndExcluded = GetDataForGasDay(GasDay);
            // The fallback is keyed by the from meter only and uses the latest meter PTR effective
            // on the gas day.
            if (ptrsAndExcluded.RecentPtrs.TryGetValue(FromMeterID, out var ptr))
            {
                bool isExcluded = false;

                if (SupplyCounterpartyID is int cptId)
                {
                    var key = new MeterCounterpartyKey
                    {
                        MeterPtrID = ptr.Id,
                        CounterpartyID = SupplyCounterpartyID.Value,
                    };

                    // Exclusion only blocks the meter PTR fallback; a supply-level PTR found
                    // earlier is returned even for an excluded counterparty.
                    if (ptrsAndExcluded.MeterPtrExcludeds != null && ptrsAndExcluded.MeterPtrExcludeds.Contains(key))
                    {
                        isExcluded = true;
                    }
                }
                if (!isExcluded)
                {
                    PtrRate = ptr.Ptr;
                }
            }
        }
        // With a rate, a missing to meter gives null, a different to meter gives the rate and the
        // same meter gives 0.
        if (!PtrRate.HasValue)
        {
            return null;
        }

        else if (!ToMeterID.HasValue)
        {
            return null;
        }
        else if (ToMeterID != FromMeterID)
        {
            return PtrRate;
        }
        else
        {
            return 0;
        }

    }
    public double? GetFuelPercent(int? PipelineContractID, DateOnly GasDay, int FromMeterID, int ToMeterID)
    {
        //We don't get the fuel if it is the same inlet/outlet meter id
        double? FuelPercentRate = null;
        if (FromMeterID != ToMeterID)
        {
            // Contracts outside this product return null here without entering GetRate.
            if (PipelineContractID.HasValue && pipelineContracts.ContainsKey(PipelineContractID.Value))
            {
                FuelPercentRate = GetRate(PipelineContractID, GasDay, FromMeterID, ToMeterID, TariffType.FuelLoss);
            }
        }
        return FuelPercentRate;
    }
    public double? GetRate(
        int? PipeContractId,
        DateOnly GasDay,
        int FromMeterID,
        int ToMeterID,
        TariffType TariffType
    )
    {
        // Returns null unless both meter ids are positive, the contract belongs to this product
        // and has a rate schedule, and the gas day lies within the contract's dates.
        int ZoneFromID;
        int ZoneToID;
        double? ReturnValue = null;
        double? ReturnRate = null;
        int TariffTypeID = (int)TariffType;
        if (ToMeterID > 0
            && FromMeterID > 0
            && PipeContractId.HasValue
            && pipelineContracts.TryGetValue(PipeContractId.Value, out var contract)
            && PipelineRateScheduleIDsByContractID.ContainsKey(PipeContractId.Value)
            )
        {
            // Both ends are inclusive; a contract with no dates is open from the start sentinel to
            // the end sentinel.
            if (contract.StartDate <= GasDay && contract.EndDate >= GasDay)
            {
                // Zones are looked up before the discount check, so a meter outside this product
                // throws even when a discount would apply.
                ZoneFromID = zoneIdsByMeterId[FromMeterID];
                ZoneToID = zoneIdsByMeterId[ToMeterID];

                var PipelineRateScheduleID = PipelineRateScheduleIDsByContractID[PipeContractId.Value];

                // A matching discounted rate always wins over the tariff.
                ReturnRate = GetDiscountedRate(PipelineRateScheduleID, GasDay, FromMeterID, ToMeterID, TariffTypeID);
                if (!ReturnRate.HasValue)
                {
                    if (PipelineTariffs.TryGetValue(PipelineRateScheduleID, out var pTariffs))
                    {
                        // Only the newest tariff effective on or before the gas day counts; with
                        // tariffs effective Jan 1 and Jul 1, a Mar 15 gas day uses Jan 1.
                        var rateDates = pTariffs.Where(pt => pt.EffectiveDate <= GasDay && pt.TariffTypeId == TariffTypeID).Select(pt => pt.EffectiveDate);
                        if (rateDates.Any())
                        {
                            var MaxTariffDate = rateDates.Max();
                            // When several tariffs of this type share that date, the first one
                            // found is used.
                            var pTariff = pTariffs.Where(pt => pt.EffectiveDate == MaxTariffDate && pt.TariffTypeId == TariffTypeID).FirstOrDefault();
                            // The annual charge adjustment reads its rate from the tariff row
                            // itself and ignores zones and seasons.
                            if (TariffTypeID == (int)TariffType.AnnualChargeAdjustment)
                            {
                                ReturnValue = pTariff?.TariffRate;
                            }
                            else if (pTariff != null && PipelineTariffDatas.TryGetValue(pTariff.Id, out var pTariffDatas))
                            {
                                // Seasons are rebuilt in the gas day's year. A season runs from
                                // its start month and day to the last day of its end month. For
                                // example, an April 15 to October season covers April 15 through
                                // October 31. A season whose end month comes before its start month
                                // runs over the year end, as November to March. The first row that
                                // matches the zone pair and covers the day wins.
                                var seasons = pTariffDatas.Select(ptd => new
                                {
                                    ptd,
                                    SeasonStart = new DateOnly(GasDay.Year, ptd.SeasonStartMonth, ptd.SeasonStartDay)
                                })
                                .Select(a => new
                                {
                                    wp = a,
                                    SeasonEndDaysInMonth = DateTime.DaysInMonth(GasDay.Year, a.ptd.SeasonEndMonth)
                                })
                                .Select(a => new
                                {
                                    wp = a,
                                    SeasonEnd = new DateOnly(GasDay.Year, a.wp.ptd.SeasonEndMonth, a.SeasonEndDaysInMonth)
                                })
                                .Where(
                                w => w.wp.wp.ptd.ZoneFromId == ZoneFromID
                                && w.wp.wp.ptd.ZoneToId == ZoneToID
                                && (w.wp.wp.SeasonStart <= w.SeasonEnd
                                    ? w.wp.wp.SeasonStart <= GasDay && w.SeasonEnd >= GasDay
                                    : w.wp.wp.SeasonStart <= GasDay || w.SeasonEnd >= GasDay)
                                )
                                .Select(w => w.wp.wp.ptd);
                                // No matching zone pair or season leaves the result null even
                                // though a tariff exists.
                                if (seasons.Any())
                                {
                                    var sRate = seasons.First();
                                    ReturnValue = sRate.Rate;
                                }
                            }
                        }
                    }

                }
                else
                {
                    ReturnValue = ReturnRate;
                }
            }
            else
            {
                return null;
            }
        }
        return ReturnValue;
    }

    /// <summary>
    /// Sums commodity, annual charge adjustment, gathering, hurricane, other, demand and electric
    /// power charges for the day and meter pair. Each rate can be null and goes through Util.Nz to
    /// the double added here. The demand charge depends only on the contract and date, not on the
    /// meters.
    /// </summary>
    public double GetTransRate(
        int? ContractID,
        DateOnly NomDate,
        int FromMeterID,
        int ToMeterID,
        bool NonJurisdictional,
        bool IsAgency)
    {

        double CommodityCharge = Util.Nz(GetRate(ContractID, NomDate, FromMeterID, ToMeterID, TariffType.CommodityCharge));
        double Aca = Util.Nz(GetRate(ContractID, NomDate, FromMeterID, ToMeterID, TariffType.AnnualChargeAdjustment));
        double Gathering = Util.Nz(GetRate(ContractID, NomDate, FromMeterID, ToMeterID, TariffType.GatheringCharge));
        double Hurricane = Util.Nz(GetRate(ContractID, NomDate, FromMeterID, ToMeterID, TariffType.HurricaneCharge));
        double CommodityOther = Util.Nz(GetRate(ContractID, NomDate, FromMeterID, ToMeterID, TariffType.OtherCharge));
        double DemandCharge = Util.Nz(GetDemandCharge(ContractID, NomDate));
        double Electric = Util.Nz(GetRate(ContractID, NomDate, FromMeterID, ToMeterID, TariffType.ElectricPower));


        return CommodityCharge + Aca + Gathering + Hurricane + CommodityOther + DemandCharge + Electric;
    }

    /// <summary>
    /// Gives a demand charge only for capacity release contracts that carry one; otherwise null.
    /// </summary>
    private double? GetDemandCharge(int? ContractID, DateOnly NomDate)
    {
        double? ReturnValue = null;
        if (ContractID.HasValue)
        {
            // The indexer throws KeyNotFoundException for a contract not loaded for this product.
            var pipelineContract = pipelineContracts[ContractID.Value];
            if (true == pipelineContract.IsCapacityRelease)
            {
                if (pipelineContract.DemandCharge != null)
                {
                    // Option 1 returns the stored charge unchanged; any other value, null
                    // included, spreads it over the month's days, so 310 in a 31-day month gives
                    // 10.
                    if (pipelineContract.RateUnitTimeOption.GetValueOrDefault() == 1)
                    {
                        ReturnValue = pipelineContract.DemandCharge;
                    }
                    else
                    {
                        var demandCharge = pipelineContract.DemandCharge;
                        var daysInMonth = (double)DateTime.DaysInMonth(NomDate.Year, NomDate.Month);
                        ReturnValue = demandCharge == null ? null : (double)demandCharge / daysInMonth;
                    }
                }

            }
        }
        return ReturnValue;

    }

    /// <summary>
    /// Finds the newest discounted rate of this tariff type that covers both the from meter and the
    /// to meter on the gas day, or null.
    /// </summary>
    private double? GetDiscountedRate(int RateScheduleID, DateOnly GasDay, int FromMeterID, int ToMeterID, int TariffTypeID)
    {
        double? FinalRate = null;
        if (PipelineRateDiscounteds.TryGetValue(RateScheduleID, out var pipelineRateDiscounteds))
        {
            // Both dates are inclusive, and newest effective date comes first, so the first
            // discount that passes both checks is the one returned.
            var candidateRates = pipelineRateDiscounteds
                .Where(r => r.EffectiveDate <= GasDay && r.EndDate >= GasDay && r.TariffTypeId == TariffTypeID)
                .OrderByDescending(r => r.EffectiveDate);

            foreach (var discountedRate in candidateRates)
            {
                bool FromValid = false;
                bool ToValid = false;
                var discountedFromTos = new List<PipelineRateDiscountedFromTo>();
                // A discount with no from or to rows can still match, but only when both of its
                // sides are set to all zones and all meters.
                if (PipelineRateDiscountedFromTos != null && PipelineRateDiscountedFromTos.TryGetValue(discountedRate.Id, out var fromTos))
                {
                    discountedFromTos = fromTos.ToList();
                }

                // Only all zones plus all meters accepts any from meter; all zones alone falls
                // through to the meter list check.
                if (discountedRate.AreAllFromZonesSelected && discountedRate.AreAllFromMetersSelected)
                {
                    FromValid = true;
                }
                else if (discountedRate.AreAllFromMetersSelected)
                {
                    // With all meters but chosen zones, the from meter's zone must appear on a
                    // from row; this lookup throws for a meter outside this product.
                    int ZoneID = zoneIdsByMeterId[FromMeterID];
                    List<PipelineRateDiscountedFromTo> fromToList = new();
                    if (discountedFromTos != null)
                    {
                        fromToList = (from x in discountedFromTos
                                      where x.IsFrom
                                          && x.ZoneId == ZoneID
                                      select x).ToList();
                    }
                    if (fromToList != null && fromToList.Any())
                    {
                        FromValid = true;
                    }
                }
                else
                {
                    // Otherwise the from meter itself must appear on a from row.
                    List<PipelineRateDiscountedFromTo> fromToList = new();
                    if (discountedFromTos != null)
                    {
                        fromToList = (from x in discountedFromTos
                                      where x.IsFrom
                                          && x.MeterId == FromMeterID
                                      select x).ToList();
                    }
                    if (fromToList != null && fromToList.Count != 0)
                    {
                        FromValid = true;
                    }
                }

                // The to side is checked only after the from side passes, using rows where IsFrom
                // is false and the same three cases.
                if (FromValid)
                {
                    if (discountedRate.AreAllToZonesSelected
                        && discountedRate.AreAllToMetersSelected)
                    {
                        ToValid = true;
                    }
                    else if (discountedRate.AreAllToMetersSelected && discountedFromTos != null)
                    {
                        int ZoneID = zoneIdsByMeterId[ToMeterID];
                        var fromToList = (from x in discountedFromTos
                                          where !x.IsFrom
                                              && x.ZoneId == ZoneID
                                          select x).ToList();
                        if (fromToList.Count != 0)
                        {
                            ToValid = true;
                        }
                    }
                    else if (discountedFromTos != null)
                    {
                        var fromToList = (from x in discountedFromTos
                                          where !x.IsFrom
                                              && x.MeterId == ToMeterID
                                          select x).ToList();
                        if (fromToList.Count != 0)
                        {
                            ToValid = true;
                        }
                    }
                }

                // The loop stops at the first full match, so older discounts of the same type are
                // never reached.
                if (FromValid && ToValid)
                {
                    FinalRate = discountedRate.Rate;
                    break;
                }
            }
        }
        return FinalRate;
    }
    /// <summary>
    /// Contract fields GetRate and GetDemandCharge need; the dates already hold the sentinels in
    /// place of nulls.
    /// </summary>
    private class PipeContract
    {
        public DateOnly StartDate { get; set; }
        public DateOnly EndDate { get; set; }
        public bool? IsCapacityRelease { get; set; }
        public double? DemandCharge { get; set; }
        public int? RateUnitTimeOption { get; set; }
    }
    /// <summary>
    /// One gas day's cached result: the chosen PTR row per meter id and the exclusions keyed by PTR
    /// row and counterparty.
    /// </summary>
    private class PtrsAndExcludedPair
    {

        public Dictionary<int, MeterPtr> RecentPtrs { get; set; } = [];
        public ILookup<MeterCounterpartyKey, MeterPtrExcluded>? MeterPtrExcludeds { get; set; }
    }
    /// <summary>
    /// A class with reference equality by default, so the supply dictionary must use
    /// SupplyPtrComparer or lookups with a new key would never match.
    /// </summary>
    private class SupplyPtrKey
    {
        public int? DealId { get; set; }
        public int? TransferDealId { get; set; }
        public int MeterID { get; set; }
        public DateOnly Date { get; set; }

        public int? PipelineContractId { get; set; }
    }
    /// <summary>
    /// Null deal, transfer deal and contract ids compare as 0, so a key with DealId null equals one
    /// with DealId 0.
    /// </summary>
    private class SupplyPtrComparer : EqualityComparer<SupplyPtrKey?>
    {
        public override bool Equals(SupplyPtrKey? x, SupplyPtrKey? y)
        {
            return x?.Date == y?.Date
                && x?.DealId.GetValueOrDefault() == y?.DealId.GetValueOrDefault()
                && x?.MeterID == y?.MeterID
                && x?.TransferDealId.GetValueOrDefault() == y?.TransferDealId.GetValueOrDefault()
                && x?.PipelineContractId.GetValueOrDefault() == y?.PipelineContractId.GetValueOrDefault();
        }

        /// <summary>
        /// Hashes the same values with nulls as 0, keeping equal keys on equal hashes; XOR lets
        /// swapped values collide, but Equals still tells them apart.
        /// </summary>
        public override int GetHashCode(SupplyPtrKey obj)
        {
            return obj.Date.GetHashCode() ^ (obj.DealId ?? 0).GetHashCode() ^ obj.MeterID.GetHashCode() ^ (obj.TransferDealId ?? 0).GetHashCode() ^ (obj.PipelineContractId ?? 0).GetHashCode();
        }
    }
    private class MeterCounterpartyKey
    {
        public int MeterPtrID { get; set; }
        public int CounterpartyID { get; set; }
    }

    /// <summary>
    /// Value equality on both ids; without it Contains in GetPtrPercent would compare references
    /// and never find an exclusion.
    /// </summary>
    private class MeterCounterpartyComparer : EqualityComparer<MeterCounterpartyKey>
    {
        public override bool Equals(MeterCounterpartyKey x, MeterCounterpartyKey y)
        {
            return x?.CounterpartyID == y?.CounterpartyID
                && x?.MeterPtrID == y?.MeterPtrID;
        }

        public override int GetHashCode(MeterCounterpartyKey obj)
        {
            return obj.MeterPtrID.GetHashCode() ^ obj.CounterpartyID.GetHashCode();
        }
    }
}
