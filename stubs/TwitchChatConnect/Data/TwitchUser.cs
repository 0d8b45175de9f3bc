// Stands in for TwitchChatConnect's chat user.
namespace TwitchChatConnect.Data
{
    public class TwitchUser
    {
        public string Username { get; set; } = "";

        public string DisplayName { get; set; } = "";

        public bool IsSub { get; set; }
    }
}
