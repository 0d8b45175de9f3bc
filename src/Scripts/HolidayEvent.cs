/*
 * Loads the list of events from the "Events" text resource and picks the first whose From–To day
 * range, written "MM-dd", holds the given date; it returns null when the resource or a match is
 * missing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class HolidayEvent
{
    public string Id;
    public string From;
    public string To;
    public string CatMainFeatures = string.Empty;
    public string CatHeadFeatures = string.Empty;
    public string CatExtraFeatures = string.Empty;

    bool Contains(DateTime date)
    {
        DateTime from = DateTime.ParseExact(From, "MM-dd", null);
        DateTime to = DateTime.ParseExact(To, "MM-dd", null);
        DateTime day = new DateTime(from.Year, date.Month, date.Day);
        // When From falls after To, the range wraps over the year end, so a day matches if it is
        // on or after From or on or before To.
        return from <= to ? day >= from && day <= to : day >= from || day <= to;
    }

    public static HolidayEvent Find(DateTime date)
    {
        TextAsset asset = Resources.Load<TextAsset>("Events");
        if (asset == null)
            return null;
        return Logic.DeserializeObject<List<HolidayEvent>>(asset.text).Find(e => e.Contains(date));
    }
}
