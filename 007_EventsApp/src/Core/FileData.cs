namespace EventsApp.Core
{
    /// <summary>
    /// A file picked or to be saved through IFilePicker.
    /// </summary>
    public class FileData
    {
        public string FileName { get; set; }
        public string FilePath { get; set; }
    }
}
