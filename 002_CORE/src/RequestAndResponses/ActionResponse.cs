/*
 * Generic outcome of an action: a success flag, an optional result object and a message.
 */
namespace CORE.RequestAndResponses
{
    public class ActionResponse
    {
        public bool IsSuccessful { get; set; }
        public object Result { get; set; }
        public string Message { get; set; }
    }
}
