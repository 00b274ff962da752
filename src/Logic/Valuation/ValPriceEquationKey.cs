/*
 * Value-equality key made of an equation string, a date and a price type. Equals, GetHashCode and
 * == all compare the three fields, so two separately built keys with the same contents match. ==
 * goes through EqualityComparer.Default, which settles null operands before calling Equals.
 */
using Fast.Models.Enums;
using System;
using System.Collections.Generic;

namespace Fast.Logic.Valuation
{
    [Serializable]
    public class ValPriceEquationKey : IEquatable<ValPriceEquationKey>
    {
        /// <summary>
        /// Compared with string ==, so equations differing only in case or spacing give different
        /// keys.
        /// </summary>
        public string Equation = "";
        public DateOnly Date;
        public ValPriceType PriceType;

        public ValPriceEquationKey()
        {

        }

        public ValPriceEquationKey(string Equation, DateOnly Date, ValPriceType PriceType)
        {
            this.Equation = Equation;
            this.Date = Date;
            this.PriceType = PriceType;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ValPriceEquationKey);
        }

        public bool Equals(ValPriceEquationKey other)
        {
            return Equation == other?.Equation && Date == other?.Date && PriceType == other?.PriceType;
        }
        public override int GetHashCode()
        {
            return HashCode.Combine(Equation, Date, PriceType);
        }

        public static bool operator ==(ValPriceEquationKey pair1, ValPriceEquationKey pair2)
        {
            return EqualityComparer<ValPriceEquationKey>.Default.Equals(pair1, pair2);
        }

        public static bool operator !=(ValPriceEquationKey pair1, ValPriceEquationKey pair2)
        {
            return !(pair1 == pair2);
        }
    }
}
