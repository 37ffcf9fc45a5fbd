namespace EventsApp.Core.Models
{
    /// <summary>
    /// Password change request; Password and NewPassword carry Base64 values, PasswordPlain the
    /// plain text.
    /// </summary>
    public class ChangePassword
    {
        /// <summary>
        /// Password originalizado, Base64 Encode
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// Nuevo password originalizado, Base64 Encode
        /// </summary>
        public string NewPassword { get; set; }

        public string PasswordPlain { get; set; }
    }
}
