// Stands in for TwitchLib.PubSub's event arguments for follows, channel subscriptions and raids.
using System;
using TwitchLib.PubSub.Models;

namespace TwitchLib.PubSub.Events
{
    /// <summary>
    /// Unlike TwitchLib's follow args, these carry no data about who followed.
    /// </summary>
    public class OnFollowArgs : EventArgs
    {
    }

    public class OnChannelSubscriptionArgs : EventArgs
    {
        public ChannelSubscription Subscription { get; set; } = new ChannelSubscription();
    }

    public class OnRaidGoArgs : EventArgs
    {
    }
}
