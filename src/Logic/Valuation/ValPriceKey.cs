/*
 * Value-equality key of index id, date and price type, so lookups with the same three values land
 * on the same dictionary entry. All three fields feed both Equals and HashCode.Combine. Equals
 * with null or a non-ValPriceKey object returns false because the lifted comparisons against a
 * null other are false.
 */
using Fast.Models.Enums;
using System;
using System.Collections.Generic;

namespace Fast.Logic.Valuation
{

    [Serializable]
    public class ValPriceKey : IEquatable<ValPriceKey>
    {
        public int IndexId;
        public DateOnly Date;
        public ValPriceType PriceType;

        public ValPriceKey()
        {

        }

        public ValPriceKey(int IndexId, DateOnly Date, ValPriceType PriceType)
        {
            this.IndexId = IndexId;
            this.Date = Date;
            this.PriceType = PriceType;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ValPriceKey);
        }

        public bool Equals(ValPriceKey other)
        {
            return IndexId == other?.IndexId && Date == other?.Date && PriceType == other?.PriceType;
        }
        public override int GetHashCode()
        {
            return HashCode.Combine(IndexId, Date, PriceType);
        }


        /// <summary>
        /// Two null keys are equal; one null key is not equal to a non-null key.
        /// </summary>
        public static bool operator ==(ValPriceKey pair1, ValPriceKey pair2)
        {
            return EqualityComparer<ValPriceKey>.Default.Equals(pair1, pair2);
        }

        public static bool operator !=(ValPriceKey pair1, ValPriceKey pair2)
        {
            return !(pair1 == pair2);
        }
    }
}
