/*
 * Holds one cat type. Init parses the weighted "id,weight;" strings for head, main and extra
 * features into dictionaries, and InitCatFeatures rolls one feature of each kind from them,
 * running Init first if needed. ToJson writes the type with its three rolled features and caches
 * the result, and rolling features clears that cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using static GlobalSettings;
using static ActiveComponent;

[JsonConverter(typeof(JsonManualConverter))]
public class CatType : BaseKeyData
{
    public string Talk = string.Empty;
    public Feature HeadFeature;
    public Feature MainFeature;
    public Feature ExtraFeature;
    public string BaseCatType;
    public float AddFriend;
    public float DeleteFriend;
    public float AddPurchaseChance;
    public float UpsaleChance;
    public float UpsaleCheckChance;
    public int MaxUpsalesChecks;

    public string head;
    public string main;
    public string extra;

    public int AdvMoneyRequirement;
    public Dictionary<string, int> Heads;
    public Dictionary<string, int> Mains;
    public Dictionary<string, int> Extras;
    /// <summary>
    /// Cache for ToJson; PrevSaveValid tells whether prevSave still matches the current fields.
    /// </summary>
    protected string prevSave = string.Empty;
    public bool PrevSaveValid;

    public string ToJson(JsonSerializer serializer)
    {
        if(PrevSaveValid) return prevSave;
        var self = this;
        var sw = new StringWriter();
        var writer = new JsonTextWriter(sw);
        writer.WriteStartObject();
        writer.WritePropertyName("$type");
        writer.WriteValue("CatType, Assembly-CSharp");
        writer.WritePropertyName("Id");
        writer.WriteValue(self.Id);
        writer.WritePropertyName("BaseCatType");
        writer.WriteValue(self.BaseCatType);
        writer.WritePropertyName("AddPurchaseChance");
        writer.WriteValue(self.AddPurchaseChance);
        // The upsale-check pair is written only for types that allow at least one upsale check.
        if (self.MaxUpsalesChecks > 0)
        {
            writer.WritePropertyName("UpsaleCheckChance");
            writer.WriteValue(self.UpsaleCheckChance);
            writer.WritePropertyName("MaxUpsalesChecks");
            writer.WriteValue(self.MaxUpsalesChecks);
        }
        writer.WritePropertyName("AddFriend");
        writer.WriteValue(self.AddFriend);
        writer.WritePropertyName("DeleteFriend");
        writer.WriteValue(self.DeleteFriend);
        writer.WritePropertyName("AdvMoneyRequirement");
        writer.WriteValue(self.AdvMoneyRequirement);
        //visual
        writer.WritePropertyName("head");
        writer.WriteValue(self.head);
        writer.WritePropertyName("main");
        writer.WriteValue(self.main);
        writer.WritePropertyName("extra");
        writer.WriteValue(self.extra);
        //explicit saves
        writer.WritePropertyName("HeadFeature");
        serializer.Serialize(writer, self.HeadFeature);
        writer.WritePropertyName("MainFeature");
        serializer.Serialize(writer, self.MainFeature);
        writer.WritePropertyName("ExtraFeature");
        serializer.Serialize(writer, self.ExtraFeature);
        writer.WriteEndObject();


        prevSave = sw.ToString();
        PrevSaveValid = true;
        return prevSave;

    }

    /// <summary>
    /// Parts without a comma are skipped. Main keeps the first weight for a repeated id, while a
    /// repeated id in head or extra makes Dictionary.Add throw; a non-numeric weight throws in
    /// int.Parse.
    /// </summary>
    public void Init()
    {
        var hds = head.Split(';');
        Heads = new Dictionary<string, int>();
        foreach (var hd in hds)
        {
            var words2 = hd.Split(',');
            if (words2.Length > 1) Heads.Add(words2[0], int.Parse(words2[1]));
        }

        var mns = main.Split(';');
        Mains = new Dictionary<string, int>();
        foreach (var mn in mns)
        {
            var words2 = mn.Split(',');
            if(words2.Length>1 && !Mains.ContainsKey(words2[0])) Mains.Add(words2[0], int.Parse(words2[1]));
        }

        var exts = extra.Split(';');
        Extras = new Dictionary<string, int>();
        foreach (var ext in exts)
        {
            var words2 = ext.Split(',');
            if (words2.Length > 1) Extras.Add(words2[0], int.Parse(words2[1]));
        }
    }

    
    public void InitCatFeatures()
    {
        // A null Heads means the strings have not been parsed yet.
        if (Heads == null) Init();

        // Each id is added once per unit of weight, so "X,2;Y,1;" gives the pool [X,X,Y] and X
        // fills two of its three slots. If no weight is positive, the pool is empty and there is
        // nothing to pick.
        List<string> letters = new List<string>();
        foreach (var letter in Heads)
        {
            for (var i = 0; i < letter.Value; i++) letters.Add(letter.Key);

        }

        var str = letters[Logic.Random(0, letters.Count)];

        // The picked id is looked up in the static Features list and passed through Logic.Clone.
        HeadFeature = Logic.Clone<Feature>(ActiveComponent.StaticData.Features.Find(i => i.Id == str));

        letters = new List<string>();
        foreach (var letter in Mains)
        {
            for (var i = 0; i < letter.Value; i++) letters.Add(letter.Key);

        }

        str = letters[Logic.Random(0, letters.Count)];
        MainFeature = Logic.Clone<Feature>(ActiveComponent.StaticData.Features.Find(i => i.Id == str));

        letters = new List<string>();
        foreach (var letter in Extras)
        {
            for (var i = 0; i < letter.Value; i++) letters.Add(letter.Key);

        }

        str = letters[Logic.Random(0, letters.Count)];
        ExtraFeature = Logic.Clone<Feature>(ActiveComponent.StaticData.Features.Find(i => i.Id == str));


        // New features change the saved output, so the cached JSON is dropped.
        PrevSaveValid = false;
    }
}
