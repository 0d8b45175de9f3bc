/*
 * Keeps map layers in one static list: Init adds one layer per configured depth, and CurLayer
 * picks the current depth's layer.
 */
using System.Collections.Generic;

public class Map
{
    public static List<MapLayer> MapLayers = new List<MapLayer>();

    public static void Init()
    {
        for (int i = 0; i < ActiveComponent.StaticData.Settings.Depth; i++)
        {
            MapLayers.Add(new MapLayer());
        }
    }

    /// <summary>
    /// Indexes by CurDepth, so it throws until Init has filled the list far enough to reach that
    /// depth.
    /// </summary>
    public static MapLayer CurLayer
    {
        get
        {
            return MapLayers[ActiveComponent.Model.CurrentData.CurDepth];
        }
    }
}
