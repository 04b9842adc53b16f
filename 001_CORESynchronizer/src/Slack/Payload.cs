/*
 * Defines the JSON body of a Slack webhook post: the channel, the user name and the message text.
 */
using CORE.Settings;
using LWP.Business;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CORE.Synchronizer.Slack
{
    public class Payload
    {
        [JsonProperty("channel")]
        public string Channel { get; set; }
        [JsonProperty("username")]
        public string Username { get; set; }
        [JsonProperty("text")]
        public string Text { get; set; }
    }
}
