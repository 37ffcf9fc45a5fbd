using System;
using System.Collections.Generic;

namespace EventsWS
{
    /// <summary>
    /// A question of a project sheet (Fields) or one of its answers (Chapter). An answer with Fk
    /// shows only once the answer with that Pk was chosen.
    /// </summary>
    public class FieldElement
    {
        public string Id { get; set; }
        public string Guid { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string Pk { get; set; }
        public string Fk { get; set; }
        public List<FieldElement> Chapter { get; set; }
    }

    public class ProjectSheet
    {
        public string CorrelationId { get; set; }
        public List<FieldElement> Fields { get; set; }
    }

    public class BusinessCard
    {
        public string CorrelationId { get; set; }
        public string Name { get; set; }
        public string Surname { get; set; }
        public string Title { get; set; }
        public string Company { get; set; }
        public string Address { get; set; }
        public string Country { get; set; }
        public string Phone { get; set; }
        public string Mobile { get; set; }
        public string Email { get; set; }
        public string Website { get; set; }
        public string ImageFront { get; set; }
        public string ImageBack { get; set; }
        public string CustomerGroup { get; set; }
        public string CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public int TimeOffset { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public List<string> InterestedIn { get; set; }
        /// <summary>
        /// Companies already linked to the card; they are not offered again as interests.
        /// </summary>
        public List<string> Companies { get; set; }
        /// <summary>
        /// Interests per lead module id.
        /// </summary>
        public Dictionary<string, List<string>> DictionaryLeadInterest { get; set; } = new Dictionary<string, List<string>>();
        public Dictionary<string, string> ExtraFields { get; set; }
    }
}
