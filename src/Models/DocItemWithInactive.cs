/*
 * Holds the same original and on-disk file-name pair as a plain document item, plus a nullable
 * inactive date. The two-name constructor leaves that date null.
 */
namespace Fast.Models
{
    public class DocItemWithInactive
    {
        public string FileNameOriginal { get; set; } = "";
        public string FileNameOnDisk { get; set; } = "";
        public DateTime? inactiveDate { get; set; }

        public DocItemWithInactive() { }

        public DocItemWithInactive(string fileNameOriginal, string fileNameOnDisk)
        {
            FileNameOriginal = fileNameOriginal;
            FileNameOnDisk = fileNameOnDisk;
            inactiveDate = null;
        }

    }
}
