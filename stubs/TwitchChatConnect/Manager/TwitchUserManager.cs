// Stands in for TwitchChatConnect's user list: tells when a user joins or leaves the channel (nothing joins here unless AddUser is called).
using System;
using System.Collections.Generic;
using TwitchChatConnect.Data;

namespace TwitchChatConnect.Manager
{
    public static class TwitchUserManager
    {
        static readonly Dictionary<string, TwitchUser> users = new Dictionary<string, TwitchUser>();

        public static event Action<TwitchUser> OnUserAdded;

        public static event Action<string> OnUserRemoved;

        public static IReadOnlyDictionary<string, TwitchUser> Users => users;

        // A user joined: stored by Username, and OnUserAdded is raised when the user was not there yet.
        public static bool AddUser(TwitchUser user)
        {
            if (user == null || users.ContainsKey(user.Username))
            {
                return false;
            }
            users.Add(user.Username, user);
            OnUserAdded?.Invoke(user);
            return true;
        }

        // A user left: OnUserRemoved is raised when the user was there.
        public static bool RemoveUser(string username)
        {
            if (username == null || !users.Remove(username))
            {
                return false;
            }
            OnUserRemoved?.Invoke(username);
            return true;
        }
    }
}
