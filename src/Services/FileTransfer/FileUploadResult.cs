namespace ObneBex
{
    /// <summary>
    /// The outcome of one file or image upload. On success Url is the address the server
    /// published the file under; on failure ErrorMessage says why.
    /// </summary>
    internal sealed class FileUploadResult
    {
        public bool Success { get; set; }
        public string Url { get; set; }
        public string ErrorMessage { get; set; }
        public string OriginalFileName { get; set; }
        public long SizeBytes { get; set; }
        public string ShareType { get; set; }
    }
}
