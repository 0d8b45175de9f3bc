// Stands in for TwitchChatConnect's connection settings: the bot user, its OAuth token and the channel to join.
namespace TwitchChatConnect.Config
{
    public class TwitchConnectConfig
    {
        public string Username { get; }

        public string UserToken { get; }

        public string ChannelName { get; }

        public TwitchConnectConfig(string username, string userToken, string channelName)
        {
            Username = username;
            UserToken = userToken;
            ChannelName = channelName;
        }
    }
}
