/*
 * Describes an entity by its id, short and full names, active flag and child entity ids.
 */
namespace Fast.Models
{
    public class EntityInfo
    {
        public int EntityId;
        public string ShortName = "";
        public string FullName = "";
        public bool IsActive;
        public List<int> ChildIds = [];
    }
}
