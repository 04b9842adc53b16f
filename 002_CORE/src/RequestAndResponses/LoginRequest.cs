/*
 * Carries the user name, password and grant type sent to log in.
 */
namespace CORE.RequestAndResponses
{
    public class LoginRequest
    {
        public string UserName { get; set; }
        public string Password { get; set; }
        public string Grant_Type { get; set; }
    }
}
