using System.Collections.Generic;
using System.Threading.Tasks;
using AppCore;
using AppCore.Interfaces;
using Newtonsoft.Json;

namespace AppPagesModule
{
    /// <summary>
    /// A room's history and sending; new messages come back to every member through ChatModule.
    /// </summary>
    public class AppChatModule : IAppModule
    {
        private readonly IRestAppModule _rest;

        public IAppCoreContext Context { get; set; }

        public AppChatModule(IRestAppModule rest)
        {
            _rest = rest;
        }

        public async Task<List<Message>> FetchMessages(string moduleId, string roomId)
        {
            var response = await _rest.Get($"/chat/{moduleId}/{roomId}/messages");
            return response.Success ? response.ContentAs<List<Message>>() : null;
        }

        /// <summary>
        /// The stored message (id, sender and date set by the server), or null when it was not sent.
        /// </summary>
        public async Task<Message> SendMessage(string moduleId, string roomId, string text, string fileKey = null)
        {
            var body = JsonConvert.SerializeObject(new Message { RoomId = roomId, Text = text, FileKey = fileKey });
            var response = await _rest.Post($"/chat/{moduleId}/{roomId}/messages", body);
            return response.Success ? response.ContentAs<Message>() : null;
        }
    }
}
