using System;
using System.Collections.Generic;
using Soldadex.Operator;
using UnityEngine;
using UnityEngine.SceneManagement;

public class Program : MonoBehaviour
{
    public static bool GameInitialized;

    public AmplitudeAPI Amp = new AmplitudeAPI();
    public GogManager GogManager = new GogManager();
    public HolidayEvent CurrentEvent;
    public bool EventActive;
    public CursorSizeViewController CursorView;

    public string twitchClientId = string.Empty;
    public string twitchRedirectUrl = "http://localhost:8974/";
    public string twitchAuthUrl = "https://id.twitch.tv/oauth2/authorize";

    public List<string> CommonSteamResolutions = new List<string> { "1280x720", "1366x768", "1600x900", "1920x1080", "2560x1440", "3840x2160" };

    const string Version = "1.0.0";

    public string GetVersionString()
    {
        return Version;
    }

    public string GetShortVersion()
    {
        return Version.Substring(0, Version.LastIndexOf('.'));
    }

    public string GetSignature()
    {
        return "STANDALONE";
    }

    public string GetTempPath()
    {
        return Application.persistentDataPath + "/Temp/";
    }

    public string GetScenariosPath()
    {
        return Application.persistentDataPath + "/Scenarios/";
    }

    public string GetTutorialsPath()
    {
        return Application.persistentDataPath + "/Tutorials/";
    }

    void Awake()
    {
        ActiveComponent.Program = this;
        DontDestroyOnLoad(gameObject);

        ActiveComponent.Model = new Model();
        GlobalData globalData = ClientDataController.LoadGlobalData();
        globalData.InputController.Init();
        globalData.InputController.TryToUpdate();
        if (globalData.Resolution == null)
            globalData.Resolution = new Pair<int, int>(Screen.currentResolution.width, Screen.currentResolution.height);
        Screen.SetResolution(globalData.Resolution.First, globalData.Resolution.Second, globalData.FullScreen);
        ActiveComponent.Model.AzertyCheck = globalData.FirstLaunch;
        ActiveComponent.Model.GlobalData = globalData;

        StaticData.Load();
        Logic.InitStaticState();
        Localization.TextResources.UpdateTexts();
        ActiveComponent.Sound = new Sound();

        CurrentEvent = HolidayEvent.Find(DateTime.Now);
        EventActive = CurrentEvent != null;

        GameObject controller = new GameObject("Controller");
        DontDestroyOnLoad(controller);
        ActiveComponent.Controller = controller.AddComponent<Controller>();

        GameInitialized = true;
        SceneManager.LoadScene("MAIN_MENU");
    }
}
