/*
 * Small mutable holders that pair a deal id, index id, number or integer with a DateOnly.
 * IntegerDatePair carries its own value equality and hash, so it works directly as a dictionary or
 * set key. DealIdDatePair and IndexDatePair compare by reference unless DealIdDateComparer or
 * IndexDateComparer is handed to the collection.
 */
using System;
using System.Collections.Generic;

namespace Fast.Logic.Valuation.Pairs
{
    public class DealIdDatePair
    {
        public int DealId;
        public DateOnly Date;

        public DealIdDatePair()
        {

        }

        public DealIdDatePair(int DealId, DateOnly Date)
        {
            this.DealId = DealId;
            this.Date = Date;
        }
    }

    public class IndexDatePair
    {
        public int IndexId;
        public DateOnly PriceDate;

        public IndexDatePair()
        {

        }

        public IndexDatePair(int IndexId, DateOnly PriceDate)
        {
            this.IndexId = IndexId;
            this.PriceDate = PriceDate;
        }
    }


    public class DoubleDatePair
    {
        public double Double;
        public DateOnly Date;

        public DoubleDatePair()
        {

        }

        public DoubleDatePair(double Double, DateOnly Date)
        {
            this.Double = Double;
            this.Date = Date;
        }
    }

    public class IntegerDatePair : IEquatable<IntegerDatePair>
    {
        public int Integer;
        public DateOnly Date;

        public IntegerDatePair()
        {

        }

        public IntegerDatePair(int integer, DateOnly date)
        {
            Integer = integer;
            Date = date;
        }
        
        public override bool Equals(object obj) 
        {
            // A null or non-IntegerDatePair argument becomes null here, and the typed Equals then
            // returns false because an int compared with a null int? is false.
            return Equals(obj as IntegerDatePair);
        } 
        
        
        public bool Equals(IntegerDatePair other) 
        {
            return Integer == other?.Integer && Date == other?.Date;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Integer, Date);
        }


        public static bool operator ==(IntegerDatePair pair1, IntegerDatePair pair2)
        {
            // EqualityComparer.Default settles nulls first (both null are equal, one null is
            // unequal) and only then calls Equals, so this operator never recurses into itself.
            return EqualityComparer<IntegerDatePair>.Default.Equals(pair1, pair2);
        }

        public static bool operator !=(IntegerDatePair pair1, IntegerDatePair pair2)
        {
            return !(pair1 == pair2);
        }
    }


    public class DealIdDateComparer : IEqualityComparer<DealIdDatePair>
    {
        public bool Equals(DealIdDatePair x, DealIdDatePair y)
        {

            // Unlike IntegerDatePair, two null pairs count as equal here, since both lifted
            // comparisons see null == null.
            return x?.DealId == y?.DealId && x?.Date == y?.Date;
        }

        public int GetHashCode(DealIdDatePair obj)
        {
            // The pair must not be null. XOR of the two field hashes gives equal pairs equal
            // hashes.
            return obj.DealId.GetHashCode() ^ obj.Date.GetHashCode();
        }
    }





    public class IndexDateComparer : IEqualityComparer<IndexDatePair>
    {
        public bool Equals(IndexDatePair x, IndexDatePair y)
        {

            return x?.IndexId == y?.IndexId && x?.PriceDate == y?.PriceDate;
        }

        public int GetHashCode(IndexDatePair obj)
        {
            return obj.IndexId.GetHashCode() ^ obj.PriceDate.GetHashCode();
        }
    }

}
