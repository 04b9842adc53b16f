/*
 * Request body carrying the old password, the new one and its confirmation.
 */
namespace CORE.RequestAndResponses
{
    public class ChangePasswordRequest
    {
        public string OldPassword { get; set; }
        public string NewPassword { get; set; }
        public string ConfirmationPassword { get; set; }
    }
}
