/*
 * Carries the options for formatting one volume as independent settable properties, and nothing
 * here checks them or requires any to be set.
 */
namespace ObtaLio
{
    public class FormatVolumeInfo
    {
        public string VolumeId { get; set; }
        public string FileSystem { get; set; }
        public string VolumeLabel { get; set; }
        public long BlockSize { get; set; }
        public bool QuickFormat { get; set; }
        public bool Compression { get; set; }
        public string Optional { get; set; }
        public string Parameters { get; set; }
    }
}
