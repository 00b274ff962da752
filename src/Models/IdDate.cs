/*
 * Pairs an id with a nullable date and compares by value. Equality and the hash code both use the
 * id and the date, and == goes through the default comparer, which handles null operands.
 */
namespace Fast.Models
{
    [Serializable]
    public class IdDate : IEquatable<IdDate>
    {
        public int Id;
        public DateTime? Date;

        public IdDate() { }

        public IdDate(int Id, DateTime? Date)
        {
            this.Id = Id;
            this.Date = Date;
        }
        public override bool Equals(object obj)
        {
            return Equals(obj as IdDate);
        }
        public bool Equals(IdDate other)
        {
            // When other is null, the lifted comparison of other?.Id with an int is false, so no
            // instance equals null.
            return Id == other?.Id && Date == other?.Date;
        }
        public override int GetHashCode()
        {
            return HashCode.Combine(Id, Date);
        }
        public static bool operator ==(IdDate pair1, IdDate pair2)
        {
            return EqualityComparer<IdDate>.Default.Equals(pair1, pair2);
        }
        public static bool operator !=(IdDate pair1, IdDate pair2)
        {
            return !(pair1 == pair2);
        }
    }
}
