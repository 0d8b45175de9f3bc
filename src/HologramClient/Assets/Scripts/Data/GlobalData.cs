/*
 * Plain data holders made of public fields with initial values, for client-wide settings and
 * state. TwitchData groups the Twitch-related switches and limits. GlobalData covers cursor,
 * display, audio, saves, language, promo codes, achievements and the blueprint library, and embeds
 * one TwitchData and one InputController. Every collection field starts as an empty instance, so
 * none of them is null on a new object.
 */
using System.Collections.Generic;

public class TwitchData
{
    public bool CatTalkBigMessages;

    public bool MoneyOnBits;

    public bool HolidaysOnHypeTrain;

    public bool ResearchersFromLurkers;

    public bool HypeTrainShopoholiInvasion;

    public bool ShopaholicOnHypeTrain;

    public bool CatTalk = true;

    public int MaxCatTalkPhrases = 20;

    public bool ResumeOnSubscribe = true;

    public int BitsToMoneyCoef = 10;

    public bool ResearchesFromChat = true;

    public bool ResearcherNamesPrioritizeSubscribers = true;

    public int SubsPrioritization = 70;

    public bool LegenadaryOnFollow = true;

    public bool ShopaholicOnRaid = true;

    public int MaxLongCatTalkCharacters = 20;

    public List<Pair<string, string>> SubscribeResearchers = new List<Pair<string, string>>();
}

public class GlobalData
{
    public int BlueprintSchemeId;
    public bool BigCursor;

    public bool AlwaysOpenQuests;

    public bool SurveyFinished;

    public bool LastSessionLaunchedWithTwitch;

    public Pair<int, int> Resolution;

    public int TempFilesForSession;

    public int SessionCounter;

    public int LastLaunchedSession;

    public bool GameRated;

    public int LastItems;

    public int LastHybrids;

    public float CursorSize = 1f;

    public string CursorType = "CURSOR_DADADA_BLACK_1";

    public bool FirstLaunch = true;

    public int DraggingAndBuildingCheck = 7;

    public int MaxZoom = 15;

    public bool MuteOnUnFocus = true;

    public bool ShowPauseUI = true;

    public bool ShowBlueprintUI = true;

    public bool CloseWindowsBuildingClick = true;

    public bool MultiThreading = true;

    public int AutoSaveDelayInMinutes = 20;

    /// <summary>
    /// Initial value is 20 × 60. Nothing in these classes ties it to AutoSaveDelayInMinutes, so
    /// changing one leaves the other as it was.
    /// </summary>
    public int AutoSaveDelay = 1200;

    public int MaxAutoSaves = 3;

    public int MaxExitSaves = 3;

    public bool RandomizeTheme = true;
        
    /// <summary>
    /// Both name lists start empty. Nothing in these classes limits their length against
    /// MaxAutoSaves or MaxExitSaves.
    /// </summary>
    public List<string> PrevAutoSavesNames = new List<string>();

    public List<string> PrevExitSavesNames = new List<string>();

    public TwitchData TwitchData = new TwitchData();

    /// <summary>
    /// Created only through the parameterless constructor, so its Keys dictionary stays empty until
    /// Init, or TryToUpdate, runs on it.
    /// </summary>
    public InputController InputController = new InputController();

    public int TargerFrameRate = 60;

    public List<string> GainedAchievements = new List<string>();

    public float MasterVolume = 0.5f;

    public float MusicVolume = 0.1f;

    public float SoundVolume = 0.75f;

    public bool FullScreen = true;

    public List<string> UnlockedPromoCodes = new List<string>();

    /// <summary>
    /// Starts as string.Empty rather than null, unlike Resolution, which has no initializer.
    /// </summary>
    public string ActivePromoCat = string.Empty;

    public string ActivePromoTheme = "ADV_THEME";

    public string ActiveLanguage = "EN";

    public string LastSaveTempDataCreated = string.Empty;

    public string LastSaveFileName = string.Empty;

    public string LastSaveName = string.Empty;

    public Dictionary<string, int> LastSaveBuildings = new Dictionary<string, int>();

    /// <summary>
    /// Starts empty; elements are BlueprintScheme objects, and this field is separate from the
    /// BlueprintSchemeId number above.
    /// </summary>
    public List<BlueprintScheme> BlueprintLibrary = new List<BlueprintScheme>();
}
