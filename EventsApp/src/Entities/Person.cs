using System.Collections.Generic;
using SharedCore.Entities;
using SQLite;

namespace EventsApp.Entities
{
    /// <summary>
    /// Person profile stored through the Entity base; SurveyAnswers is excluded from the SQLite
    /// table.
    /// </summary>
    public class Person
    : Entity
    {
        // Name
        public string Name { get; set; }

        // Surname
        public string Surname { get; set; }

        // Company
        public string Company { get; set; }

        // Job position
        public string Role { get; set; }

        // Country
        public string Country { get; set; }

        // Mail
        public string Email { get; set; }

        // Phone
        public string Phone { get; set; }

        // Mobile phone
        public string Cell { get; set; }

        // Skype account
        public string Skype { get; set; }

        // Facebook account
        public string Facebook { get; set; }

        // Twitter account
        public string Twitter { get; set; }

        // Linkedin account
        public string Linkedin { get; set; }

        // Personal data
        public string Description { get; set; }

        //Password of user in plain text
        public string PasswordPlain { get; set; }

        /// <summary>
        /// The following fields carry no comments of their own; their names are used as they stand.
        /// </summary>
        public string OrganizationUnit { get; set; }

        public string Language { get; set; }
        
        public string ReferenceMarket { get; set; }

        public string CodeIdentifier { get; set; }

        /* Temporary field used to fetch answers from the profile survey */
        [Ignore]
        public List<ProfileAnswerModel> SurveyAnswers { get; set; }
    }
}
