/*
 * A manipulator building whose configurable grab type defaults to "CAT", appears in its tooltip,
 * is copied by PasteConfig and is stepped through the currently observed cat types by Interract.
 * ToJson builds its JSON by hand and caches the text in prevSave. The cached text is reused while
 * PrevSaveValid is true, so every method that changes ObjectGrabType clears that flag before the
 * next save.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Localization;
using Newtonsoft.Json;


[JsonConverter(typeof(GlobalSettings.JsonManualConverter))]
public class SmartManipulator : Manipulator // part of Assembly-CSharp
{
    public override bool IsCatManipulator => true;

    public override bool IsSimpleManipulator => false;

    public override string GetTooltipName()
    {
        // Joins two localized names: the building's own "<Id>_NAME" entry and the "<grab
        // type>_NAME" entry.
        string result = TextResources.GetString(Data.Id + "_NAME") + ": " + TextResources.GetString(ObjectGrabType + "_NAME");
        if (!Blueprint)
        {
            return result;
        }
        return Logic.ColorTransform("BLUEPRINT_COLOR", TextResources.GetString("BLUEPRINT") + " - ") + result;
    }

    public override void Init(BuildingData data)
    {
        base.Init(data);
        // Only an empty grab type is replaced, so a non-empty value already set is kept.
        if (string.IsNullOrEmpty(ObjectGrabType))
        {
            ObjectGrabType = "CAT";
        }
    }

    public override string ToJson(JsonSerializer serializer)
    {
        // The cached string is returned without reading any field, so a change to a serialized
        // field must clear PrevSaveValid first or the old JSON is saved.
        if (PrevSaveValid)
        {
            return prevSave;
        }
        SmartManipulator move = this;
        StringWriter stringWriter = new StringWriter();
        JsonTextWriter jsonTextWriter = new JsonTextWriter(stringWriter);
        jsonTextWriter.WriteStartObject();
        jsonTextWriter.WritePropertyName("$type");
        // The type name is written as the first property because Json.NET's default metadata
        // handling expects "$type" to come before all other properties.
        jsonTextWriter.WriteValue("SmartManipulator, Assembly-CSharp");
        // Blueprint and SPocket exclude each other: a blueprint never writes its pocket, and an
        // empty pocket is left out.
        if (move.Blueprint)
        {
            jsonTextWriter.WritePropertyName("Blueprint");
            jsonTextWriter.WriteValue(value: true);
        }
        else if (!SPocket.Empty)
        {
            jsonTextWriter.WritePropertyName("SPocket");
            serializer.Serialize(jsonTextWriter, move.SPocket);
        }
        jsonTextWriter.WritePropertyName("BData");
        serializer.Serialize(jsonTextWriter, move.BData);
        jsonTextWriter.WritePropertyName("Coordinate");
        serializer.Serialize(jsonTextWriter, move.Coordinate);
        // Default values are omitted to keep the save small: Angle 0, Locked and LockedInEditor
        // false, Time not above zero, BonusWorkTime 0, Forward true and Waiting true. A reader
        // must treat a missing key as that default.
        if (move.Angle != 0)
        {
            jsonTextWriter.WritePropertyName("Angle");
            jsonTextWriter.WriteValue(move.Angle);
        }
        if (move.Locked)
        {
            jsonTextWriter.WritePropertyName("Locked");
            jsonTextWriter.WriteValue(value: true);
        }
        if (move.LockedInEditor)
        {
            jsonTextWriter.WritePropertyName("LockedInEditor");
            jsonTextWriter.WriteValue(value: true);
        }
        jsonTextWriter.WritePropertyName("tiles");
        jsonTextWriter.WriteStartArray();
        foreach (Vector3Int tile in move.tiles)
        {
            serializer.Serialize(jsonTextWriter, tile);
        }
        jsonTextWriter.WriteEndArray();
        jsonTextWriter.WritePropertyName("inputs");
        jsonTextWriter.WriteStartArray();
        foreach (Vector3Int input in move.inputs)
        {
            serializer.Serialize(jsonTextWriter, input);
        }
        jsonTextWriter.WriteEndArray();
        jsonTextWriter.WritePropertyName("outputs");
        jsonTextWriter.WriteStartArray();
        foreach (Vector3Int output in move.outputs)
        {
            serializer.Serialize(jsonTextWriter, output);
        }
        jsonTextWriter.WriteEndArray();
        if (move.Time > 0)
        {
            jsonTextWriter.WritePropertyName("Time");
            jsonTextWriter.WriteValue(move.Time);
        }
        if (move.BonusWorkTime != 0)
        {
            jsonTextWriter.WritePropertyName("BonusWorkTime");
            jsonTextWriter.WriteValue(move.BonusWorkTime);
        }
        if (!move.Forward)
        {
            jsonTextWriter.WritePropertyName("Forward");
            jsonTextWriter.WriteValue(value: false);
        }
        jsonTextWriter.WritePropertyName("ObjectGrabType");
        jsonTextWriter.WriteValue(move.ObjectGrabType);
        if (!Waiting)
        {
            jsonTextWriter.WritePropertyName("Waiting");
            jsonTextWriter.WriteValue(value: false);
        }
        jsonTextWriter.WriteEndObject();
        prevSave = ((object)stringWriter).ToString();
        PrevSaveValid = true;
        return prevSave;
    }

    public override void PasteConfig(Building b)
    {
        // The source building must be a SmartManipulator; the as-cast yields null for any other
        // type.
        SmartManipulator smartManipulator = b as SmartManipulator;
        ObjectGrabType = smartManipulator.ObjectGrabType;
        PrevSaveValid = false;
    }

    public virtual void Interract(bool inverseLogic = false)
    {
        // An editor-locked manipulator can only be changed while the model is in the editor.
        if (LockedInEditor && !ActiveComponent.Model.IsEditor)
            return;

        List<string> observedCatTypes = Logic.GetObservedCatTypes();
        // Returning on an empty list avoids the modulo by zero below and leaves the save cache
        // valid.
        if (observedCatTypes.Count == 0)
            return;

        PrevSaveValid = false;
        int idx = observedCatTypes.FindIndex((string i) => i == ObjectGrabType);
        // Adding Count-1 steps backwards without a negative index. With [A,B,C] and B current
        // (index 1), forward gives 2 (C) and inverse gives 1+2=3, and 3%3 is 0 (A). A grab type
        // not in the list gives index -1, so forward lands on 0 and inverse on Count-2.
        idx += (inverseLogic ? -1 + observedCatTypes.Count : 1);
        idx %= observedCatTypes.Count;
        ObjectGrabType = observedCatTypes[idx];
    }
}
