namespace EventsApp.Core
{
    /// <summary>
    /// A file picked or to be saved through IFilePicker: its name, where it is and its bytes.
    /// </summary>
    public class FileData
    {
        public string FileName { get; set; }
        public string FilePath { get; set; }
        public byte[] DataArray { get; set; }
    }
}
