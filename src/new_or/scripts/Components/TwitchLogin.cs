/*
 * Runs a Twitch panel: it binds scene controls, copies the saved Twitch settings into toggles and
 * input fields, and writes user edits back to Model.GlobalData.TwitchData. Login opens the browser
 * on the authorization URL with a random state value and starts a local HttpListener on the
 * redirect URL. IncomingAuth keeps the returned token only when its state matches. Update sees the
 * token on the main thread and calls Connect once, and GetRequest then resolves the owner's id and
 * name before joining chat and PubSub. Chat and PubSub events then fill Model's user dictionaries,
 * the talk queue, money and event flags.
 */
using UnityEngine;
using System.Net;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Text.RegularExpressions;
using UnityEngine.Networking;
using System.Collections;
using Ping = System.Net.NetworkInformation.Ping;
using IPStatus = System.Net.NetworkInformation.IPStatus;
using TMPro;
using UnityEngine.UI;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;
using TwitchLib.PubSub;
using TwitchChatConnect.Client;
using TwitchChatConnect.Data;
using TwitchChatConnect.Config;
using TwitchChatConnect.Manager;

public class TwitchLogin : ActiveComponent
{

    /// <summary>
    /// Every SceneBind field is filled by SceneBindContainer.BindObjects in Init from a path under
    /// this transform, so nothing may touch these fields before Init runs.
    /// </summary>
    [SceneBind("LoginBtn")]
    Button LoginBtn;
    [SceneBind("LogoutBtn")]
    Button LogoutBtn;
    [SceneBind("Connect")]
    Button ConnectBtn;


    [SceneBind("Disconnect")]
    Button DisconnectBtn;
    [SceneBind("ChannelField")]
    TMPro.TMP_InputField ChannelField;
    [SceneBind("Blocker")]
    RectTransform Blocker;
    [SceneBind("Settings/Viewport/Content/ChatPhrases/Back/Enabled")]
    Toggle ChatPhrases;
    [SceneBind("Settings/Viewport/Content/ChatPhrases/BackBigMessages/EnabledBigMessages")]
    Toggle BigChatPhrases;
    [SceneBind("Settings/Viewport/Content/ChatPhrases/BackBigMessages/MaxCharacters")]
    TMP_InputField MaxCharacters;
    [SceneBind("Settings/Viewport/Content/ChatPhrases/Back/MaxPhrases")]
    TMP_InputField MaxPhrases;

    [SceneBind("Settings/Viewport/Content/ResearcherNames/Back/Enabled")]
    Toggle AddResearcherResume;
    [SceneBind("Settings/Viewport/Content/ResearcherNames/BackLurkers/EnabledLurkers")]
    Toggle AddResearcherResumeLurkers;
    [SceneBind("Settings/Viewport/Content/ResearcherNames/BackSubs/PrioritizeSubscribers")]
    Toggle AddResearcherPrioritizeSubscribers;
    [SceneBind("Settings/Viewport/Content/ResearcherNames/BackSubs/Prioritization")]
    TMP_InputField Prioritization;
    [SceneBind("Settings/Viewport/Content/Coins/Back/Enabled")]
    Toggle Coins;
    [SceneBind("Settings/Viewport/Content/Coins/Back/Coins")]
    TMP_InputField CoinsPerBit;

    [SceneBind("Settings/Viewport/Content/ResearcherNames/Back/Enabled")]
    Toggle ResearcherNames;
    [SceneBind("Settings/Viewport/Content/Legenadary/Back/Enabled")]
    Toggle Legenadary;

    [SceneBind("Settings/Viewport/Content/ShopaholicOnRaid/Back/Enabled")]
    Toggle ShopaholicOnRaid;
    [SceneBind("Settings/Viewport/Content/ShopaholicOnHypeTrain/Back/Enabled")]
    Toggle ShopaholicOnHypeTrain;

    /// <summary>
    /// A fresh random decimal is made on each Login and sent as the state parameter; IncomingAuth
    /// accepts a token only when the returned state equals it.
    /// </summary>
    string _twitchAuthStateVerify;
    string _authToken;
    /// <summary>
    /// This field is static, so all instances share one PubSub connection; ConnectPubSub
    /// disconnects and replaces it.
    /// </summary>
    static TwitchPubSub pubSub;
    /// <summary>
    /// GetRequest fills these. The id names the PubSub topics, and the name is both the chat login
    /// and the channel, and is excluded from viewer tracking.
    /// </summary>
    public string OwnerUserId = "";
    public string OwnerUserName = string.Empty;

    /// <summary>
    /// Update uses this static flag to call Connect only once per token. Logout clears it so a new
    /// login connects again.
    /// </summary>
    static bool initialConnection = false;

    /// <summary>
    /// This is the local redirect server. It is stopped before each new Login so the redirect
    /// prefix can be registered again.
    /// </summary>
    HttpListener httpListener;
    void OnApplicationQuit()
    {
        // No sound plays on quit, but chat still gets the disconnect message and the stored token
        // is cleared.
        Logout(false);
    }

    public void Logout(bool playSound = true)
    {
        // Disconnect runs first so the farewell message goes out while the chat client is still
        // open. If LoginBtn or Model is missing, the method returns before the token and
        // initialConnection are reset.
        Disconnect(playSound);
        if(LoginBtn == null)
        {
            return;
        }
        LoginBtn.gameObject.SetActive(true);
        if (Model == null)
        {
            return;
        }
        Model.TwitchOAUTH = null;
        initialConnection = false;
    }

    public void Disconnect(bool playSound = true)
    {
        if (playSound)
        {
            Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
        }

        if (TwitchChatClient.instance == null)
        {
            return;
        }
        // The message is sent before CloseTcpClient below; in the other order it would have no
        // open connection. With no Model the method stops here, and PubSub stays connected.
        TwitchChatClient.instance.SendChatMessage(Localization.TextResources.GetString("TWITCH_DISCONNECT"));

        if (Model == null)
        {
            return;
        }
        Model.ChatConnected = false;
        Model.PubSubConnected = false;
        TwitchChatClient.instance.CloseTcpClient();
        if (pubSub != null)
        {
            pubSub.Disconnect();
        }
        if (ConnectBtn != null)
        {
            ConnectBtn.gameObject.SetActive(true);
        }
    }
    public override void Init()
    {
        base.OnInit();
        SceneBindContainer.BindObjects(this, this.transform);
        LoginBtn.onClick.AddListener(Login);
        LogoutBtn.onClick.AddListener(() => {
            Logout();
        });
        ConnectBtn.onClick.AddListener(Connect);

        DisconnectBtn.onClick.AddListener(() => {
            Disconnect();
        });

        // The blocker covers the panel until Update finds a token in Model.TwitchOAUTH.
        Blocker.gameObject.SetActive(true);

        // Control values are set before the listeners are added, so loading the saved settings
        // plays no sounds and writes nothing back.
        ResearcherNames.isOn = Model.GlobalData.TwitchData.ResearchesFromChat;
        Coins.isOn = Model.GlobalData.TwitchData.MoneyOnBits;
        AddResearcherResume.isOn = Model.GlobalData.TwitchData.ResumeOnSubscribe;
        AddResearcherResumeLurkers.isOn = Model.GlobalData.TwitchData.ResearchersFromLurkers;
        ChatPhrases.isOn = Model.GlobalData.TwitchData.CatTalk;
        Legenadary.isOn = Model.GlobalData.TwitchData.LegenadaryOnFollow;
        AddResearcherPrioritizeSubscribers.isOn = Model.GlobalData.TwitchData.ResearcherNamesPrioritizeSubscribers;
        BigChatPhrases.isOn = Model.GlobalData.TwitchData.CatTalkBigMessages;

        ShopaholicOnRaid.isOn = Model.GlobalData.TwitchData.ShopaholicOnRaid;
        ShopaholicOnHypeTrain.isOn = Model.GlobalData.TwitchData.HolidaysOnHypeTrain;

        ResearcherNames.onValueChanged.AddListener(ResearcherNamesChanged);
        Coins.onValueChanged.AddListener(CoinsChanged);
        AddResearcherResume.onValueChanged.AddListener(AddResearcherResumeChanged);
        ChatPhrases.onValueChanged.AddListener(ChatPhrasesChanged);
        Legenadary.onValueChanged.AddListener(LegenadaryNamesChanged);
        AddResearcherResumeLurkers.onValueChanged.AddListener(ResumeLurkersChanged);
        AddResearcherPrioritizeSubscribers.onValueChanged.AddListener(AddResearcherPrioritizeSubscribersChanged);
        BigChatPhrases.onValueChanged.AddListener(CatTalkBigChanged);

        ShopaholicOnRaid.onValueChanged.AddListener(ShopagolicOnRaidChanged);
        ShopaholicOnHypeTrain.onValueChanged.AddListener(ShopaholicOnHypeTrainChanged);

        // Text is set before the validators are attached, so they do not run on the loaded values.
        MaxPhrases.text = Model.GlobalData.TwitchData.MaxCatTalkPhrases.ToString();
        Prioritization.text = Model.GlobalData.TwitchData.SubsPrioritization.ToString();
        MaxCharacters.text = Model.GlobalData.TwitchData.MaxLongCatTalkCharacters.ToString();
        CoinsPerBit.text = Model.GlobalData.TwitchData.BitsToMoneyCoef.ToString();

        MaxPhrases.onValueChanged.AddListener(MaxCatsChanged);
        Prioritization.onValueChanged.AddListener(ResearcherNamesPrioritizationChanged);
        MaxCharacters.onValueChanged.AddListener(MaxCharactersLongCatTalkChanged);
        CoinsPerBit.onValueChanged.AddListener(CoinsPerBitChanged);
    }

    /// <summary>
    /// This keeps the coefficient in 1..50. Empty or out-of-range text rewrites the field and
    /// returns without storing. Rewriting the text raises onValueChanged again, so the corrected
    /// value then takes the storing path; typing 75 becomes "50", and 50 is stored.
    /// </summary>
    private void CoinsPerBitChanged(string text)
    {
        if(text.Length == 0)
        {
            CoinsPerBit.text = "1";
            return;
        }
        int num = int.Parse(text);
        if (num <= 0)
        {
            num = 1;
            CoinsPerBit.text = num.ToString();
            return;
        }
        if (num > 50)
        {
            num = 50;
            CoinsPerBit.text = num.ToString();
            return;
        }
        int.TryParse(text, out Model.GlobalData.TwitchData.BitsToMoneyCoef);

    }

    /// <summary>
    /// Empty text becomes "0". The 20..100 range is enforced in Update only while the field is
    /// unfocused, so a value typed on the way, such as "5" on the way to "50", is not overwritten.
    /// </summary>
    private void MaxCharactersLongCatTalkChanged(string text)
    {
        if(text.Length == 0)
        {
            MaxCharacters.text = "0";
            return;
        }
        int.TryParse(text, out Model.GlobalData.TwitchData.MaxLongCatTalkCharacters);
    }

    /// <summary>
    /// Each toggle handler plays the UI sound and stores the toggle's state. Some read isOn instead
    /// of the argument; both hold the new state when the callback fires.
    /// </summary>
    private void ShopaholicOnHypeTrainChanged(bool value)
    {
        Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
        Model.GlobalData.TwitchData.ShopaholicOnHypeTrain = value;
    }

    private void ShopagolicOnRaidChanged(bool value)
    {
        Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
        Model.GlobalData.TwitchData.ShopaholicOnRaid = value;
    }

    /// <summary>
    /// The minimum is 1 and there is no maximum. TrackMessage treats this value as the talk-queue
    /// capacity.
    /// </summary>
    private void MaxCatsChanged(string text)
    {
        if(text.Length == 0)
        {
            MaxPhrases.text = "1";
            return;
        }
        int num = int.Parse(text);
        if(num <= 0)
        {
            num = 1;
            MaxPhrases.text = num.ToString();
            return;
        }
        int.TryParse(text, out Model.GlobalData.TwitchData.MaxCatTalkPhrases);
    }

    /// <summary>
    /// This clamps to 1..100; for example "150" is rewritten to "100" and "0" to "1". Only a value
    /// already in range is stored directly.
    /// </summary>
    private void ResearcherNamesPrioritizationChanged(string text)
    {
        if(text.Length == 0)
        {
            Prioritization.text = "1";
            return;
        }
        int num = int.Parse(text);
        if(num <= 0)
        {
            num = 1;
            Prioritization.text = num.ToString();
            return;
        }
        if (num > 100)
        {
            num = 100;
            Prioritization.text = num.ToString();
            return;
        }
        Model.GlobalData.TwitchData.SubsPrioritization = num;
    }

    private void CatTalkBigChanged(bool value)
    {
        Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
        Model.GlobalData.TwitchData.CatTalkBigMessages = value;
    }

    private void AddResearcherPrioritizeSubscribersChanged(bool value)
    {
        Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
        Model.GlobalData.TwitchData.ResearcherNamesPrioritizeSubscribers = value;
    }

    private void ResumeLurkersChanged(bool value)
    {
        Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
        Model.GlobalData.TwitchData.ResearchersFromLurkers = AddResearcherResumeLurkers.isOn;
    }

    private void LegenadaryNamesChanged(bool value)
    {
        Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
        Model.GlobalData.TwitchData.LegenadaryOnFollow = Legenadary.isOn;
    }

    private void ResearcherNamesChanged(bool value)
    {
        Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
        Model.GlobalData.TwitchData.ResearchesFromChat = ResearcherNames.isOn;
    }


    private void CoinsChanged(bool value)
    {
        Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
        Model.GlobalData.TwitchData.MoneyOnBits = Coins.isOn;
    }

    private void AddResearcherResumeChanged(bool value)
    {
        Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
        Model.GlobalData.TwitchData.ResumeOnSubscribe = AddResearcherResume.isOn;
    }

    private void ChatPhrasesChanged(bool value)
    {
        Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
        Model.GlobalData.TwitchData.CatTalk = ChatPhrases.isOn;
    }


    /// <summary>
    /// Topics for OwnerUserId must be registered before SendTopics sends them with the token, so
    /// GetRequest must set OwnerUserId before ConnectPubSub. The handlers attach to the current
    /// instance, which ConnectPubSub creates fresh each time, so they are not added twice to one
    /// object.
    /// </summary>
    private void OnPubSubServiceConnected(object sender, EventArgs e)
    {
        Debug.LogError("PubSubServiceConnected!");
        Model.PubSubConnected = true;
        pubSub.ListenToFollows(OwnerUserId);
        pubSub.OnFollow += OnFollowRecieved;
        pubSub.ListenToSubscriptions(OwnerUserId);
        pubSub.OnChannelSubscription += OnSubscribe;
        pubSub.ListenToRaid(OwnerUserId);
        pubSub.OnRaidGo += OnRaidReceived;


        pubSub.SendTopics(Model.TwitchOAUTH, false);
    }

    /// <summary>
    /// When the setting is on, this queues the subscriber's display name with their subscription
    /// message as a pair in SubscribeResearchers.
    /// </summary>
    private void OnSubscribe(object sender, TwitchLib.PubSub.Events.OnChannelSubscriptionArgs e)
    {
        if (Model.GlobalData.TwitchData.ResumeOnSubscribe)
        {
            Program.Amp.Event("twitch_subscribe");
            Model.GlobalData.TwitchData.SubscribeResearchers.Add(new Pair<string, string>(e.Subscription.DisplayName, e.Subscription.SubMessage.Message));

        }
    }

    /// <summary>
    /// Each follow adds one to the GenerateTwitchLegendary counter, so follows that arrive close
    /// together are all counted.
    /// </summary>
    private void OnFollowRecieved(object sender, TwitchLib.PubSub.Events.OnFollowArgs e)
    {
        if (Model.GlobalData.TwitchData.LegenadaryOnFollow)
        {
            Program.Amp.Event("twitch_follow");
            Model.GenerateTwitchLegendary++;
        }
    }

    /// <summary>
    /// A PubSub raid sets the holiday flag; TrackMessage sets the same flag from raid chat
    /// messages.
    /// </summary>
    private void OnRaidReceived(object sender, TwitchLib.PubSub.Events.OnRaidGoArgs e)
    {
        if (Model.GlobalData.TwitchData.ShopaholicOnRaid)
        {
            Program.Amp.Event("twitch_raid");
            Model.TwitchHolidayActive = true;
            
        }
    }

    /// <summary>
    /// The old instance is disconnected first so only one stays live. The connected handler is
    /// attached before Connect so the event cannot be missed.
    /// </summary>
    private void ConnectPubSub()
    {
        if (pubSub != null)
        {
            pubSub.Disconnect();
            pubSub = null;
        }

        pubSub = new TwitchPubSub();
        pubSub.OnPubSubServiceConnected += OnPubSubServiceConnected;
        pubSub.Connect();
    }

    /// <summary>
    /// This calls the users endpoint with the client id and the bare bearer token, then parses the
    /// reply by hand instead of with a JSON library.
    /// </summary>
    IEnumerator GetRequest(string uri)
    {
        Hashtable headers = new Hashtable();
        headers.Add("Client-ID", Program.twitchClientId);
        headers.Add("Authorization", "Bearer " + Model.TwitchOAUTHOnlyId);
        WWW www = new WWW(uri, null, headers);
        yield return www;
        // Quotes become '#'. The text between the first "id" and "display_name" is cut out, the
        // '#', "login" and ':' are removed, and the rest is split on commas. For example,
        // #id#:#123#,#login#:#abc#,# becomes "123,abc,", which gives the id 123 and the name abc.
        string json = www.text.Replace('\"', '#');
        int idStart = json.IndexOf("id") + 2;

        int dispNameStart = json.IndexOf("display_name");
        // If "display_name" is absent, IndexOf returns -1 and is below idStart, so the coroutine
        // ends without connecting.
        if (dispNameStart < idStart)
        {
            yield break;
        }

        string[] resName = json.Substring(idStart, dispNameStart - idStart).Replace("#", string.Empty).Replace("login", string.Empty).Replace(":", string.Empty).Split(',');
        OwnerUserId = resName[0];
        OwnerUserName = resName[1];

        Dictionary<string, object> parameters = new Dictionary<string, object> {
                        {"streamerName", OwnerUserName}
            };

        Program.Amp.Event("twitchSessionStarted", parameters);


        // Chat goes first and PubSub second. Both need OwnerUserId and OwnerUserName, which were
        // just set.
        ConnectToChat();
        ConnectPubSub();
    }

    void ConnectToChat()
    {
        // The first delegate runs on a successful connection and the second receives error
        // messages. The config passes the owner name as both the login and the channel to join.
        TwitchChatClient.instance.Init(
            delegate
            {
                Model.ChatConnected = true;
                Debug.LogError("Connected!");

                TwitchChatClient.instance.SendChatMessage(Localization.TextResources.GetString("TWITCH_CONNECT"));

                // The handlers are removed before being added again, so a reconnect does not
                // attach TrackMessage or TrackBits twice.
                TwitchChatClient.instance.onChatMessageReceived -= this.TrackMessage;
                TwitchChatClient.instance.onChatMessageReceived += this.TrackMessage;
                TwitchChatClient.instance.onChatMessageReceived -= this.TrackBits;
                TwitchChatClient.instance.onChatMessageReceived += this.TrackBits;
                // Names that are not empty and not the owner's are added to TwitchAllUsers, and
                // subscribers also to TwitchSubs. This happens only when the name is absent;
                // unlike TrackMessage, existing display names are not refreshed.
                TwitchUserManager.OnUserAdded += delegate (TwitchUser twitchUser)
                {
                    if (twitchUser.Username.Length > 0)
                    {
                        if (twitchUser.Username != OwnerUserName && !Model.TwitchAllUsers.ContainsKey(twitchUser.Username))
                        {
                            Model.TwitchAllUsers.Add(twitchUser.Username, twitchUser.DisplayName);
                            Program.Amp.Event("twitch_user");
                        }

                        if(twitchUser.Username != OwnerUserName && twitchUser.IsSub && !Model.TwitchSubs.ContainsKey(twitchUser.Username)){
                            Model.TwitchSubs.Add(twitchUser.Username, twitchUser.DisplayName);
                            Program.Amp.Event("twitch_subscriber");
                        }
                    }
                };
                // A departing user is removed from all three dictionaries. The talk queue keeps
                // any pending phrase from them.
                TwitchUserManager.OnUserRemoved += delegate (string username)
                {
                    if (Model.TwitchAllUsers.ContainsKey(username))
                    {
                        Model.TwitchAllUsers.Remove(username);
                    }
                    if (Model.TwitchActiveUsers.ContainsKey(username))
                    {
                        Model.TwitchActiveUsers.Remove(username);
                    }

                    if (Model.TwitchSubs.ContainsKey(username))
                    {
                        Model.TwitchSubs.Remove(username);
                    }
                };
            },
            delegate (string message)
            {
                Debug.LogError(message);
            },
           new TwitchConnectConfig(OwnerUserName, Model.TwitchOAUTH, OwnerUserName)
           );
    }

    /// <summary>
    /// Update calls this automatically on the first frame with a token; the Connect button calls it
    /// by hand.
    /// </summary>
    public void Connect()
    {
        Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
        StartCoroutine(GetRequest("https://api.twitch.tv/helix/users"));
    }

    private void TrackMessage(TwitchChatMessage chatMessage)
    {
        // A raid message only sets the holiday flag and returns, so the raid message adds no users
        // and no phrase.
        if(Model.GlobalData.TwitchData.ShopaholicOnRaid && chatMessage.IsRaid)
        {
            Model.TwitchHolidayActive = true;
            return;
        }

        if (chatMessage.User.Username.Length == 0)
        {
            return;
        }
        // Only non-owner senders are recorded. Each dictionary is upserted so display names stay
        // current, and the event fires only on a first insert.
        if (chatMessage.User.Username != OwnerUserName)
        {
            if (!Model.TwitchActiveUsers.ContainsKey(chatMessage.User.Username))
            {
                Model.TwitchActiveUsers.Add(chatMessage.User.Username, chatMessage.User.DisplayName);
            }
            else
            {
                Model.TwitchActiveUsers[chatMessage.User.Username] = chatMessage.User.DisplayName;
            }

            if (!Model.TwitchAllUsers.ContainsKey(chatMessage.User.Username))
            {
                Model.TwitchAllUsers.Add(chatMessage.User.Username, chatMessage.User.DisplayName);
                Program.Amp.Event("twitch_user");
            }
            else
            {
                Model.TwitchAllUsers[chatMessage.User.Username] = chatMessage.User.DisplayName;
            }



            if (chatMessage.User.IsSub)
            {
                if (!Model.TwitchSubs.ContainsKey(chatMessage.User.Username))
                {
                    Model.TwitchSubs.Add(chatMessage.User.Username, chatMessage.User.DisplayName);
                    Program.Amp.Event("twitch_subscriber");
                }
                else
                {
                    Model.TwitchSubs[chatMessage.User.Username] = chatMessage.User.DisplayName;
                }
            }






        }


        // The phrase logic below runs for every sender, including the owner.
        if (!Model.GlobalData.TwitchData.CatTalk)
        {
            return;
        }

        // With big messages off, anything over 20 characters is dropped. Otherwise, longer text is
        // truncated to the limit minus 3 plus "...", so a 30-character message with a limit of 20
        // keeps 17 characters and becomes 20. This relies on Update's 20..100 clamp to keep the
        // limit above 3.
        if (!Model.GlobalData.TwitchData.CatTalkBigMessages)
        {
            if (chatMessage.Message.Length > 20)
            {
                return;
            }
        }

        string str = chatMessage.Message;
        if (chatMessage.Message.Length > Model.GlobalData.TwitchData.MaxLongCatTalkCharacters)
        {
            str = chatMessage.Message.Substring(0, Model.GlobalData.TwitchData.MaxLongCatTalkCharacters - 3);
            str += "...";
        }


        if (Model.GlobalData.TwitchData.MaxCatTalkPhrases <= 0)
        {
            return;
        }

        // TwitchTalkList keeps usernames in arrival order so the oldest can be evicted. Eviction
        // runs only when the count already exceeds the limit, so with a limit of 3 the queue
        // settles at 4 entries.
        if (Model.TwitchTalkQueue.Count > Model.GlobalData.TwitchData.MaxCatTalkPhrases)
        {
            Model.TwitchTalkQueue.Remove(Model.TwitchTalkList[0]);
            Model.TwitchTalkList.RemoveAt(0);
        }

        // A repeat speaker's text is replaced in place, and they keep their original position in
        // the eviction order.
        if (Model.TwitchTalkQueue.ContainsKey(chatMessage.User.Username))
        {
            Model.TwitchTalkQueue[chatMessage.User.Username] = str;
        }
        else
        {
            Model.TwitchTalkQueue.Add(chatMessage.User.Username, str);
            Model.TwitchTalkList.Add(chatMessage.User.Username);
        }
    }

    /// <summary>
    /// Bits are converted to money, so 100 bits at a coefficient of 5 adds 500. Nothing is added
    /// when the setting is off, there is no current save data, or the message has no bits.
    /// </summary>
    private void TrackBits(TwitchChatMessage chatMessage)
    {
        if (!Model.GlobalData.TwitchData.MoneyOnBits)
        {
            return;
        }

        if (Model.CurrentData == null)
        {
            return;
        }

        if (chatMessage.Bits <= 0)
        {
            return;
        }

        Model.CurrentData.FullMoney += chatMessage.Bits * Model.GlobalData.TwitchData.BitsToMoneyCoef;   
    }


    public void Login()
    {
        Model.GlobalData.LastSessionLaunchedWithTwitch = true;

        Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
        // An earlier listener is stopped so StartLocalWebserver can register the same redirect
        // prefix again.
        if (httpListener != null)
        {
            httpListener.Stop();
            httpListener = null;
        }

        var scopes = new[]{
            "chat:read",
            "chat:edit",
            "user:read:subscriptions",
            "bits:read"
        };

        _twitchAuthStateVerify = NewAuthState();
        // With response_type=token, the token comes back in the URL fragment, which browsers do
        // not send to the server. This is why the page served by IncomingHttpRequest posts
        // window.location back.
        var queryParams = $"client_id={Program.twitchClientId}&" +
                          $"redirect_uri={UnityWebRequest.EscapeURL(Program.twitchRedirectUrl)}&" +
                          $"state={_twitchAuthStateVerify}&" +
                          $"response_type=token&" +
                          $"scope={string.Join("+", scopes)}";

        // If the listener fails to start, the error is swallowed and the browser still opens, but
        // no token can arrive.
        try
        {
            StartLocalWebserver();

        }
        catch{ }
        Application.OpenURL($"{Program.twitchAuthUrl}?{queryParams}");
    }

    /// <summary>
    /// Eight random bytes become an unsigned 64-bit decimal of up to 20 digits. The invariant
    /// culture keeps it plain digits, so it matches the regex's state group.
    /// </summary>
    private static string NewAuthState()
    {
        var bytes = new byte[8];
        using (var rng = RandomNumberGenerator.Create())
        {
            rng.GetBytes(bytes);
        }
        return BitConverter.ToUInt64(bytes, 0).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The first request goes to IncomingHttpRequest. Every later request goes to IncomingAuth,
    /// which re-arms itself.
    /// </summary>
    private void StartLocalWebserver()
    {
        httpListener = new HttpListener();
        httpListener.Prefixes.Add(Program.twitchRedirectUrl);
        httpListener.Start();
        httpListener.BeginGetContext(IncomingHttpRequest, httpListener);
    }

    /// <summary>
    /// This runs on a listener callback thread. It answers the browser's redirect with a page whose
    /// script posts the full location, fragment included, back to the listener.
    /// </summary>
    private void IncomingHttpRequest(IAsyncResult result)
    {
        // Get response object.
        var httpContext = httpListener.EndGetContext(result);
        var httpResponse = httpContext.Response;

        // Start listening for the next request on a separate thread.
        httpListener.BeginGetContext(IncomingAuth, httpListener);

        var httpRequest = httpContext.Request;

        var responseString = "<html>" +
                             "<style type='text/css'>" +
                             ".frame:before{" +
                             "content: '';" +
                             "display: inline-block;" +
                             "vertical-align: middle;" +
                             "}" +
                             "</style>" +
                             "<body style='background-color: #000; text-align: center;'>" +
                             "<div class='frame' style='height: 100%;'>" +
                             "<img style='vertical-align: middle;' src='https://soldadex.github.io/a5/twitch_response.jpg'/>" +
                             "</div>" +
                             "<script type='text/javascript'>" +
                             "var xhr = new XMLHttpRequest(); " +
                             "xhr.open('POST','" + UnityWebRequest.EscapeURL(Program.twitchRedirectUrl) + "');" +
                             "xhr.send(window.location);" +
                             "</script>" +
                             "</body></html>";

        // ContentLength64 is set before writing, and closing the stream completes the response.
        var buffer = System.Text.Encoding.UTF8.GetBytes(responseString);
        httpResponse.ContentLength64 = buffer.Length;
        var output = httpResponse.OutputStream;
        output.Write(buffer, 0, buffer.Length);
        output.Close();
    }

    /// <summary>
    /// Because this re-arms itself before checking the body, a post with a wrong or missing state
    /// is ignored and the listener keeps waiting.
    /// </summary>
    private void IncomingAuth(IAsyncResult ar)
    {
        var httpListener = (HttpListener)ar.AsyncState;

        // Get response object.
        var httpContext = httpListener.EndGetContext(ar);

        // Start listening for the next request on a separate thread.
        httpListener.BeginGetContext(IncomingAuth, httpListener);
        var httpRequest = httpContext.Request;

        string text;
        using (var reader = new StreamReader(httpRequest.InputStream, httpRequest.ContentEncoding))
        {
            text = reader.ReadToEnd();
        }

        // Group 1 is the token between "#access_token=" and "&scope", and group 2 is the digits
        // after "state=".
        var regex = new Regex(".+#access_token=(.+)&scope.*state=(\\d+)");
        var match = regex.Match(text);
        if (match.Groups[2].Value != _twitchAuthStateVerify)
        {
            return;
        }

        // The token is stored in two forms: prefixed with "oauth:" for the chat config, and bare
        // for the bearer header in GetRequest. This runs off the main thread, and Update picks up
        // the change.
        _authToken = match.Groups[1].Value;
        Model.TwitchOAUTH = "oauth:" + _authToken;
        Model.TwitchOAUTHOnlyId = _authToken;
        Debug.LogError("Twitch token gained");

        httpListener.Stop();
        httpListener = null;
    }

    void Update()
    {
        if(Model == null)
        {
            return;
        }
        if(Blocker == null)
        {
            return;
        }

        // Clamping only while the field is unfocused lets the user finish typing. A correction
        // ends that frame's update early, and the token checks run on the next frame.
        if (!MaxCharacters.isFocused)
        {
            if (Model.GlobalData.TwitchData.MaxLongCatTalkCharacters < 20)
            {
                Model.GlobalData.TwitchData.MaxLongCatTalkCharacters = 20;
                MaxCharacters.text = Model.GlobalData.TwitchData.MaxLongCatTalkCharacters.ToString();
                return;
            }
            else if (Model.GlobalData.TwitchData.MaxLongCatTalkCharacters > 100)
            {
                Model.GlobalData.TwitchData.MaxLongCatTalkCharacters = 100;
                MaxCharacters.text = Model.GlobalData.TwitchData.MaxLongCatTalkCharacters.ToString();
                return;
            }
        }

        // A token hides the blocker, and the first frame that has one hides the login button and
        // starts Connect exactly once. With no token, the panel stays blocked.
        if (!string.IsNullOrEmpty(Model.TwitchOAUTH))
        {
            if (!initialConnection)
            {
                LoginBtn.gameObject.SetActive(false);
                initialConnection = true;
                Connect();
            }
            Blocker.gameObject.SetActive(false);
        }
        else
        {
            Blocker.gameObject.SetActive(true);
            return;
        }

        // The Connect button hides only when the chat client reports connected and both the chat
        // and PubSub flags are set.
        if (TwitchChatClient.instance.IsConnected() && Model.ChatConnected && Model.PubSubConnected)
        {
            ConnectBtn.gameObject.SetActive(false);
        }
        else
        {
            ConnectBtn.gameObject.SetActive(true);
        }
    }

}
