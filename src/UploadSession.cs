// Upload session record (for resume bookkeeping, restart-safe).
namespace MeldeZa.Wpf
{
    /// <summary>
    /// Plain properties with no logic. Any rule linking Done, Total and FileTicks must be kept by
    /// whatever code fills them.
    /// </summary>
    internal class UploadSession
    {
        public string Path { get; set; }
        public string FolderId { get; set; }
        public long Total { get; set; }
        public string Tracker { get; set; }
        public long Done { get; set; }
        public long FileTicks { get; set; }
        public string Updated { get; set; }
    }
}
