/*
 * Describes a pipe by its id, name and short name, its gas or crude flags, and its related product
 * and utility ids.
 */
namespace Fast.Models
{
    public class PipeInfo
    {
        public int PipeId;
        public bool IsGasPipe;
        public bool IsCrudePipe;
        public string PipeName = "";
        public string PipeShort = "";
        public List<int> ProductIds = [];
        public List<int> UtilityIds = [];
    }
}
