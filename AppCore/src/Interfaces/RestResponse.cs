/*
 * Outcome of a REST call; AsJToken parses the body text as JSON on each call and throws when it is
 * not JSON.
 */
using System;
using Newtonsoft.Json.Linq;

namespace AppCore.Interfaces
{
    public class RestResponse
    {
        public bool Success { get; set; }

        public Exception Exception { get; set; }

        public string Content { get; set; }

        public int StatusCode { get; set; }

        public JToken AsJToken()
        {
            return JToken.Parse(Content);
        }
    }
}
