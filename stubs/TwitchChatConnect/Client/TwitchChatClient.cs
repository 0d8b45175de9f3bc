// Stands in for TwitchChatConnect's chat client: there is no network here, so Init reports an error; AcceptConnection and Receive let a test play the server.
using System;
using System.Collections.Generic;
using TwitchChatConnect.Config;
using TwitchChatConnect.Data;

namespace TwitchChatConnect.Client
{
    public class TwitchChatClient
    {
        public const string NoServerError = "Twitch chat: no server can be reached from this build.";

        static TwitchChatClient current;

        // The one client, made on first use.
        public static TwitchChatClient instance
        {
            get
            {
                if (current == null)
                {
                    current = new TwitchChatClient();
                }
                return current;
            }
        }

        Action pendingSuccess;
        bool connected;

        public event Action<TwitchChatMessage> onChatMessageReceived;

        // The settings of the last Init.
        public TwitchConnectConfig Config { get; private set; }

        public string LastError { get; private set; }

        // Everything the game asked to write to chat, in order.
        public List<string> SentMessages { get; } = new List<string>();

        public void Init(Action onSuccess, Action<string> onError, TwitchConnectConfig config)
        {
            Config = config;
            connected = false;
            pendingSuccess = onSuccess;
            LastError = NoServerError;
            onError?.Invoke(LastError);
        }

        public bool IsConnected()
        {
            return connected;
        }

        // Plays the server accepting the last Init: the client is connected and Init's onSuccess runs.
        public bool AcceptConnection()
        {
            if (Config == null)
            {
                return false;
            }
            connected = true;
            Action success = pendingSuccess;
            pendingSuccess = null;
            success?.Invoke();
            return true;
        }

        public void SendChatMessage(string message)
        {
            SentMessages.Add(message);
        }

        // Plays a chat message arriving; only a connected client hears it.
        public bool Receive(TwitchChatMessage message)
        {
            if (!connected)
            {
                return false;
            }
            onChatMessageReceived?.Invoke(message);
            return true;
        }

        public void CloseTcpClient()
        {
            connected = false;
        }
    }
}
