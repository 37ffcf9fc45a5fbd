using System;
using System.Collections.Generic;

using System.Linq;
using System.Threading.Tasks;
using AppCore;
using AppCore.Interfaces;
using static AppCore.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EventsApp.API
{
    /// <summary>
    /// Header record of one user's interactive survey session; Status is a plain integer code.
    /// </summary>
    public class SurveyHead
    {
        public string Id { get; set; }
        public string SurveyId { get; set; }
        public string UserId { get; set; }
        public string Progressive { get; set; }
        public int Status { get; set; }
        public DateTime CreationDt { get; set; }
        public DateTime LastUserUpdateDt { get; set; }
        public long CreationTs { get; set; }
        public long LastUserUpdateTs { get; set; }
        public long LastUpdateTs { get; set; }
    }

    /// <summary>
    /// Handles INTERACTIVE surveys
    /// </summary>
    public class SurveyHeadModule : IAppModule
    {
        public IAppCoreContext Context { get ; set ; }
        readonly IRestAppModule rest;

        public SurveyHeadModule(IRestAppModule rest)            
        {
            this.rest = rest;
        }

        /// <summary>
        /// Returns all open survey heads for current logged user
        /// </summary>
        public async Task<IEnumerable<SurveyHead>> FetchItems(string surveyId)
        {
            // Only the part after the last comma is used, so "a,b,42" queries survey "42"; an id
            // without commas is used whole.
            surveyId = surveyId.Split(',').LastOrDefault();
            var res = await rest.Get($"/survey_answer/heads/{surveyId}");
            res.ThrowIfNotSuccess();
            return res.ContentAs<SurveyHead[]>();
        }

        /// <summary>
        /// Returns the single survey head for this logged user
        /// </summary>
        public async Task<SurveyHead> Single(string surveyId)
        {
            // Same comma rule as FetchItems; the server picks the user from the session, not from
            // a parameter.
            surveyId = surveyId.Split(',').LastOrDefault();
            var res = await rest.Get($"/survey_answer/single/{surveyId}");
            res.ThrowIfNotSuccess();
            return res.ContentAs<SurveyHead>();
        }

        /// <summary>
        /// Creates a new survey head for this logged user
        /// </summary>
        public async Task<SurveyHead> CreateNew(string surveyId)
        {
            // Creating a head is done with a GET request, so the call is not free of side effects.
            surveyId = surveyId.Split(',').LastOrDefault();
            var res = await rest.Get($"/survey_answer/new/{surveyId}");
            res.ThrowIfNotSuccess();
            return res.ContentAs<SurveyHead>();
        }

        /// <summary>
        /// Closes the survey head, set its status to Closed
        /// </summary>
        public async Task<SurveyHead> CloseSurveyHead(string surveyId, string surveyHeadId)
        {
            // Here surveyId is used exactly as given, with no comma splitting.
            var res = await rest.Get($"/survey_answer/close/{surveyId}/{surveyHeadId}");
            res.ThrowIfNotSuccess();
            return res.ContentAs<SurveyHead>();
        }


        /// <summary>
        /// Archives the survey head, set its status to Archived
        /// </summary>
        public async Task<SurveyHead> ArchiveSurveyHead(string surveyId, string surveyHeadId)
        {
            // Also sent as a GET and changes state on the server, like the close call.
            var res = await rest.Get($"/survey_answer/archive/{surveyId}/{surveyHeadId}");
            res.ThrowIfNotSuccess();
            return res.ContentAs<SurveyHead>();
        }


    }
}
