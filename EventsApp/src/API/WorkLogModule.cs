/*
 * Data types and REST calls for work log entries. WorkLogItem is one entry with a free-form JSON
 * payload. WorkLogField describes a form field whose Type is checked against VALID_TYPES by
 * callers. WorkLogModule lists, creates and replaces items under /worklog/{id}/items, and each
 * call throws the response's Exception when Success is false.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AppCore;
using AppCore.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EventsApp.API
{
    public class WorkLogItem
    {
        public string Id { get; set; }
        public string WorkLogId { get; set; }
        public string AuthorId { get; set; }
        public string AuthorDisplayName { get; set; }
        public long CreationTs { get; set; }
        public JObject Payload { get; set; }
    }


    public class WorkLogAnswer
    {
        public string Title { get; set; }
    }

    public class WorkLogField
    {

        /// <summary>
        /// The accepted Type values for a field; the comparison is case-sensitive if done with
        /// ordinary string equality.
        /// </summary>
        public static readonly string[] VALID_TYPES = { "text", "multiline", "date", "number" };

        public string Key { get; set; }
        public string Title { get; set; }
        public string Type { get; set; }
        public int Pos { get; set; }
        public int PreviewPosition { get; set; }
        public bool Mandatory { get; set; }
        public IEnumerable<WorkLogAnswer> Answers { get; set; }
        public string[] Groups { get; set; }

    }

    public class WorkLogModule : IAppModule
    {
        public IAppCoreContext Context {get ; set ; }
        readonly IRestAppModule rest;
        public WorkLogModule(IRestAppModule rest)
        {
            this.rest = rest;
        }

        public async Task<IEnumerable<WorkLogItem>> FetchWorklogItems(string workLogId)
        {
            // Returns the deserialized array as the enumerable, so an empty server list gives an
            // empty result.
            var res = await rest.Get($"/worklog/{workLogId}/items");
            if (!res.Success)
            {
                throw res.Exception;
            }
            return res.ContentAs<WorkLogItem[]>();
        }

        public async Task<WorkLogItem> PostNewWorkLog(string workLogId, JObject payload)
        {
            // Only WorkLogId and Payload are set; the id, author fields and CreationTs keep their
            // defaults in the request, and the returned item carries what the server stored.
            var res = await rest.Post($"/worklog/{workLogId}/items", new WorkLogItem()
            {
                WorkLogId = workLogId,
                Payload = payload
            });

            if (!res.Success)
            {
                throw res.Exception;
            }

            return res.ContentAs<WorkLogItem>();
        }

        public async Task<WorkLogItem> PutWorkLog(string workLogId, WorkLogItem item)
        {
            // Unlike PostNewWorkLog, the item is serialized to a JSON string here before being
            // handed to the REST client, so every property, including Id, is sent.
            var res = await rest.Put($"/worklog/{workLogId}/items", JsonConvert.SerializeObject(item));
            
            if (!res.Success)
            {
                throw res.Exception;
            }

            return res.ContentAs<WorkLogItem>();
        }


    }
}
