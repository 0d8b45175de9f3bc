/*
 * A smart manipulator whose own setting is Loyalty, a level that interaction cycles from 1 to 4
 * and that the tooltip shows followed by a plus sign. ToJson builds the save text by hand and
 * caches it in prevSave. Interract and PasteConfig clear PrevSaveValid, so the next save rebuilds
 * the text.
 */
using System.IO;
using Localization;
using Newtonsoft.Json;
using UnityEngine;

public class LoyaltyManipulator : SmartManipulator
{
    public override bool IsLoyaltyManipulator => true;

    public override string GetTooltipName()
    {
        var itemName = $"{TextResources.GetString(Data.Id + "_NAME")}: {Loyalty + "+"}";
        return Blueprint ? Logic.ColorTransform("BLUEPRINT_COLOR", TextResources.GetString("BLUEPRINT") + " - ") + itemName : itemName;
    }

    /// <summary>
    /// Returns the cached text while PrevSaveValid holds, so any change to a saved field must clear
    /// that flag. Angle 0, Time 0 or less, BonusWorkTime 0, Forward true, Loyalty 1, Waiting true
    /// and an empty pocket are not written.
    /// </summary>
    public override string ToJson(JsonSerializer serializer)
    {
        if (this.PrevSaveValid)
        {
            return prevSave;
        }

        LoyaltyManipulator ls = this;

        StringWriter sw = new StringWriter();
        JsonTextWriter writer = new JsonTextWriter(sw);
        writer.WriteStartObject();
        writer.WritePropertyName("$type");
        writer.WriteValue("LoyaltyManipulator, Assembly-CSharp");
        if (ls.Blueprint) { writer.WritePropertyName("Blueprint"); writer.WriteValue(true); }
        writer.WritePropertyName("BData");
        serializer.Serialize(writer, ls.BData);
        writer.WritePropertyName("Coordinate");
        serializer.Serialize(writer, ls.Coordinate);
        if (ls.Angle != 0) { writer.WritePropertyName("Angle"); writer.WriteValue(ls.Angle); }
        if (ls.Locked) { writer.WritePropertyName("Locked"); writer.WriteValue(true); }
        if (ls.LockedInEditor) { writer.WritePropertyName("LockedInEditor"); writer.WriteValue(true); }
        writer.WritePropertyName("tiles");
        writer.WriteStartArray();
        foreach (var item in ls.tiles)
        {
            serializer.Serialize(writer, item);
        }
        writer.WriteEndArray();
        writer.WritePropertyName("inputs");
        writer.WriteStartArray();
        foreach (var item in ls.inputs)
        {
            serializer.Serialize(writer, item);
        }
        writer.WriteEndArray();
        writer.WritePropertyName("outputs");
        writer.WriteStartArray();
        foreach (var item in ls.outputs)
        {
            serializer.Serialize(writer, item);
        }
        writer.WriteEndArray();
        if (ls.Time > 0) { writer.WritePropertyName("Time"); writer.WriteValue(ls.Time); }
        if (ls.BonusWorkTime != 0) { writer.WritePropertyName("BonusWorkTime"); writer.WriteValue(ls.BonusWorkTime); }
        if (ls.Forward != true) { writer.WritePropertyName("Forward"); writer.WriteValue(false); }
        if (ls.Loyalty != 1) { writer.WritePropertyName("Loyalty"); writer.WriteValue(ls.Loyalty); }
        if (!Waiting) { writer.WritePropertyName("Waiting"); writer.WriteValue(false); }
        if (!SPocket.Empty) { writer.WritePropertyName("SPocket"); serializer.Serialize(writer, ls.SPocket); }
        writer.WriteEndObject();
        prevSave = sw.ToString();
        PrevSaveValid = true;
        return prevSave;
    }

    /// <summary>
    /// Copies only Loyalty from another LoyaltyManipulator.
    /// </summary>
    public override void PasteConfig(Building b)
    {
        LoyaltyManipulator w = b as LoyaltyManipulator;
        Loyalty = w.Loyalty;
        PrevSaveValid = false;
    }

    /// <summary>
    /// Does nothing for an editor-locked manipulator outside the editor. Otherwise it shifts
    /// Loyalty to a zero base, steps one, adds loyaltyMax to stay non-negative, wraps and shifts
    /// back: 4 forward gives (3 + 1 + 4) % 4 + 1 = 1, and 1 backward gives (0 - 1 + 4) % 4 + 1 = 4.
    /// </summary>
    public override void Interract(bool inverseLogic = false)
    {
        if (LockedInEditor && !ActiveComponent.Model.IsEditor)
        {
            return;
        }
        PrevSaveValid = false;
        var loyaltyMax = 4;
        var time = this.Loyalty - 1;
        time += (inverseLogic ? -1 : 1) + loyaltyMax;
        time %= loyaltyMax;
        time++;
        this.Loyalty = time;
    }
}
