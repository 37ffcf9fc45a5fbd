using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace AppPagesModule
{
    /// <summary>
    /// A screen as the server describes it; PageType picks the view model, Payload holds its data.
    /// </summary>
    public class AppPage
    {
        public string PageType { get; set; }
        public string CorrelationId { get; set; }
        public string Title { get; set; }
        public bool ShowTitle { get; set; }
        public List<string> ListAccessGroup { get; set; } = new List<string>();
        public JObject Payload { get; set; }
    }
}
