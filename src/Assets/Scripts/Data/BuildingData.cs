/*
 * Holds the definition and player progress of one buildable structure, read from raw text fields
 * and turned into lists and dictionaries by Init. Init must run after the raw fields are filled
 * and before the cost, requirement, biome, category or work-logic collections are read, since it
 * rebuilds them all and the Receipt. ToJson, GetPlacedJson and the transporter, splitter and
 * manipulator writers emit compact JSON objects and share one cached string, prevSave, guarded by
 * PrevSaveValid; Init and AddResearchPoints clear that flag. Research methods compare progress
 * counters with ResearchCost and settings thresholds to decide unlock and craft availability.
 */
using System;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Informação de todas estruturas
/// </summary>
[JsonConverter(typeof(GlobalSettings.JsonManualConverter))]
public class BuildingData : MapObject
{
    public string WikiUrlLink = string.Empty;
    public string StartResearchComics = string.Empty;
    public bool CantBeDismantled = false;
    public string CubeRequired = string.Empty;
    public string BiomBuildHelp;
    public string AddLocalBlueprint = string.Empty;
    public string ItemCategories = string.Empty;
    public bool Editor = false;
    public bool MatchRotation = false;
    public Pair<string, int> ItemPerArticle;
    public string ProduceCou = string.Empty;
    public int MLCapacity;
    public int AddMaxMLCapacity;
    public bool OneCraft = false;
    public int ProduceCouAfterResearch;
    public float RewardScalePerProduce = 1;
    public float ProduceQuestStartChance;
    public int MaxCountLockForQuest;
    public int PocketSize = 0;
    public int CraftTime;
    /// <summary>
    /// Default type written by ToJson and GetPlacedJson; the transporter, splitter and manipulator
    /// writers ignore it and write their own fixed type text.
    /// </summary>
    public string Type = "RESOURCE_SOURCE";
    public int MoneyPerTick = 0;
    public string UnlockObjective;
    public int ResearchCost;
    public float ResearchX;
    public float ResearchY;
    /// <summary>
    /// Compared with ResearchCost in IsResearched; raised by AddResearchPoints, which also
    /// invalidates the cached JSON.
    /// </summary>
    public float CurResearchProgress = 0;
    /// <summary>
    /// Separate counter that AddResearchPoints clamps to ResearchCost times MaxCatKnowledgeCoef
    /// once it passes MinCatKnowlegeAllowed.
    /// </summary>
    public float CurCatKnowlegeProgress = 0;
    /// <summary>
    /// Raw 'name,count' text parsed by Init into ItemPerArticle; it must not be null when Init
    /// runs, since its Length is read directly.
    /// </summary>
    public string itemPerArticle = string.Empty;
    /// <summary>
    /// Raw comma-separated list of research Ids; Init copies only entries longer than one character
    /// into Requirements.
    /// </summary>
    public string requirements;
    /// <summary>
    /// Filled only by Init from requirements and read by IsUnlocked.
    /// </summary>
    public List<string> Requirements = new List<string>();
    /// <summary>
    /// Raw cost text: entries separated by ';', each either 'name,count' or 'name,quality,count';
    /// parsed by Init.
    /// </summary>
    public string resourcesCost = string.Empty;
    /// <summary>
    /// Keyed by resource name and replaced by Init; a non-empty table is needed for the cost to be
    /// saved and for IsCraftable to return true.
    /// </summary>
    public Dictionary<string, int> ResourcesCost = new Dictionary<string, int>();
    /// <summary>
    /// Quality per resource, 0 when the cost entry had only two parts; after Init it has the same
    /// keys as ResourcesCost.
    /// </summary>
    public Dictionary<string, int> ResourcesCostQuality = new Dictionary<string, int>();
    /// <summary>
    /// Rebuilt by Init from the parsed cost and quality tables and this Id.
    /// </summary>
    public Receipt Receipt;
    public bool Hidden = false;
    public int WorkTime;
    /// <summary>
    /// Raw work-logic text: ';' separates logics, ',' separates values inside one logic.
    /// </summary>
    public string workLogic;
    public bool Rotatable;
    public bool OnlyFlip;
    public float DestructionTime;
    public bool Destroyable = true;
    /// <summary>
    /// Parsed from workLogic; more than one entry makes CanHaveMoreThanOneState return true.
    /// </summary>
    public List<List<string>> WorkLogics = new List<List<string>>();
    public bool TransporterConnect = true;
    public bool Cluster;
    public bool EndCluster;
    public string MsgDestroy;
    public string FirstBuild;
    public string PlaceOnTop;
    public bool Walkable = true;
    public bool Interactable = false;
    public string AllowedDepth;
    public string AddToBothDepth;
    /// <summary>
    /// Raw comma-separated biome names; empty entries are dropped when Init fills IllegalBioms.
    /// </summary>
    public string illegalBioms;
    public List<string> IllegalBioms = new List<string>();
    /// <summary>
    /// Raw comma-separated category names; empty entries are dropped when Init fills Categories.
    /// </summary>
    public string categories;
    public List<string> Categories = new List<string>();
    public string SecondaryCategory = string.Empty;
    public string CraftSortingCategory = string.Empty;
    /// <summary>
    /// Always written by ToJson, even at its default of 1.
    /// </summary>
    public int ResearchComplexity = 1;

    /// <summary>
    /// The base answer of these predicates is false; IsUnlock is checked by IsCraftable, so an
    /// override returning true keeps the structure out of crafting.
    /// </summary>
    public virtual bool IsUnlock()
    {
        return false;
    }

    public virtual bool IsZeppelin()
    {
        return false;
    }

    public virtual bool IsTerraforming()
    {
        return false;
    }

    public virtual bool IsResource()
    {
        return false;
    }

    public virtual bool SpriteCanBeRandomized()
    {
        return false;
    }

    /// <summary>
    /// Example: workLogic 'a,b;c' gives two entries after Init, so this returns true; a null list
    /// or a single entry returns false.
    /// </summary>
    public bool CanHaveMoreThanOneState()
    {
        if (WorkLogics != null && WorkLogics.Count > 1)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Builds a minimal transporter record: type and Id are both the fixed text TRANSPORTER
    /// regardless of this object's Id, plus the biome limits and Outputs.
    /// </summary>
    public string GetTransporterData(JsonSerializer serializer)
    {
        // The cache is shared by every writer here, so after one of them runs the others return
        // its string until Init or AddResearchPoints clears PrevSaveValid.
        if (PrevSaveValid)
        {
            return prevSave;
        }
        BuildingData RealItem = this;
        StringWriter sw = new StringWriter();
        using (JsonTextWriter writer = new JsonTextWriter(sw))
        {
            // $type is written first, the position Newtonsoft's type-name handling reads it from
            // by default.
            writer.WriteStartObject();
            writer.WritePropertyName("$type");
            writer.WriteValue("BuildingData, Assembly-CSharp");
            writer.WritePropertyName("Type");
            writer.WriteValue("TRANSPORTER");
            writer.WritePropertyName("IllegalBioms");
            writer.WriteStartArray();
            // IllegalBioms must be non-null here; Init always assigns a list.
            foreach (string s in RealItem.IllegalBioms)
            {
                writer.WriteValue(s);
            }
            writer.WriteEndArray();
            writer.WritePropertyName("Outputs");
            // Outputs goes through the serializer, so its format follows the serializer's settings
            // and converters.
            serializer.Serialize(writer, RealItem.Outputs);
            writer.WritePropertyName("Id");
            writer.WriteValue("TRANSPORTER");
            writer.WriteEndObject();
        }
        // Stores the result as the shared cache and marks it valid.
        prevSave = sw.ToString();
        PrevSaveValid = true;
        return prevSave;
    }

    /// <summary>
    /// Splitter record: like the transporter one but keeps this object's Height and real Id.
    /// </summary>
    public string GetSplitterData(JsonSerializer serializer)
    {
        if (PrevSaveValid)
        {
            return prevSave;
        }
        BuildingData RealItem = this;
        StringWriter sw = new StringWriter();
        using (JsonTextWriter writer = new JsonTextWriter(sw))
        {
            writer.WriteStartObject();
            writer.WritePropertyName("$type");
            writer.WriteValue("BuildingData, Assembly-CSharp");
            writer.WritePropertyName("Type");
            writer.WriteValue("SPLITTER");
            writer.WritePropertyName("IllegalBioms");
            writer.WriteStartArray();
            foreach (string s in RealItem.IllegalBioms)
            {
                writer.WriteValue(s);
            }
            writer.WriteEndArray();
            writer.WritePropertyName("Height");
            writer.WriteValue(RealItem.Height);
            writer.WritePropertyName("Outputs");
            serializer.Serialize(writer, RealItem.Outputs);
            writer.WritePropertyName("Id");
            writer.WriteValue(RealItem.Id);
            writer.WriteEndObject();
        }
        prevSave = sw.ToString();
        PrevSaveValid = true;
        return prevSave;
    }

    /// <summary>
    /// Manipulator record: writes Inputs, Outputs, visual size and WorkTime from this object, but
    /// forces Rotatable true, Walkable false and TransporterConnect false whatever the fields hold.
    /// </summary>
    public string GetManipulatorData(JsonSerializer serializer)
    {
        if (PrevSaveValid)
        {
            return prevSave;
        }
        BuildingData RealItem = this;
        StringWriter sw = new StringWriter();
        using (JsonTextWriter writer = new JsonTextWriter(sw))
        {
            writer.WriteStartObject();
            writer.WritePropertyName("$type");
            writer.WriteValue("BuildingData, Assembly-CSharp");
            writer.WritePropertyName("Type");
            writer.WriteValue("MANIPULATOR");
            writer.WritePropertyName("IllegalBioms");
            writer.WriteStartArray();
            foreach (string s in RealItem.IllegalBioms)
            {
                writer.WriteValue(s);
            }
            writer.WriteEndArray();
            writer.WritePropertyName("Inputs");
            serializer.Serialize(writer, RealItem.Inputs);
            writer.WritePropertyName("Outputs");
            serializer.Serialize(writer, RealItem.Outputs);
            writer.WritePropertyName("Rotatable");
            writer.WriteValue(true);
            writer.WritePropertyName("Walkable");
            writer.WriteValue(false);
            writer.WritePropertyName("TransporterConnect");
            writer.WriteValue(false);
            writer.WritePropertyName("VisualWidth");
            writer.WriteValue(RealItem.VisualWidth);
            writer.WritePropertyName("VisualHeight");
            writer.WriteValue(RealItem.VisualHeight);
            writer.WritePropertyName("WorkTime");
            writer.WriteValue(RealItem.WorkTime);
            writer.WritePropertyName("Id");
            writer.WriteValue(RealItem.Id);
            writer.WriteEndObject();
        }
        prevSave = sw.ToString();
        PrevSaveValid = true;
        return prevSave;
    }

    /// <summary>
    /// Writes the form used for a structure placed in the world: geometry, cost, ports and work
    /// logic, without research progress, Hidden or unlock data. It never reads the cache but does
    /// overwrite it, so a later ToJson returns this placed form until the flag is cleared.
    /// </summary>
    public virtual string GetPlacedJson(JsonSerializer serializer)
    {
        BuildingData RealItem = this;
        StringWriter sw = new StringWriter();
        using (JsonTextWriter writer = new JsonTextWriter(sw))
        {
            writer.WriteStartObject();
            writer.WritePropertyName("$type");
            writer.WriteValue("BuildingData, Assembly-CSharp");
            // Values equal to the field defaults are skipped to keep saves short, so a reader must
            // fall back to those defaults, e.g. a missing Width means 1.
            if (RealItem.PocketSize > 0)
            {
                writer.WritePropertyName("PocketSize");
                writer.WriteValue(RealItem.PocketSize);
            }
            writer.WritePropertyName("Type");
            writer.WriteValue(RealItem.Type);
            if (RealItem.MLCapacity > 0)
            {
                writer.WritePropertyName("MLCapacity");
                writer.WriteValue(RealItem.MLCapacity);
            }
            if (RealItem.CantBeDismantled)
            {
                writer.WritePropertyName("CantBeDismantled");
                writer.WriteValue(true);
            }
            // ResourcesCostQuality is written only together with ResourcesCost, relying on Init
            // giving both tables the same keys.
            if (ResourcesCost.Count > 0)
            {
                writer.WritePropertyName("ResourcesCost");
                serializer.Serialize(writer, RealItem.ResourcesCost);
                writer.WritePropertyName("ResourcesCostQuality");
                serializer.Serialize(writer, RealItem.ResourcesCostQuality);
            }
            if (RealItem.WorkTime > 0)
            {
                writer.WritePropertyName("WorkTime");
                writer.WriteValue(RealItem.WorkTime);
            }
            if (RealItem.Rotatable)
            {
                writer.WritePropertyName("Rotatable");
                writer.WriteValue(true);
                // OnlyFlip is written only when Rotatable is set.
                if (RealItem.OnlyFlip)
                {
                    writer.WritePropertyName("OnlyFlip");
                    writer.WriteValue(true);
                }
            }
            if (RealItem.DestructionTime != 0)
            {
                writer.WritePropertyName("DestructionTime");
                writer.WriteValue(RealItem.DestructionTime);
            }
            if (!RealItem.TransporterConnect)
            {
                writer.WritePropertyName("TransporterConnect");
                writer.WriteValue(false);
            }
            if (RealItem.Cluster)
            {
                writer.WritePropertyName("Cluster");
                writer.WriteValue(true);
            }
            if (!string.IsNullOrEmpty(RealItem.MsgDestroy))
            {
                writer.WritePropertyName("MsgDestroy");
                writer.WriteValue(RealItem.MsgDestroy);
            }
            if (!string.IsNullOrEmpty(RealItem.PlaceOnTop))
            {
                writer.WritePropertyName("PlaceOnTop");
                writer.WriteValue(RealItem.PlaceOnTop);
            }
            if (!RealItem.Walkable)
            {
                writer.WritePropertyName("Walkable");
                writer.WriteValue(false);
            }
            if (RealItem.Interactable)
            {
                writer.WritePropertyName("Interactable");
                writer.WriteValue(true);
            }
            // Width, Height and Depth default to 1, so only other values are stored.
            if (RealItem.Width != 1)
            {
                writer.WritePropertyName("Width");
                writer.WriteValue(RealItem.Width);
            }
            if (RealItem.Height != 1)
            {
                writer.WritePropertyName("Height");
                writer.WriteValue(RealItem.Height);
            }
            // Visual size is stored only when set and different from the logical size; e.g. Width
            // 2 with VisualWidth 3 writes VisualWidth, while VisualWidth 0 or 2 writes nothing.
            if (RealItem.VisualWidth > 0 && RealItem.VisualWidth != RealItem.Width)
            {
                writer.WritePropertyName("VisualWidth");
                writer.WriteValue(RealItem.VisualWidth);
            }
            if (RealItem.VisualHeight > 0 && RealItem.VisualHeight != RealItem.Height)
            {
                writer.WritePropertyName("VisualHeight");
                writer.WriteValue(RealItem.VisualHeight);
            }
            if (RealItem.Depth != 1)
            {
                writer.WritePropertyName("Depth");
                writer.WriteValue(RealItem.Depth);
            }
            // GetLength(0) tests the first dimension, so an array with zero rows is treated as
            // absent.
            if (RealItem.Inputs != null && RealItem.Inputs.GetLength(0) > 0)
            {
                writer.WritePropertyName("Inputs");
                serializer.Serialize(writer, RealItem.Inputs);
            }
            if (RealItem.Outputs != null && RealItem.Outputs.GetLength(0) > 0)
            {
                writer.WritePropertyName("Outputs");
                serializer.Serialize(writer, RealItem.Outputs);
            }
            if (RealItem.WorkLogics != null && RealItem.WorkLogics.Count > 0)
            {
                writer.WritePropertyName("WorkLogics");
                serializer.Serialize(writer, RealItem.WorkLogics);
            }
            // IllegalBioms is always written, even as an empty array.
            writer.WritePropertyName("IllegalBioms");
            writer.WriteStartArray();
            foreach (string s in RealItem.IllegalBioms)
            {
                writer.WriteValue(s);
            }
            writer.WriteEndArray();
            writer.WritePropertyName("Id");
            writer.WriteValue(RealItem.Id);
            writer.WriteEndObject();
        }
        prevSave = sw.ToString();
        PrevSaveValid = true;
        return prevSave;
    }

    /// <summary>
    /// Full definition record including research and cat-knowledge progress; while PrevSaveValid is
    /// set it returns the cached string, so direct field changes are not seen until the flag is
    /// cleared.
    /// </summary>
    public virtual string ToJson(JsonSerializer serializer)
    {
        if (PrevSaveValid)
        {
            return prevSave;
        }
        BuildingData RealItem = this;
        StringWriter sw = new StringWriter();
        using (JsonTextWriter writer = new JsonTextWriter(sw))
        {
            writer.WriteStartObject();
            writer.WritePropertyName("$type");
            writer.WriteValue("BuildingData, Assembly-CSharp");
            if (RealItem.PocketSize > 0)
            {
                writer.WritePropertyName("PocketSize");
                writer.WriteValue(RealItem.PocketSize);
            }
            if (!string.IsNullOrEmpty(RealItem.AddToBothDepth))
            {
                writer.WritePropertyName("AddToBothDepth");
                writer.WriteValue(RealItem.AddToBothDepth);
            }
            if (RealItem.MLCapacity > 0)
            {
                writer.WritePropertyName("MLCapacity");
                writer.WriteValue(RealItem.MLCapacity);
            }
            if (RealItem.AddMaxMLCapacity > 0)
            {
                writer.WritePropertyName("AddMaxMLCapacity");
                writer.WriteValue(RealItem.AddMaxMLCapacity);
            }
            if (!string.IsNullOrEmpty(RealItem.AddLocalBlueprint))
            {
                writer.WritePropertyName("AddLocalBlueprint");
                writer.WriteValue(RealItem.AddLocalBlueprint);
            }
            writer.WritePropertyName("Type");
            writer.WriteValue(RealItem.Type);
            if (RealItem.Hidden)
            {
                writer.WritePropertyName("Hidden");
                writer.WriteValue(true);
            }
            if (RealItem.CantBeDismantled)
            {
                writer.WritePropertyName("CantBeDismantled");
                writer.WriteValue(true);
            }
            if (ResourcesCost.Count > 0)
            {
                writer.WritePropertyName("ResourcesCost");
                serializer.Serialize(writer, RealItem.ResourcesCost);
                writer.WritePropertyName("ResourcesCostQuality");
                serializer.Serialize(writer, RealItem.ResourcesCostQuality);
            }
            // Progress counters are written only when positive, so a structure with no progress
            // saves without them.
            if (RealItem.CurResearchProgress > 0)
            {
                writer.WritePropertyName("CurResearchProgress");
                writer.WriteValue(RealItem.CurResearchProgress);
            }
            if (RealItem.CurCatKnowlegeProgress > 0)
            {
                writer.WritePropertyName("CurCatKnowlegeProgress");
                writer.WriteValue(RealItem.CurCatKnowlegeProgress);
            }
            if (RealItem.MatchRotation)
            {
                writer.WritePropertyName("MatchRotation");
                writer.WriteValue(true);
            }
            if (RealItem.WorkTime > 0)
            {
                writer.WritePropertyName("WorkTime");
                writer.WriteValue(RealItem.WorkTime);
            }
            if (RealItem.ResearchCost > 0)
            {
                writer.WritePropertyName("ResearchCost");
                writer.WriteValue(RealItem.ResearchCost);
            }
            if (RealItem.Rotatable)
            {
                writer.WritePropertyName("Rotatable");
                writer.WriteValue(true);
                if (RealItem.OnlyFlip)
                {
                    writer.WritePropertyName("OnlyFlip");
                    writer.WriteValue(RealItem.OnlyFlip);
                }
            }
            if (RealItem.DestructionTime != 0)
            {
                writer.WritePropertyName("DestructionTime");
                writer.WriteValue(RealItem.DestructionTime);
            }
            if (!RealItem.TransporterConnect)
            {
                writer.WritePropertyName("TransporterConnect");
                writer.WriteValue(false);
            }
            if (RealItem.Cluster)
            {
                writer.WritePropertyName("Cluster");
                writer.WriteValue(RealItem.Cluster);
            }
            if (!string.IsNullOrEmpty(RealItem.MsgDestroy))
            {
                writer.WritePropertyName("MsgDestroy");
                writer.WriteValue(RealItem.MsgDestroy);
            }
            if (!string.IsNullOrEmpty(RealItem.StartResearchComics))
            {
                writer.WritePropertyName("StartResearchComics");
                writer.WriteValue(RealItem.StartResearchComics);
            }
            if (!string.IsNullOrEmpty(RealItem.CubeRequired))
            {
                writer.WritePropertyName("CubeRequired");
                writer.WriteValue(RealItem.CubeRequired);
            }
            if (!string.IsNullOrEmpty(RealItem.FirstBuild))
            {
                writer.WritePropertyName("FirstBuild");
                writer.WriteValue(RealItem.FirstBuild);
            }
            if (!string.IsNullOrEmpty(RealItem.PlaceOnTop))
            {
                writer.WritePropertyName("PlaceOnTop");
                writer.WriteValue(RealItem.PlaceOnTop);
            }
            if (!RealItem.Walkable)
            {
                writer.WritePropertyName("Walkable");
                writer.WriteValue(false);
            }
            if (RealItem.Interactable)
            {
                writer.WritePropertyName("Interactable");
                writer.WriteValue(RealItem.Interactable);
            }
            writer.WritePropertyName("IllegalBioms");
            writer.WriteStartArray();
            foreach (string s in RealItem.IllegalBioms)
            {
                writer.WriteValue(s);
            }
            writer.WriteEndArray();
            writer.WritePropertyName("ResearchComplexity");
            writer.WriteValue(RealItem.ResearchComplexity);
            if (RealItem.Width != 1)
            {
                writer.WritePropertyName("Width");
                writer.WriteValue(RealItem.Width);
            }
            if (RealItem.Height != 1)
            {
                writer.WritePropertyName("Height");
                writer.WriteValue(RealItem.Height);
            }
            if (RealItem.VisualWidth > 0 && RealItem.VisualWidth != RealItem.Width)
            {
                writer.WritePropertyName("VisualWidth");
                writer.WriteValue(RealItem.VisualWidth);
            }
            if (RealItem.VisualHeight > 0 && RealItem.VisualHeight != RealItem.Height)
            {
                writer.WritePropertyName("VisualHeight");
                writer.WriteValue(RealItem.VisualHeight);
            }
            if (RealItem.Depth != 1)
            {
                writer.WritePropertyName("Depth");
                writer.WriteValue(RealItem.Depth);
            }
            if (!string.IsNullOrEmpty(RealItem.ItemCategories))
            {
                writer.WritePropertyName("ItemCategories");
                writer.WriteValue(RealItem.ItemCategories);
            }
            if (RealItem.Inputs != null && RealItem.Inputs.GetLength(0) > 0)
            {
                writer.WritePropertyName("Inputs");
                serializer.Serialize(writer, RealItem.Inputs);
            }
            if (RealItem.Outputs != null && RealItem.Outputs.GetLength(0) > 0)
            {
                writer.WritePropertyName("Outputs");
                serializer.Serialize(writer, RealItem.Outputs);
            }
            if (RealItem.WorkLogics != null && RealItem.WorkLogics.Count > 0)
            {
                writer.WritePropertyName("WorkLogics");
                serializer.Serialize(writer, RealItem.WorkLogics);
            }
            writer.WritePropertyName("Id");
            writer.WriteValue(RealItem.Id);
            if (RealItem.OneCraft)
            {
                writer.WritePropertyName("OneCraft");
                writer.WriteValue(true);
            }
            writer.WriteEndObject();
        }
        prevSave = sw.ToString();
        PrevSaveValid = true;
        return prevSave;
    }

    /// <summary>
    /// Parses the raw text fields into collections, rebuilds Receipt, then invalidates the JSON
    /// cache. Each collection is cleared or replaced first, so calling Init again does not
    /// duplicate entries.
    /// </summary>
    public virtual void Init()
    {
        Requirements.Clear();
        if (requirements != null)
        {
            // Entries of one character or less are dropped: 'A,' yields nothing, 'AB,CD' yields
            // two Ids.
            string[] resOneBuilding = requirements.Split(',');
            foreach (string res in resOneBuilding)
            {
                if (res.Length > 1)
                {
                    Requirements.Add(res);
                }
            }
        }
        // resourcesCost must be non-null. Example: 'Wood,5;Stone,2,10' gives Wood cost 5 quality 0
        // and Stone cost 10 quality 2; a trailing ';' leaves an empty segment that is skipped.
        string[] resources = resourcesCost.Split(';');
        // These local tables repeat the public ones and are passed only to the new Receipt.
        Dictionary<string, int> costCount = new Dictionary<string, int>();
        Dictionary<string, int> costCountQualities = new Dictionary<string, int>();
        ResourcesCost = new Dictionary<string, int>();
        ResourcesCostQuality = new Dictionary<string, int>();
        foreach (string res in resources)
        {
            string[] resOneBuilding = res.Split(',');
            // Segments without a comma are ignored; with three parts the middle is quality and the
            // last is count.
            if (resOneBuilding.Length > 1)
            {
                if (resOneBuilding.Length == 3)
                {
                    // Dictionary.Add throws on a repeated resource name and int.Parse throws on
                    // non-numeric parts, so malformed cost text stops Init partway.
                    costCount.Add(resOneBuilding[0], int.Parse(resOneBuilding[2]));
                    costCountQualities.Add(resOneBuilding[0], int.Parse(resOneBuilding[1]));
                    ResourcesCost.Add(resOneBuilding[0], int.Parse(resOneBuilding[2]));
                    ResourcesCostQuality.Add(resOneBuilding[0], int.Parse(resOneBuilding[1]));
                }
                else
                {
                    costCount.Add(resOneBuilding[0], int.Parse(resOneBuilding[1]));
                    costCountQualities.Add(resOneBuilding[0], 0);
                    ResourcesCost.Add(resOneBuilding[0], int.Parse(resOneBuilding[1]));
                    ResourcesCostQuality.Add(resOneBuilding[0], 0);
                }
            }
        }
        // Each non-empty ';' segment becomes one inner list of its ',' parts; empty parts inside a
        // segment are kept, e.g. 'a,,b' gives three values.
        WorkLogics = new List<List<string>>();
        if (workLogic != null)
        {
            resources = workLogic.Split(';');
            foreach (string res in resources)
            {
                if (res.Length > 0)
                {
                    WorkLogics.Add(new List<string>());
                    string[] stats = res.Split(',');
                    foreach (string pr in stats)
                    {
                        WorkLogics[WorkLogics.Count - 1].Add(pr);
                    }
                }
            }
        }
        IllegalBioms = new List<string>();
        if (illegalBioms != null)
        {
            string[] resOneBuilding = illegalBioms.Split(',');
            foreach (string res in resOneBuilding)
            {
                if (res.Length > 0)
                {
                    IllegalBioms.Add(res);
                }
            }
        }
        Categories = new List<string>();
        if (categories != null)
        {
            string[] categs = categories.Split(',');
            foreach (string c in categs)
            {
                if (c.Length > 0)
                {
                    Categories.Add(c);
                }
            }
        }
        // 'Ore,3' gives the pair (Ore, 3); 'Ore' alone gives (Ore, 0); an empty string leaves
        // ItemPerArticle unchanged.
        if (itemPerArticle.Length > 0)
        {
            string[] pairs = itemPerArticle.Split(',');
            if (pairs.Length > 1)
            {
                ItemPerArticle = new Pair<string, int>(pairs[0], int.Parse(pairs[1]));
            }
            else
            {
                ItemPerArticle = new Pair<string, int>(pairs[0], 0);
            }
        }
        // Receipt is built only after all cost entries are parsed and is tied to this Id.
        Receipt = new Receipt(costCount, costCountQualities, this.Id);
        // Clearing the flag makes the next writer rebuild from the freshly parsed data.
        PrevSaveValid = false;
    }


    /// <summary>
    /// Hidden or unlock entries are never craftable; in the editor only the Editor flag of the
    /// object Logic.GetCraftableObject returns for this Id counts; in play the structure must be
    /// researched and, in SCENARIO games, listed in AllowedCraftsInScenario. A structure with no
    /// parsed cost is never craftable, so Init must have run.
    /// </summary>
    public bool IsCraftable()
    {
        if (Hidden)
        {
            return false;
        }
        if (IsUnlock())
        {
            return false;
        }
        if (ActiveComponent.Model.IsEditor)
        {
            return Logic.GetCraftableObject(Id).Editor;
        }
        else
        {
            if (!IsResearched())
            {
                return false;
            }
            if (ActiveComponent.Model.CurrentData.GameType == "SCENARIO" && !ActiveComponent.Model.CurrentData.AllowedCraftsInScenario.Contains(Id))
            {
                return false;
            }
        }
        return ResourcesCost != null && ResourcesCost.Count > 0;
    }

    /// <summary>
    /// ResearchCost 0 means researched from the start. Outside the tutorial, if UnlockObjective
    /// names an objective absent from StaticData.Objectives, IsUnlocked decides instead of
    /// progress; otherwise CurResearchProgress must reach ResearchCost, e.g. 80 of 100 is not
    /// enough.
    /// </summary>
    public bool IsResearched()
    {
        if (ResearchCost == 0)
        {
            return true;
        }
        if (!ActiveComponent.Model.IsTutorial && !string.IsNullOrEmpty(UnlockObjective) && ActiveComponent.StaticData.Objectives.Find(i => i.Id == UnlockObjective) == null)
        {
            return IsUnlocked();
        }
        return CurResearchProgress >= ResearchCost;
    }

    /// <summary>
    /// True while cat knowledge is below MinCatKnowlegeAllowed, and after that while it stays below
    /// MaxCatKnowledgeCoef times ResearchCost. With min 10, coef 0.5 and cost 100: 5 and 40 give
    /// true, 60 gives false.
    /// </summary>
    public bool IsCatKnowledgeCanBeAdded()
    {
        if (CurCatKnowlegeProgress < ActiveComponent.StaticData.Settings.MinCatKnowlegeAllowed)
        {
            return true;
        }
        return CurCatKnowlegeProgress < ActiveComponent.StaticData.Settings.MaxCatKnowledgeCoef * ResearchCost;
    }

    /// <summary>
    /// Each requirement Id is looked up in the current researches; an Id not found is ignored, and
    /// any found one not yet researched blocks. The call goes through IsResearched, which can call
    /// IsUnlocked again for that research.
    /// </summary>
    public bool IsUnlocked()
    {
        foreach (string st in Requirements)
        {
            BuildingData m = ActiveComponent.Model.CurrentData.Researches.Find(r => r.Id == st);
            if (m != null && !m.IsResearched())
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// True only when cat knowledge exceeds both MinCatKnowlegeAllowed and MaxCatKnowledgeCoef
    /// times ResearchCost, the same test AddResearchPoints uses before clamping.
    /// </summary>
    public bool CanAddCatKnowledge()
    {
        if (CurCatKnowlegeProgress > ActiveComponent.StaticData.Settings.MinCatKnowlegeAllowed
            && CurCatKnowlegeProgress > ResearchCost * ActiveComponent.StaticData.Settings.MaxCatKnowledgeCoef)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// With catKnowledge set, points first go to the cat counter, which is clamped to its cap; only
    /// the part that fitted also goes to research progress and, for the current research, to the
    /// visual counter.
    /// </summary>
    public void AddResearchPoints(float value, bool catKnowledge = false)
    {
        PrevSaveValid = false;
        if (catKnowledge)
        {
            CurCatKnowlegeProgress += value;
            if (CurCatKnowlegeProgress > ActiveComponent.StaticData.Settings.MinCatKnowlegeAllowed
                       && CurCatKnowlegeProgress > ResearchCost * ActiveComponent.StaticData.Settings.MaxCatKnowledgeCoef)
            {
                // Example: cost 100, coef 0.5 (cap 50), min 10, counter 45, value 10: the counter
                // reaches 55, delta is 5, the counter is set to 50 and 5 points remain.
                float delta = CurCatKnowlegeProgress - ResearchCost * ActiveComponent.StaticData.Settings.MaxCatKnowledgeCoef;
                CurCatKnowlegeProgress = ResearchCost * ActiveComponent.StaticData.Settings.MaxCatKnowledgeCoef;
                value -= delta;
            }
            // When the whole amount overflowed the cap nothing is left, so research progress is
            // untouched.
            if (value == 0)
            {
                return;
            }
            if (Id == ActiveComponent.Model.CurrentData.CurrentResearchId)
            {
                ActiveComponent.Model.CurrentResearchVisualValue += value;
            }
        }
        // Plain points (catKnowledge false) skip the cap and the visual counter and are added
        // directly.
        CurResearchProgress += value;
    }
}
