/*
 * Pairs an id with a name and compares by value. Equals and the hash code both use the id and the
 * name, and == goes through the default comparer, which handles null operands.
 */
using System;
using System.Collections.Generic;

namespace Fast.Models
{
    [Serializable]
    public class IdName : IEquatable<IdName>
    {
        public int Id;
        public string Name = "";

        public IdName() { }

        public IdName(int Id, string Name)
        {
            this.Id = Id;
            this.Name = Name;
        }
        public override bool Equals(object obj)
        {
            return Equals(obj as IdName);
        }
        public bool Equals(IdName other)
        {
            // Names are compared with string ==, which is ordinal and case-sensitive, so (1, "A")
            // and (1, "a") are different pairs.
            return Id == other?.Id &&
                    Name == other?.Name;
        }
        public override int GetHashCode()
        {
            return HashCode.Combine(Id, Name);
        }
        public static bool operator ==(IdName pair1, IdName pair2)
        {
            return EqualityComparer<IdName>.Default.Equals(pair1, pair2);
        }
        public static bool operator !=(IdName pair1, IdName pair2)
        {
            return !(pair1 == pair2);
        }
    }
}
