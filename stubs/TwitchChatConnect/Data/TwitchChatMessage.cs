// Stands in for TwitchChatConnect's chat message: who wrote it, the text, the bits cheered and whether it announces a raid.
namespace TwitchChatConnect.Data
{
    public class TwitchChatMessage
    {
        public TwitchUser User { get; set; } = new TwitchUser();

        public string Message { get; set; } = "";

        public int Bits { get; set; }

        public bool IsRaid { get; set; }
    }
}
