/*
 * Holds a fax provider name, an outside line code and the local area codes, all empty by default.
 */
namespace Fast.Models
{
    public class FaxSetting
    {
        public string Provider = "";
        public string OutsideLineCode = "";
        public List<string> LocalAreaCodes = [];
    }
}
