/*
 * Pairs an id and a display name with an active flag, and compares by value. Equality and the hash
 * code cover all three fields, and == goes through the default comparer.
 */
namespace Fast.Models
{
    [Serializable]
    public class IdNameActive : IEquatable<IdNameActive>
    {
        public int Id;
        public string Name = "";
        public bool IsActive;

        public IdNameActive() { }

        public IdNameActive(int Id, string Name, bool IsActive)
        {
            this.Id = Id;
            // The inactive prefix is stored in Name itself. For example, (7, "Main", false) stores
            // "{Inactive} Main", and equality and hashing then compare that prefixed text.
            this.Name = IsActive ? Name : "{Inactive} " + Name;
            this.IsActive = IsActive;
        }
        public override bool Equals(object obj)
        {
            return Equals(obj as IdNameActive);
        }
        public bool Equals(IdNameActive other)
        {
            return Id == other?.Id
                    && Name == other?.Name
                    && IsActive == other?.IsActive;
        }
        public override int GetHashCode()
        {
            return HashCode.Combine(Id, Name, IsActive);
        }
        public static bool operator ==(IdNameActive pair1, IdNameActive pair2)
        {
            return EqualityComparer<IdNameActive>.Default.Equals(pair1, pair2);
        }
        public static bool operator !=(IdNameActive pair1, IdNameActive pair2)
        {
            return !(pair1 == pair2);
        }
    }
}
