/*
 * Names a zone by its id and links it to its pipe through the pipe id.
 */
namespace Fast.Models
{
    public class ZoneInfo
    {
        public int ZoneId { get; set; }
        public int PipeId { get; set; }

        public string ZoneName { get; set; } = "";
    }
}
