namespace EventsWS.Models
{
    /// <summary>
    /// A privacy text; MD5Text identifies the accepted version.
    /// </summary>
    public class PrivacyModel
    {
        public string Title { get; set; }
        public string Text { get; set; }
        public string MD5Text { get; set; }
        public string LinkReadMore { get; set; }
    }
}
