/*
 * Collects a new user's personal, contact and login details, the facility they belong to, and
 * whether they accepted the privacy policy and terms of use.
 */
namespace CORE.RequestAndResponses
{
    public class RegistrationRequest
    {
        public string Address { get; set; }
        public string City { get; set; }
        public string County { get; set; }
        public string Email { get; set; }
        public string Fax { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string FacilityKey { get; set; }
        public string FacilityText { get; set; }
        /// <summary>
        /// Nested facility details with the same fields as FacilityRequest, held apart from
        /// FacilityKey and FacilityText.
        /// </summary>
        public FacilityRequest Organization { get; set; }
        public string Password { get; set; }
        public string PasswordConfirmation { get; set; }
        public string Phone { get; set; }
        /// <summary>
        /// Both agreement flags are false unless set.
        /// </summary>
        public bool PrivacyPolicy { get; set; }
        public string State { get; set; }
        public bool TermsOfUse { get; set; }
        public string Title { get; set; }
        public string Zip { get; set; }
        public string ClientUserKey { get; set; }
    }
}
