// Stands in for TwitchLib.PubSub's channel subscription message: the subscriber's display name and the message they wrote.
namespace TwitchLib.PubSub.Models
{
    public class ChannelSubscription
    {
        public string DisplayName { get; set; } = "";

        public SubMessage SubMessage { get; set; } = new SubMessage();
    }

    public class SubMessage
    {
        public string Message { get; set; } = "";
    }
}
