/*
 * Stores game state as UTF-8 text files under the persistent data folder: ordinary saves and
 * GLOBAL_DATA in Saves, restore snapshots in Ruins, plus scenario, tutorial and temp folders
 * supplied elsewhere. Save serializes a Data object and builds a file name that encodes the save's
 * version, time, kind, game type, names and session. It rotates old autosaves and exit saves using
 * lists kept in the shared GlobalData, then writes the file either inline or on one background
 * thread. Minimaps taken during a save are queued in WaitingMinimaps and flushed to the temp
 * folder after the write, and GlobalData is rewritten after every non-restore save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using UnityEngine;

public static class ClientDataController
{
    /// <summary>
    /// Set while the background save thread runs and cleared by that thread or by CloseSaveThread.
    /// </summary>
    public static bool Saving;
    public static List<Pair<string, Texture2D>> WaitingMinimaps = new List<Pair<string, Texture2D>>();

    static Thread saveThread;

    static string SavesPath
    {
        get { return Application.persistentDataPath + "/Saves/"; }
    }

    static string RuinsPath
    {
        get { return Application.persistentDataPath + "/Ruins/"; }
    }

    /// <summary>
    /// Creates the directory if it is absent, so callers can chain a file name onto the result.
    /// </summary>
    static string Folder(string path)
    {
        Directory.CreateDirectory(path);
        return path;
    }

    public static Encoding GetSaveEncoding()
    {
        return Encoding.UTF8;
    }

    public static byte[] GetNativeSaveData(string json, Encoding encoding)
    {
        return json == null ? null : encoding.GetBytes(json);
    }

    /// <summary>
    /// Turns a name into comma-separated decimal byte values, so underscores or path characters in
    /// the name never reach the file name; for example "Ab" becomes "65,98". A null or empty name
    /// is replaced by a one-character placeholder so its field is never blank.
    /// </summary>
    static string EncodeName(string name)
    {
        byte[] bytes = GetSaveEncoding().GetBytes(string.IsNullOrEmpty(name) ? "\0" : name);
        return string.Join(",", bytes);
    }

    /// <summary>
    /// A missing file yields default(T) rather than an exception, so callers must handle null for
    /// reference types.
    /// </summary>
    static T Read<T>(string file)
    {
        if (!File.Exists(file))
            return default(T);
        return Logic.DeserializeObject<T>(GetSaveEncoding().GetString(File.ReadAllBytes(file)));
    }

    /// <summary>
    /// Both a missing file and a failed read end with a fresh GlobalData, so startup never depends
    /// on this file.
    /// </summary>
    public static GlobalData LoadGlobalData()
    {
        GlobalData data = null;
        try
        {
            data = Read<GlobalData>(SavesPath + "GLOBAL_DATA");
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
        return data ?? new GlobalData();
    }

    public static void SaveGlobalData()
    {
        File.WriteAllBytes(Folder(SavesPath) + "GLOBAL_DATA", GetNativeSaveData(Logic.SerializeObject(ActiveComponent.Model.GlobalData), GetSaveEncoding()));
    }

    public static bool Save(Data data, ObjectivesViewController mapAndControls, string sessionId, bool isCheats, bool isBackup, string reserveName = "", bool isRestore = false, bool asyn = false)
    {
        GlobalData global = ActiveComponent.Model.GlobalData;
        // Cheats takes precedence over backup, so a save with both flags set counts as kind "1"
        // and joins neither rotation list.
        string kind = isCheats ? "1" : isBackup ? "2" : "0";
        string title = !string.IsNullOrEmpty(reserveName) ? reserveName : Localization.TextResources.GetString(isBackup ? "EXIT_SAVE" : "AUTOSAVE");
        string fileName = string.Join("_", ActiveComponent.Program.GetVersionString(), DateTime.Now.ToString("yyyy.MM.dd HH,mm,ss"), kind, data.GameType,
            EncodeName(data.FactoryName), sessionId, EncodeName(title));
        // What the editor saves is a scenario: it is listed, played and edited from the scenarios window.
        bool scenario = data.GameType == "EDITOR" && !isRestore;
        string folder = Folder(isRestore ? RuinsPath : scenario ? ActiveComponent.Program.GetScenariosPath() : SavesPath);
        if (isRestore)
            fileName = reserveName;

        byte[] bytes;
        try
        {
            bytes = GetNativeSaveData(Logic.SerializeObject(data), GetSaveEncoding());
        }
        catch (Exception e)
        {
            Debug.LogException(e);
            return false;
        }

        if (!isRestore)
        {
            // Only autosaves (kind "0") and exit saves (kind "2") are rotated. With MaxAutoSaves
            // of 3 and three names already listed, adding a fourth deletes the oldest file and
            // drops it from the list.
            List<string> previous = scenario ? null : kind == "0" ? global.PrevAutoSavesNames : kind == "2" ? global.PrevExitSavesNames : null;
            if (previous != null)
            {
                previous.Add(fileName);
                int max = kind == "0" ? global.MaxAutoSaves : global.MaxExitSaves;
                while (previous.Count > max)
                {
                    // DeleteSave looks only in Saves, which matches these two rotation lists
                    // because scenarios never enter them.
                    DeleteSave(previous[0]);
                    previous.RemoveAt(0);
                }
            }
            if (!scenario)
                global.LastSaveFileName = fileName;
            if (mapAndControls != null)
            {
                Texture2D minimap = mapAndControls.GetFullMap();
                // A scenario's minimap is written at once beside the scenario, keyed by the file
                // name's hash. Other minimaps wait in WaitingMinimaps until SaveWaitingMinimaps
                // runs below.
                if (minimap != null && scenario)
                    File.WriteAllBytes(Folder(folder + "Minimaps/") + fileName.GetStableHashCode() + ".png", minimap.EncodeToPNG());
                else if (minimap != null)
                    WaitingMinimaps.Add(new Pair<string, Texture2D>(fileName, minimap));
            }
        }

        // A restore keeps reserveName as its file name and is written to Ruins without touching
        // rotation, minimaps or GlobalData.
        string path = folder + fileName;
        if (asyn)
        {
            // Waits for any earlier write to finish before starting another, so at most one save
            // thread exists. The bytes were serialized on the calling thread, so the worker only
            // writes a byte array to a path.
            CloseSaveThread();
            Saving = true;
            saveThread = new Thread(() =>
            {
                try
                {
                    File.WriteAllBytes(path, bytes);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
                Saving = false;
            });
            saveThread.Start();
        }
        else
        {
            File.WriteAllBytes(path, bytes);
        }
        if (!isRestore)
        {
            SaveWaitingMinimaps();
            SaveGlobalData();
        }
        return true;
    }

    /// <summary>
    /// Blocks until a pending background write completes, then resets the thread and the flag.
    /// </summary>
    public static void CloseSaveThread()
    {
        if (saveThread != null && saveThread.IsAlive)
            saveThread.Join();
        saveThread = null;
        Saving = false;
    }

    public static void SaveWaitingMinimaps()
    {
        // Each PNG is named by the save file name's hash and placed in the temp folder's Minimaps
        // directory; the queue is cleared afterward so no image is written twice.
        foreach (Pair<string, Texture2D> minimap in WaitingMinimaps)
            File.WriteAllBytes(Folder(ActiveComponent.Program.GetTempPath() + "Minimaps/") + minimap.First.GetStableHashCode() + ".png", minimap.Second.EncodeToPNG());
        WaitingMinimaps.Clear();
    }

    public static T Load<T>(string saveName)
    {
        return Read<T>(SavesPath + saveName);
    }

    public static bool DoesSaveFileExist(string saveName)
    {
        return File.Exists(SavesPath + saveName);
    }

    public static void DeleteSave(string saveName)
    {
        if (File.Exists(SavesPath + saveName))
            File.Delete(SavesPath + saveName);
    }

    public static string[] GetAllSavesNames()
    {
        // Returns full paths with forward slashes, oldest write time first and ties broken by
        // path. GLOBAL_DATA is included.
        return Directory.GetFiles(Folder(SavesPath)).Select(p => p.Replace('\\', '/')).OrderBy(p => File.GetLastWriteTimeUtc(p)).ThenBy(p => p).ToArray();
    }

    public static int GetGameSavesCount()
    {
        // Excludes GLOBAL_DATA so that only game saves are counted.
        return GetAllSavesNames().Count(p => Path.GetFileName(p) != "GLOBAL_DATA");
    }

    public static T LoadScenario<T>(string scenarioName)
    {
        return Read<T>(ActiveComponent.Program.GetScenariosPath() + scenarioName);
    }

    public static bool DoesScenarioFileExist(string scenarioName)
    {
        return File.Exists(ActiveComponent.Program.GetScenariosPath() + scenarioName);
    }

    public static void DeleteScenario(string scenarioName)
    {
        if (DoesScenarioFileExist(scenarioName))
            File.Delete(ActiveComponent.Program.GetScenariosPath() + scenarioName);
    }

    public static string[] GetAllScenariosNames()
    {
        return Directory.GetFiles(Folder(ActiveComponent.Program.GetScenariosPath())).Select(Path.GetFileName).OrderBy(n => n).ToArray();
    }

    public static T LoadTutorial<T>(string tutorialName)
    {
        // A bundled resource takes precedence over a file of the same name in the tutorials
        // folder.
        TextAsset asset = Resources.Load<TextAsset>("Tutorials/" + tutorialName);
        if (asset != null)
            return Logic.DeserializeObject<T>(asset.text);
        return Read<T>(ActiveComponent.Program.GetTutorialsPath() + tutorialName);
    }

    public static string[] GetAllTutorialNames()
    {
        // Built-in tutorial ids come first, followed by files on disk whose names are not already
        // listed.
        List<string> names = ActiveComponent.StaticData.Tutorials.Select(t => t.Id).ToList();
        foreach (string file in Directory.GetFiles(Folder(ActiveComponent.Program.GetTutorialsPath())))
            if (!names.Contains(Path.GetFileName(file)))
                names.Add(Path.GetFileName(file));
        return names.ToArray();
    }

    public static Data LoadTutorialPreset(List<string[,]> bioms, List<int[,]> heights, int width, int height, bool fast)
    {
        // Falls back to an empty Data when the preset resource is missing, then overwrites the map
        // fields with the arguments.
        TextAsset preset = Resources.Load<TextAsset>(fast ? "Presets/CAMPAIGN_FAST" : "Presets/CAMPAIGN");
        Data data = preset != null ? Logic.DeserializeObject<Data>(preset.text) : new Data();
        data.MapWidth = width;
        data.MapHeight = height;
        data.Bioms = bioms;
        data.HeightMap = heights;
        // Each layer is cloned, so later edits to HeightMap leave DefaultHeightMap unchanged.
        // Bioms and HeightMap still share the caller's arrays.
        data.DefaultHeightMap = heights.Select(h => (int[,])h.Clone()).ToList();
        data.Fertility = new List<float[,]>();
        // Adds one width-by-height fertility layer, filled with 1, for each biome layer.
        foreach (string[,] layer in bioms)
        {
            float[,] fertility = new float[width, height];
            for (int i = 0; i < width; i++)
                for (int j = 0; j < height; j++)
                    fertility[i, j] = 1f;
            data.Fertility.Add(fertility);
        }
        return data;
    }

    public static Pair<Data, string> LoadRandomRuin(string key, string biom, bool campaign, int tier)
    {
        string[] ruins = Directory.GetFiles(Folder(RuinsPath)).Select(Path.GetFileName).OrderBy(n => n).ToArray();
        if (ruins.Length == 0)
            return null;
        // The same key, biome and tier always select the same ruin for a given set of files,
        // because the names are sorted first. Masking with int.MaxValue clears the sign bit, so
        // even a negative hash gives a valid index; with 5 ruins, a hash of 12 selects index 2.
        int hash = 17;
        foreach (char c in key + biom + tier)
            hash = hash * 31 + c;
        string name = ruins[(hash & int.MaxValue) % ruins.Length];
        return new Pair<Data, string>(Read<Data>(RuinsPath + name), name);
    }

    public static bool DoesTempFileExist(string name)
    {
        return File.Exists(ActiveComponent.Program.GetTempPath() + name);
    }

    public static byte[] LoadTempFile(string name)
    {
        return File.ReadAllBytes(ActiveComponent.Program.GetTempPath() + name);
    }

    public static void SaveTextureAsTempFile(Texture2D texture, string name)
    {
        // Writes the texture's raw pixel data, not a PNG, so the data is only useful to a reader
        // that knows the texture's format and size.
        File.WriteAllBytes(Folder(ActiveComponent.Program.GetTempPath()) + name, texture.GetRawTextureData());
    }

    public static void ClearMinimapChunks()
    {
        // Deletes only top-level files in the temp folder; subdirectories such as Minimaps are not
        // descended into.
        foreach (string file in Directory.GetFiles(Folder(ActiveComponent.Program.GetTempPath())))
            File.Delete(file);
    }

    public static void CheckTempData(string saveName)
    {
        GlobalData global = ActiveComponent.Model.GlobalData;
        // Temp files belong to one session. When the current session differs, they are wiped and
        // the new session id is saved, so later saves and loads see only this session's chunks.
        if (global.TempFilesForSession != ActiveComponent.Model.CurrentData.SessionId)
        {
            ClearMinimapChunks();
            global.TempFilesForSession = ActiveComponent.Model.CurrentData.SessionId;
            SaveGlobalData();
        }
    }
}
