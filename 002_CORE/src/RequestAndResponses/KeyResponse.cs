/*
 * Reports the result of a key lookup through three factories: success without a key, success with
 * a key in UniqueId, or failure with an error message.
 */
namespace CORE.RequestAndResponses {
    public class KeyResponse {
        public string ErrorMessage { get; set; }

        public string ErrorStack { get; set; }

        /// <summary>
        /// Starts true, so a KeyResponse built directly counts as complete; only HasError sets it
        /// false.
        /// </summary>
        public bool Compete { get; set; } = true;

        public string UniqueId { get; set; }

        public static KeyResponse NoKey() {
            return new KeyResponse() {
                Compete = true
            };
        }

        public static KeyResponse ClientKeyReturned(string key) {
            return new KeyResponse() {
                Compete = true,
                UniqueId = key
            };
        }

        public static KeyResponse HasError(string message) {
            return new KeyResponse() {
                Compete = false,
                ErrorMessage = message
            };
        }
    }
}
