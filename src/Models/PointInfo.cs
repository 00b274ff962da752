/*
 * Describes a point with its pipe's id and name, its gas, crude and active flags, and the ids of
 * related utilities, products and counterparties.
 */
namespace Fast.Models
{
    public class PointInfo
    {
        public int PointId;
        public int PipeId;
        public bool IsGasPoint;
        public bool IsCrudePoint;
        public bool IsActive;

        public string PointName = "";
        public string PipeName = "";

        public List<int> UtilityIds = [];
        public List<int> ProductIds = [];
        public List<int> CounterpartyIds = [];
    }
}
