/*
 * Wraps a pass or fail flag with an optional message, built through static factories.
 */
namespace CORE.RequestAndResponses {
    public class MessageResponse {
        public bool IsGood { get; set; }
        public string Message { get; set; }


        /// <summary>
        /// Leaves Message null, unlike the overload that takes a message.
        /// </summary>
        public static MessageResponse IsSuccessful() {
            return new MessageResponse() {
                IsGood = true
            };
        }

        public static MessageResponse IsSuccessful(string message) {
            return new MessageResponse() {
                IsGood = true,
                Message = message
            };
        }

        /// <summary>
        /// The only factory that sets IsGood false; an instance built directly also starts false,
        /// since a bool defaults to false.
        /// </summary>
        public static MessageResponse HasFailed(string message) {
            return new MessageResponse() {
                IsGood = false,
                Message = message
            };
        }
    }
}
