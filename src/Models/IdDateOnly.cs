/*
 * Pairs an id with a nullable date-only value and compares by value. Equals and the hash code both
 * use the id and the date, and == goes through the default comparer, which handles null operands.
 */
namespace Fast.Models
{
    [Serializable]
    public class IdDateOnly : IEquatable<IdDateOnly>
    {
        public int Id;
        public DateOnly? Date;

        public IdDateOnly() { }

        public IdDateOnly(int Id, DateOnly? Date)
        {
            this.Id = Id;
            this.Date = Date;
        }
        public override bool Equals(object obj)
        {
            return Equals(obj as IdDateOnly);
        }
        public bool Equals(IdDateOnly other)
        {
            // Two pairs with the same id and both dates null are equal, because lifted == counts
            // null as equal to null. A null other never matches.
            return Id == other?.Id && Date == other?.Date;
        }
        public override int GetHashCode()
        {
            return HashCode.Combine(Id, Date);
        }
        public static bool operator ==(IdDateOnly pair1, IdDateOnly pair2)
        {
            return EqualityComparer<IdDateOnly>.Default.Equals(pair1, pair2);
        }
        public static bool operator !=(IdDateOnly pair1, IdDateOnly pair2)
        {
            return !(pair1 == pair2);
        }
    }
}
