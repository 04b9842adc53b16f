/*
 * Holds a facility's contact and address details as plain strings; RegistrationRequest carries one
 * in its Organization property.
 */
namespace CORE.RequestAndResponses
{
    public class FacilityRequest
    {
        public string Address { get; set; }
        public string City { get; set; }
        public string Fax { get; set; }
        public string Name { get; set; }
        public string Phone { get; set; }
        public string State { get; set; }
        public string Zip { get; set; }
        public string ContactName { get; set; }
    }
}
