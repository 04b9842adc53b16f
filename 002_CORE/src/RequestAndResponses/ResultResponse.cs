/*
 * Lets a handler cancel an action, block journaling or add error messages; by default the action
 * goes ahead and is journaled.
 */
using System.Collections.Generic;

namespace CORE.RequestAndResponses {
    public class ResultResponse {
        public bool Cancel { get; set; } = false;

        public bool CanJournalize { get; set; } = true;

        public List<string> ErrorMessagesToAdd { get; set; } = new List<string>();
    }
}
