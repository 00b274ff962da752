/*
 * Converts volumes and prices between units of measure using conversion factors and unit-price
 * combinations cached in static dictionaries shared by every instance. Each construction calls
 * PreLoadData, which reloads both tables from the database when either is empty or the last load
 * is over a day old. Only one thread loads at a time, and the others wait only until the very
 * first load has finished. GetPrice resolves each combination to its unit of measure and then
 * reuses GetVolume with the direction reversed.
 */
using Fast.Database.Models;
using Fast.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Fast.Logic.Valuation
{
    public class UnitConverter
    {
        /// <summary>
        /// Keyed by the from/to unit pair through VolumeConversionItemComparer, it holds both
        /// stored and derived reverse factors and is replaced as a whole on reload.
        /// </summary>
        private static Dictionary<MeasureConversionItem, double> measureConversions = new();
        private static Dictionary<int, UnitPriceCombinationitem> unitpriceCombinations = new();
        private static readonly SemaphoreSlim DataRefreshSemaphore = new SemaphoreSlim(1, 1); // Ensures only one refresh at a time
        /// <summary>
        /// MinValue means no load has finished yet, and threads that lose the refresh race in
        /// PreLoadData poll for it to change.
        /// </summary>
        private static DateTime LastDataRefresh = DateTime.MinValue;
        private static TimeSpan RefreshInterval { get; set; } = TimeSpan.FromDays(1);


        public UnitConverter()
        {
            PreLoadData();
        }

        public double GetVolume(int fromUnitOfMeasureId, int toUnitOfMeasureId, double volumeToConvert)
        {
            // Zero needs no factor, and a positive unit converted to itself is unchanged. Equal
            // ids of zero or below still go to the lookup and throw unless such a pair was loaded.
            if (volumeToConvert == 0 || (fromUnitOfMeasureId == toUnitOfMeasureId && fromUnitOfMeasureId > 0 && toUnitOfMeasureId > 0))
            {
                return volumeToConvert;
            }

            var conversionKey = new MeasureConversionItem() { FromUnitOfMeasureId = fromUnitOfMeasureId, ToUnitOfMeasureId = toUnitOfMeasureId };
            // The factor multiplies: a stored row 1→2 with factor 1000 turns 5 into 5000, and the
            // derived 2→1 factor 0.001 turns 5000 back into 5.
            if (measureConversions.TryGetValue(conversionKey, out double conversionFactor))
            {
                return conversionFactor * volumeToConvert;
            }

            throw new KeyNotFoundException("The specified combination of units didn't return a valid Conversion Factor.");
        }

        public double GetPrice(int fromUnitPriceCombinationId, int toUnitPriceCombinationId, double priceToConvert)
        {
            if (priceToConvert == 0 || (fromUnitPriceCombinationId == toUnitPriceCombinationId && fromUnitPriceCombinationId > 0 && toUnitPriceCombinationId > 0))
            {
                return priceToConvert;
            }

            // Both ids must be loaded combinations; otherwise the KeyNotFoundException names the
            // side that failed.
            if (!unitpriceCombinations.ContainsKey(fromUnitPriceCombinationId))
            {
                throw new KeyNotFoundException("The specified FromUnitPriceCombinationId does not exist.");
            }

            if (!unitpriceCombinations.ContainsKey(toUnitPriceCombinationId))
            {
                throw new KeyNotFoundException("The specified ToUnitPriceCombinationId does not exist.");
            }

            var fromUnitPriceCombination = unitpriceCombinations[fromUnitPriceCombinationId];
            var toUnitPriceCombination = unitpriceCombinations[toUnitPriceCombinationId];

            // A price is per unit, so it scales the opposite way to a volume. For example, 10 per
            // unit 1, with 1 unit 1 equal to 1000 unit 2, becomes GetVolume(2, 1, 10) = 10 × 0.001
            // = 0.01 per unit 2.
            return GetVolume(toUnitPriceCombination.UnitOfMeasureId, fromUnitPriceCombination.UnitOfMeasureId, priceToConvert);
        }


        private class UnitPriceCombinationitem
        {
            public int UnitOfMeasureId { get; set; }
            public int CurrencyTypeId { get; set; }
        }

        private class MeasureConversionItem
        {
            public int FromUnitOfMeasureId { get; set; }
            public int ToUnitOfMeasureId { get; set; }
            public double Factor { get; set; }
        }

        private class CurrencyConversionItem
        {
            public int FromCurrencyTypeId { get; set; }
            public int ToCurrencyTypeId { get; set; }
            public double Rate { get; set; }
        }


        /// <summary>
        /// Matches on the unit pair alone and ignores Factor. The XOR hash puts 1→2 and 2→1 in the
        /// same bucket, and Equals keeps them apart.
        /// </summary>
        private class VolumeConversionItemComparer : EqualityComparer<MeasureConversionItem>
        {
            public override bool Equals(MeasureConversionItem x, MeasureConversionItem y)
            {
                return x?.FromUnitOfMeasureId == y?.FromUnitOfMeasureId && x?.ToUnitOfMeasureId == y?.ToUnitOfMeasureId;
            }

            public override int GetHashCode(MeasureConversionItem obj)
            {
                return obj.ToUnitOfMeasureId.GetHashCode() ^ obj.FromUnitOfMeasureId.GetHashCode();
            }
        }

        private class CurrencyConversionItemComparer : EqualityComparer<CurrencyConversionItem>
        {
            public override bool Equals(CurrencyConversionItem x, CurrencyConversionItem y)
            {
                return x?.FromCurrencyTypeId == y?.FromCurrencyTypeId && x?.ToCurrencyTypeId == y?.ToCurrencyTypeId;
            }

            public override int GetHashCode(CurrencyConversionItem obj)
            {
                return obj.ToCurrencyTypeId.GetHashCode() ^ obj.FromCurrencyTypeId.GetHashCode();
            }
        }


        private static void PreLoadData()
        {
            var dataIsStale = DateTime.UtcNow - LastDataRefresh > RefreshInterval;
            var dataIsMissing = measureConversions.Count == 0 || unitpriceCombinations.Count == 0;

            if (dataIsMissing || dataIsStale)
            {
                // Wait(0) returns at once, so a thread that loses the race does not reload. It
                // blocks only while no load has ever finished, and otherwise goes on with the
                // current dictionaries.
                if (DataRefreshSemaphore.Wait(0)) // non-blocking check if the refresh process can start
                {
                    try
                    {
                        LoadMeasureConversion();
                        LoadPriceCombinations();
                    }
                    finally
                    {
                        // Set in finally so that a failed load still ends the waiting loop below.
                        // The exception still reaches the constructor, and a table that is still
                        // empty triggers another attempt on the next construction.
                        LastDataRefresh = DateTime.UtcNow; // Update to the latest refresh time
                        DataRefreshSemaphore.Release();
                    }
                }
                else
                {
                    while (LastDataRefresh == DateTime.MinValue)
                    {
                        Thread.Sleep(100);
                    }
                }
            }
        }


        private static void LoadMeasureConversion()
        {
            using (MyDbContext context = ProgramShared.CreateContext(false))
            {
                var UOMData = context.UnitOfMeasureConversions.ToArray();
                var storedConversions = UOMData.Select(uvc => new MeasureConversionItem()
                {
                    FromUnitOfMeasureId = uvc.FromUnitOfMeasureId,
                    ToUnitOfMeasureId = uvc.ToUnitOfMeasureId,
                    Factor = uvc.ConversionFactor
                });

                // Each stored row also yields its inverse factor, so storing one direction per
                // pair is enough. The Distinct below drops repeated pairs, so ToDictionary never
                // meets a duplicate key.
                var reverseConversions = UOMData.Select(uvc => new MeasureConversionItem()
                {
                    FromUnitOfMeasureId = uvc.ToUnitOfMeasureId,
                    ToUnitOfMeasureId = uvc.FromUnitOfMeasureId,
                    Factor = 1 / uvc.ConversionFactor
                });

                // A stored pair wins over a reverse made from the other direction (or from itself).
                IEnumerable<MeasureConversionItem> list = storedConversions.Concat(reverseConversions).Distinct(new VolumeConversionItemComparer());

                // Use the custom comparer to create the Dictionary
                measureConversions = list.ToDictionary(x => x, x => x.Factor, new VolumeConversionItemComparer());
            }
        }

        private static void LoadPriceCombinations()
        {
            using (MyDbContext context = ProgramShared.CreateContext(false))
            {
                // Keyed by each combination's Id; ToDictionary throws if two rows share an Id.
                unitpriceCombinations = context.UnitPriceCombinations.ToDictionary(x => x.Id, x => new UnitPriceCombinationitem()
                {
                    CurrencyTypeId = x.CurrencyTypeId,
                    UnitOfMeasureId = x.UnitOfMeasureId
                });
            }
        }
    }
}
