/*
 * Names a utility by its id and lists the counterparty ids linked to it.
 */
namespace Fast.Models
{
    public class UtilityInfo
    {
        public int UtilityId { get; set; }
        public string UtilityName { get; set; } = "";

        public List<int> CounterpartyIds = [];
    }
}
