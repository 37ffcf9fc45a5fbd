/*
 * Picks the cell template for each chat message in a list: receiver messages get ReceiverChatCell
 * and all others get SenderChatCell. The two templates are created on first use and cached in a
 * static dictionary shared by every selector instance, so each key's template is built once and
 * then reused.
 */
using System.Collections.Generic;
using Xamarin.Forms;
using Core = EventsApp.Core;

namespace EventsApp
{
    public class ChatDataTemplate : DataTemplateSelector
    {
        /// <summary>
        /// Static, so every selector instance shares one cache keyed by "sender" or "receiver".
        /// </summary>
        private static IDictionary<string, DataTemplate> _templates;

        public ChatDataTemplate()
        {
            // Only the first constructed selector creates the cache; later instances reuse it.
            if (_templates == null)
            {
                _templates = new SortedDictionary<string, DataTemplate>();
            }
        }

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            var viewModel = item as Core.ChatMessageModel;

            // Items that are not chat messages get no template.
            if (viewModel == null)
                return null;

            // Locking the shared dictionary keeps the check-then-add below atomic across threads.
            lock (_templates)
            {
                string key = "sender";
                if (viewModel.IsReceiverMessage) {
                    key = "receiver";
                }

                if (!_templates.ContainsKey(key))
                {
                    DataTemplate newTemplate;

                    if (viewModel.IsReceiverMessage)
                    {
                        newTemplate = new DataTemplate(typeof(ReceiverChatCell));
                    }
                    else
                    {
                        newTemplate = new DataTemplate(typeof(SenderChatCell));
                    }

                    // For example, the first receiver message stores a ReceiverChatCell template
                    // under "receiver", and later receiver messages get that same instance.
                    _templates[key] = newTemplate;
                }

                return _templates[key];
            }
        }
    }
}
