// Stands in for TwitchLib.PubSub's client: there is no network here, so Connect never connects; the Raise* methods let a test play the server.
using System;
using System.Collections.Generic;
using TwitchLib.PubSub.Events;

namespace TwitchLib.PubSub
{
    public class TwitchPubSub
    {
        // The client made last, so a test can reach the one the game holds.
        public static TwitchPubSub Latest { get; private set; }

        readonly List<string> pendingTopics = new List<string>();

        public event EventHandler OnPubSubServiceConnected;

        public event EventHandler<OnFollowArgs> OnFollow;

        public event EventHandler<OnChannelSubscriptionArgs> OnChannelSubscription;

        public event EventHandler<OnRaidGoArgs> OnRaidGo;

        public bool ConnectRequested { get; private set; }

        public bool Connected { get; private set; }

        // Topics sent with SendTopics and not unlistened ("following.<id>", "channel-subscribe-events-v1.<id>", "raid.<id>").
        public List<string> Topics { get; } = new List<string>();

        // The token of the last SendTopics.
        public string OAuth { get; private set; }

        public TwitchPubSub()
        {
            Latest = this;
        }

        public void Connect()
        {
            ConnectRequested = true;
        }

        public void Disconnect()
        {
            ConnectRequested = false;
            Connected = false;
        }

        public void ListenToFollows(string channelId)
        {
            pendingTopics.Add("following." + channelId);
        }

        public void ListenToSubscriptions(string channelId)
        {
            pendingTopics.Add("channel-subscribe-events-v1." + channelId);
        }

        public void ListenToRaid(string channelId)
        {
            pendingTopics.Add("raid." + channelId);
        }

        /// <summary>
        /// Unlike TwitchLib, which sends a LISTEN or UNLISTEN request to the server, this only
        /// moves the pending topics into Topics (skipping duplicates) or out of it, then clears the
        /// pending list, and nothing checks the token.
        /// </summary>
        public void SendTopics(string oauth = null, bool unlisten = false)
        {
            OAuth = oauth;
            foreach (string topic in pendingTopics)
            {
                if (unlisten)
                {
                    Topics.Remove(topic);
                }
                else if (!Topics.Contains(topic))
                {
                    Topics.Add(topic);
                }
            }
            pendingTopics.Clear();
        }

        // Plays the service accepting a Connect.
        public bool RaiseServiceConnected()
        {
            if (!ConnectRequested)
            {
                return false;
            }
            Connected = true;
            OnPubSubServiceConnected?.Invoke(this, EventArgs.Empty);
            return true;
        }

        // Each of these is heard only when connected and listening to that topic.
        public bool RaiseFollow()
        {
            if (!Hears("following."))
            {
                return false;
            }
            OnFollow?.Invoke(this, new OnFollowArgs());
            return true;
        }

        public bool RaiseChannelSubscription(string displayName, string message)
        {
            if (!Hears("channel-subscribe-events-v1."))
            {
                return false;
            }
            var args = new OnChannelSubscriptionArgs();
            args.Subscription.DisplayName = displayName;
            args.Subscription.SubMessage.Message = message;
            OnChannelSubscription?.Invoke(this, args);
            return true;
        }

        public bool RaiseRaidGo()
        {
            if (!Hears("raid."))
            {
                return false;
            }
            OnRaidGo?.Invoke(this, new OnRaidGoArgs());
            return true;
        }

        /// <summary>
        /// An event is raised only while Connected and some listened topic starts with the prefix,
        /// and the channel id after the dot is not compared.
        /// </summary>
        bool Hears(string topicPrefix)
        {
            if (!Connected)
            {
                return false;
            }
            foreach (string topic in Topics)
            {
                if (topic.StartsWith(topicPrefix, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
