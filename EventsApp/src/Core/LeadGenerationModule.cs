using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using AppCore;
using AppCore.DeferredAppContentModule;
using AppCore.Interfaces;
using AppPagesModule;
using EventsApp.Core.Models;
using EventsWS;
using Plugin.Media.Abstractions;
using ReactiveUI;

namespace EventsApp.Core
{
    /// <summary>
    /// Lead generation over REST: business cards (with recognition of their photos), meetings and
    /// visits, the lead media gallery, projects, and the caller's business units. The module id of
    /// the lead page ("leadevent") scopes cards, events and projects.
    /// </summary>
    public class LeadGenerationModule : IAppModule
    {
        private readonly IRestAppModule _rest;
        private readonly DeferredAppContentModule _content;

        public IAppCoreContext Context { get; set; }

        /// <summary>
        /// Company id to company name, from the lead page payload ("myCompanies").
        /// </summary>
        public Dictionary<string, string> MyCompanies { get; set; }

        /// <summary>
        /// Photo upload cells of the card being edited, by field name.
        /// </summary>
        public Dictionary<string, PhotoUploadCellViewModel> UploadCellDict { get; } = new Dictionary<string, PhotoUploadCellViewModel>();

        public LeadGenerationModule(IRestAppModule rest, DeferredAppContentModule content)
        {
            _rest = rest;
            _content = content;
        }

        public void ClearUploadCellDict() => UploadCellDict.Clear();

        public async Task<List<string>> GetMyBusinessUnits()
        {
            return await getList<string>("/lead/businessunits");
        }

        public async Task<List<BusinessCard>> GetAllBusinessCard(string moduleId)
        {
            return await getList<BusinessCard>($"/lead/{moduleId}/cards");
        }

        /// <summary>
        /// The module's cards as list cells; a tap runs openCard with the card's CorrelationId.
        /// </summary>
        public IEnumerable<BusinessCardCellModel> GetBusinessCardData(ICommand openCard, string moduleId)
        {
            var me = Context?.UserIdentity?.UserIdentifier;
            return GetAllBusinessCard(moduleId).GetAwaiter().GetResult().Select(c => new BusinessCardCellModel(_content)
            {
                CorrelationId = c.CorrelationId,
                Name = c.Name,
                Surname = c.Surname,
                Company = c.Company,
                Email = c.Email,
                CreatedOn = c.CreatedOn,
                InterestedIn = c.InterestedIn,
                IsMyContact = c.CreatedBy == me,
                ItemCommand = ReactiveCommand.Create(() => openCard?.Execute(c.CorrelationId))
            }).ToList();
        }

        public async Task<BusinessCard> GetBusinessCard(string moduleId, string correlationId)
        {
            return contentOrNull<BusinessCard>(await _rest.Get($"/lead/{moduleId}/cards/{correlationId}"));
        }

        /// <summary>
        /// Sends the card photos ("front", "back"; a null side is left out) for text recognition;
        /// the server stores them and answers with the recognized card.
        /// </summary>
        public async Task<BusinessCard> SendPhoto(Dictionary<string, MediaFile> photos, string correlationId, int recognizer)
        {
            var sides = photos.Where(p => p.Value != null).ToList();
            var streams = sides.Select(p => p.Value.GetStreamWithImageRotatedForExternalStorage()).ToArray();
            try
            {
                var response = await _rest.PostFiles($"/lead/cards/recognize?recognizer={recognizer}&id={Uri.EscapeDataString(correlationId ?? "")}",
                    sides.Select(p => p.Key + ".jpg").ToArray(), streams);
                return contentOrNull<BusinessCard>(response) ?? throw new InvalidOperationException("Riconoscimento non riuscito", response.Exception);
            }
            finally
            {
                foreach (var s in streams) s.Dispose();
            }
        }

        /// <summary>
        /// The CorrelationId of a card of the module with the same person, or empty when none.
        /// </summary>
        public async Task<string> CheckBusinessCardExists(BusinessCard card, string moduleId)
        {
            var found = contentOrNull<BusinessCard>(await _rest.Post($"/lead/{moduleId}/cards/exists", card));
            return found?.CorrelationId ?? string.Empty;
        }

        /// <summary>
        /// Stores the card (POST when new, PUT when updating) with its interests under this module;
        /// answers the server's copy, or null on failure.
        /// </summary>
        public async Task<BusinessCard> SaveBusinessCard(BusinessCard card, string moduleId, bool isUpdate)
        {
            card.DictionaryLeadInterest[moduleId] = card.InterestedIn ?? new List<string>();
            var response = isUpdate
                ? await _rest.Put($"/lead/{moduleId}/cards/{card.CorrelationId}", card)
                : await _rest.Post($"/lead/{moduleId}/cards", card);
            return contentOrNull<BusinessCard>(response);
        }

        public async Task<List<LeadContactEvent>> GetLeadEvents(string moduleId, string businessCardId = null)
        {
            var url = $"/lead/{moduleId}/events";
            if (!string.IsNullOrEmpty(businessCardId)) url += "?card=" + Uri.EscapeDataString(businessCardId);
            return await getList<LeadContactEvent>(url);
        }

        /// <summary>
        /// False when the event overlaps another of the caller's events of the module.
        /// </summary>
        public async Task<bool> CheckLeadContatcEvent(string moduleId, LeadContactEvent contactEvent)
        {
            var start = TimeToString.ToDateTime(contactEvent.StartDate);
            var end = TimeToString.ToDateTime(contactEvent.EndDate);
            var events = await GetLeadEvents(moduleId);
            return !events.Any(e => e.CorrelationId != contactEvent.CorrelationId
                && TimeToString.ToDateTime(e.StartDate) < end && start < TimeToString.ToDateTime(e.EndDate));
        }

        public async Task<LeadContactEvent> SaveLeadContactEvent(string moduleId, LeadContactEvent contactEvent, bool isUpdate)
        {
            var response = isUpdate
                ? await _rest.Put($"/lead/{moduleId}/events/{contactEvent.CorrelationId}", contactEvent)
                : await _rest.Post($"/lead/{moduleId}/events", contactEvent);
            return contentOrNull<LeadContactEvent>(response);
        }

        public async Task<bool> DeleteEventContact(LeadContactEvent contactEvent)
        {
            return (await _rest.Delete($"/lead/events/{contactEvent.CorrelationId}")).Success;
        }

        public async Task<List<LeadGalleryItem>> GetLeadMediaGallery(string leadContactEventId)
        {
            return await getList<LeadGalleryItem>($"/lead/gallery/events/{leadContactEventId}");
        }

        public async Task<List<LeadGalleryItem>> GetLeadMediaGalleryForContact(string businessCardId, SearchGalleryRequest search)
        {
            var response = await _rest.Post($"/lead/gallery/cards/{businessCardId}/search", search);
            return contentOrNull<List<LeadGalleryItem>>(response) ?? new List<LeadGalleryItem>();
        }

        public async Task<bool> SaveLeadMediaGallery(GalleryLeadRequest item)
        {
            return (await _rest.Post("/lead/gallery", item)).Success;
        }

        public async Task<List<ProjectModel>> GetLeadProjects(string leadEvent)
        {
            return await getList<ProjectModel>($"/projects/{leadEvent}");
        }

        async Task<List<T>> getList<T>(string url)
        {
            return contentOrNull<List<T>>(await _rest.Get(url)) ?? new List<T>();
        }

        static T contentOrNull<T>(RestResponse response) where T : class
        {
            return response.Success && !string.IsNullOrEmpty(response.Content) ? response.ContentAs<T>() : null;
        }
    }
}

namespace AppPagesModule
{
    /// <summary>
    /// A meeting (Event) or visit with a lead contact. Dates are local "yyyy/MM/dd HH:mm"
    /// (TimeToString); the *UTC fields carry the same moments in UTC for the server.
    /// </summary>
    public class LeadContactEvent
    {
        public string CorrelationId { get; set; }
        public string BusinessCardId { get; set; }
        public LeadContactEventType EventType { get; set; }
        public string ContactName { get; set; }
        public string ContactSurname { get; set; }
        public string PlaceName { get; set; }
        public string Address { get; set; }
        public string Reporting { get; set; }
        public string StartDate { get; set; }
        public string EndDate { get; set; }
        public string StartDateUTC { get; set; }
        public string EndDateUTC { get; set; }
        public bool SurveyCompleted { get; set; }
    }
}
