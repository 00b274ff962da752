/*
 * Describes a meter with the ids of its zone, pipe, point, utility, counterparty and product,
 * along with display names, related id lists and gas or crude flags.
 */
namespace Fast.Models
{
    public class MeterInfo
    {
        public int MeterId { get; set; }
        public int ZoneId { get; set; }
        public int PipeId { get; set; }
        public int PointId { get; set; }
        public int UtilityId { get; set; }
        public int CounterpartyId { get; set; }

        /// <summary>
        /// These three strings start as null despite their non-nullable type, so reading one before
        /// it is assigned gives null. The matching int lists start empty instead.
        /// </summary>
        public string PlantIdsStr { get; set; } = null!;
        public string PointIdsStr { get; set; } = null!;
        public string ProducerIdsStr { get; set; } = null!;

        public string MeterName { get; set; } = "";
        public string MeterNum { get; set; } = "";
        public string MeterPointAndName { get; set; } = "";
        public string MeterNameAndNum { get; set; } = "";

        public List<int> PlantIds { get; set; } = [];
        public List<int> PointIds { get; set; } = [];
        public List<int> ProducerIds { get; set; } = [];

        public bool IsGasMeter { get; set; }
        public bool IsCrudeMeter { get; set; }
        public int ProductId { get; set; }
    }
}
