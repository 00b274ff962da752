/*
 * Pairs a file's original name with the name it is stored under on disk. Both default to empty
 * strings, not null.
 */
namespace Fast.Models
{
    public class DocItem
    {
        public string FileNameOriginal { get; set; } = "";
        public string FileNameOnDisk { get; set; } = "";

        public DocItem() { }

        public DocItem(string fileNameOriginal, string fileNameOnDisk)
        {
            FileNameOriginal = fileNameOriginal;
            FileNameOnDisk = fileNameOnDisk;
        }
    }
}
