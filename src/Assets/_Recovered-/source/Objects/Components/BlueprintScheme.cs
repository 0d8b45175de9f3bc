/*
 * Holds a blueprint scheme: cloned buildings whose tiles, ports and coordinates are shifted so the
 * selection's center sits at the origin, plus flags describing which layers and terrain the scheme
 * needs. The selection constructor and AddBuildings copy map buildings in.
 * RecalcLayersAvialability and DeleteLayer derive the layer flags and may prune or flatten a
 * layer, and UpdateSize re-centers after edits. Rotate, Invert and SetDepth transform coordinates
 * in place and end by rebuilding the BuildingsByCoord lookup. Two caches live on the object, the
 * icon sprite and the JSON string, and several mutating methods invalidate them by nulling
 * schemeIcon or clearing PrevSaveValid.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System;
using UnityEngine;
using System.Linq;
using System.IO;

[JsonConverter(typeof(GlobalSettings.JsonManualConverter))]
public class BlueprintScheme
{
    /// <summary>
    /// Scheme copies of buildings in coordinates relative to the scheme center; AddBuildings fills
    /// it by cloning non-stock sources and building fresh stocks.
    /// </summary>
    public List<Building> Buildings = new List<Building>();
    /// <summary>
    /// Tile-to-building lookup that is only current after RecalcBuildingsDict, which Rotate,
    /// Invert, SetDepth, RemoveNotResearchedBlueprints and the selection constructor call as their
    /// last step.
    /// </summary>
    public Dictionary<Vector3Int, Building> BuildingsByCoord = new Dictionary<Vector3Int, Building>();

    public string Name = string.Empty;
    public string Description = string.Empty;
    public string Id = "";

    /// <summary>
    /// Side of the square bounding all tiles: the larger of the x and y extents plus one, so tiles
    /// spanning x 0..4 and y 0..2 give 5. The mirror helpers receive it, and GetSchemeIcon draws a
    /// Size+2 square.
    /// </summary>
    public int Size;
    /// <summary>
    /// True when every building may stand on either layer, in which case coordinates are flattened
    /// to z 0; it is also forced true whenever BothLayers is set.
    /// </summary>
    public bool Multilayer;

    public bool Favorite = false;

    public bool OnlyFlip = false;
    /// <summary>
    /// Set when any building has Data.Depth 2, meaning the scheme spans both layers; SetDepth
    /// leaves such schemes as they are.
    /// </summary>
    public bool BothLayers = false;
    public bool Invertable = false;
    /// <summary>
    /// Set when a building whose AllowedDepth is exactly "0,1" but whose Id is not in
    /// BothDepthAvialable lies at z 1.
    /// </summary>
    public bool WrongLayersPlacement = false;
    public bool IsMirrorable = false;

    public bool InLibrary = false;

    public bool PrevSaveValid = false;

    /// <summary>
    /// ToJson returns this string unchanged while PrevSaveValid is true, so any edit that changes
    /// serialized data has to clear that flag first.
    /// </summary>
    private string prevSave = string.Empty;
    public string PreMadeId = string.Empty;

    /// <summary>
    /// Terrain flags are only ever turned on, in AddBuildings, from each building's BiomBuildHelp;
    /// GetSchemeIcon picks its background from them.
    /// </summary>
    public bool LavaRequired = false;
    public bool WaterRequired = false;
    public bool GroundRequired = false;

    public BlueprintScheme()
    {
    }

    /// <summary>
    /// Удаляет все здания перекрывающие слои + удаляет здания в полностью перекрытом слое, чтобы удобно отредактировать схему в редакторе.
    /// </summary>
    public void DeleteLayer(int delete = 0)
    {
        // The building set changes below, so both caches and the layer flags are dropped first;
        // BothLayers can stay false because every Depth 2 building is removed next.
        PrevSaveValid = false;
        BothLayers = false;
        Invertable = false;
        WrongLayersPlacement = false;
        schemeIcon = null;

        // Removal walks forward and steps i back after RemoveAt so the element that slid into slot
        // i is examined too. A building goes if it has Depth 2 or its Coordinate.z equals delete;
        // the default 0 removes the z 0 layer.
        for (int i = 0; i < Buildings.Count; i++)
        {
            if (Buildings[i].Data.Depth == 2)
            {
                Buildings.RemoveAt(i);
                i--;
            }
            else
                if (Buildings[i].Coordinate.z == delete)
            {
                Buildings.RemoveAt(i);
                i--;
            }
        }

        Multilayer = true;
        OnlyFlip = false;

        foreach (var b in Buildings)
        {
            BuildingData bd = Logic.GetCraftableObject(b.Data.Id);

            if (b.Data.OnlyFlip)
                OnlyFlip = true;

            // AllowedDepth is a string tested with Contains, so "0,1" passes while "0" alone
            // clears Multilayer for the whole scheme.
            if (!bd.AllowedDepth.Contains("0") || !bd.AllowedDepth.Contains("1"))
                Multilayer = false;

            // A "0,1" building still needs its Id in BothDepthAvialable, otherwise the scheme
            // becomes single-layer and, at z 1, is flagged as wrongly placed. Because this branch
            // requires Multilayer to be still true, only buildings checked before Multilayer first
            // turns false can raise WrongLayersPlacement.
            if (Multilayer && bd.AllowedDepth == "0,1" && !ActiveComponent.Model.CurrentData.BothDepthAvialable.Contains(bd.Id))
            {
                if (b.Coordinate.z == 1)
                    WrongLayersPlacement = true;

                Multilayer = false;
            }
        }

        // A scheme that fits either layer is stored on z 0, with Coordinate, tiles, inputs and
        // outputs moved together so ports stay on their building's layer.
        if (Multilayer)
        {
            foreach (var b in Buildings)
            {
                b.PrevSaveValid = false;

                b.Coordinate.z = 0;

                for (int i = 0; i < b.tiles.Length; i++)
                    b.tiles[i].z = 0;

                if (b.inputs != null)
                    for (int i = 0; i < b.inputs.Length; i++)
                        b.inputs[i].z = 0;
                if (b.outputs != null)
                    for (int i = 0; i < b.outputs.Length; i++)
                        b.outputs[i].z = 0;
            }
        }

        // Removing buildings can shrink the bounding box, so Size and the centering are
        // recomputed.
        UpdateSize();
    }

    /// <summary>
    /// Cached icon, built lazily by GetSchemeIcon and reused until a method sets it back to null.
    /// </summary>
    Sprite schemeIcon;

    /// <summary>
    /// The image is w = Size+2 pixels square, one pixel per cell (mul is the per-cell scale),
    /// painted in three passes: a terrain background over every pixel, an optional second color on
    /// the triangle where the column index exceeds the row index, then one pixel per building tile.
    /// </summary>
    public Sprite GetSchemeIcon()
    {
        if (schemeIcon != null)
            return schemeIcon;

        int mul = 1,
            w = Size + 2;

        Texture2D img = new Texture2D(mul * w, mul * w, TextureFormat.RGBA32, false, false);
        img.anisoLevel = 0;
        img.filterMode = FilterMode.Point;
        img.wrapMode = TextureWrapMode.Clamp;

        Color trans = Color.white;
        trans.a = 0;
        Color[] cls = new Color[mul * w * mul * w];
        for (int i = 0; i < cls.Length; i++)
            cls[i] = trans;

        Color main = Color.white;

        // Background by required terrain: ground wins over water, and with neither flag set the
        // lava color is used.
        if (GroundRequired && WaterRequired)
        {
            main = Logic.GetUIColorAsNormalizaedFloat("GROUND_PIXEL_COLOR");
        }
        else if (GroundRequired)
        {
            main = Logic.GetUIColorAsNormalizaedFloat("GROUND_PIXEL_COLOR");
        }
        else if (WaterRequired)
        {
            main = Logic.GetUIColorAsNormalizaedFloat("OCEAN_PIXEL_COLOR");
        }
        else
        {
            main = Logic.GetUIColorAsNormalizaedFloat("LAVA_OCEAN_PIXEL_COLOR");
        }

        // The && chain reads Buildings[0] only when neither Multilayer nor BothLayers is set, and
        // then the scheme needs at least one building. Underground-only and either-layer schemes
        // override the terrain color.
        bool onlyUnderground = !Multilayer && !BothLayers && Buildings[0].Coordinate.z == 1;

        if (onlyUnderground)
        {
            main = Logic.GetUIColorAsNormalizaedFloat("UNDERGROUND_PIXEL_COLOR");
        }

        if (Multilayer && !BothLayers)
        {
            main = Logic.GetUIColorAsNormalizaedFloat("UNIVERSAL_LAYER_PIXEL_COLOR");
        }

        for (int i = 0; i < w; i++)
        {
            for (int j = 0; j < w; j++)
            {
                // Pixels follow SetPixels' layout, rows from the bottom-left origin, so off is row
                // j times w plus column i.
                int off = j * w * mul + i * mul;

                cls[off] = main;
            }
        }

        // Ground-and-water schemes get water on the i > j half; the BothLayers and lava passes
        // below paint that same half and, running later, overwrite it.
        if (GroundRequired && WaterRequired && !onlyUnderground)
        {
            main = Logic.GetUIColorAsNormalizaedFloat("OCEAN_PIXEL_COLOR");

            for (int i = 0; i < w; i++)
            {
                for (int j = 0; j < w; j++)
                {
                    if (i > j)
                    {
                        int off = j * w * mul + i * mul;

                        cls[off] = main;
                    }
                }
            }
        }

        if (BothLayers && !LavaRequired)
        {
            main = Logic.GetUIColorAsNormalizaedFloat("UNDERGROUND_PIXEL_COLOR");

            for (int i = 0; i < w; i++)
            {
                for (int j = 0; j < w; j++)
                {
                    if (i > j)
                    {
                        int off = j * w * mul + i * mul;

                        cls[off] = main;
                    }
                }
            }
        }

        if (LavaRequired)
        {
            main = Logic.GetUIColorAsNormalizaedFloat("LAVA_OCEAN_PIXEL_COLOR");

            for (int i = 0; i < w; i++)
            {
                for (int j = 0; j < w; j++)
                {
                    if (i > j)
                    {
                        int off = j * w * mul + i * mul;

                        cls[off] = main;
                    }
                }
            }
        }

        // smOff undoes UpdateSize's centering: Size 5 gives -2, so scheme x -2..2 plus 2 plus the
        // border 1 lands on pixels 1..5 of 7; Size 4 gives -2 raised to -1, so x -1..2 maps to
        // pixels 1..4 of 6.
        int smOff = -Size / 2;

        if (Size % 2 == 0)
            smOff++;

        foreach (Building build in Buildings)
        {
            main = Logic.GetBuildingMapColor(build);

            foreach (Vector3Int vec in build.tiles)
            {
                Vector3Int pos = vec;

                pos.x -= smOff;
                pos.y -= smOff;

                // With both layers, surface tiles are drawn only where x <= y and underground
                // tiles only where x > y, matching the split background so each layer shows in its
                // own triangle.
                if (BothLayers)
                {
                    if ((pos.z == 1 && pos.x <= pos.y) || (pos.z == 0 && pos.x > pos.y))
                        continue;
                }

                Color cur = main;

                // Underground tiles are drawn at half brightness by blending equally with black.
                if (vec.z == 1)
                {
                    float k = 0.5f;
                    cur = main * k + Color.black * (1 - k);
                }

                // Shift past the one-pixel border ring before indexing.
                pos.x += 1;
                pos.y += 1;
                int off = pos.y * w * mul + pos.x * mul;

                cls[off] = cur;
            }
        }

        img.SetPixels(0, 0, img.width, img.height, cls);
        img.Apply();

        // pixelsPerUnit equals the width, so the sprite is one world unit across for any Size,
        // pivoted at its center.
        schemeIcon = Sprite.Create(img, new Rect(0f, 0f, img.width, img.height), new Vector2(0.5f, 0.5f), img.width);


        return schemeIcon;
    }

    /// <summary>
    /// Writes the JSON object by hand and caches it; while PrevSaveValid is true the cached string
    /// is returned without reading current fields. "$type" is written explicitly, buildings go
    /// through the supplied serializer, boolean flags and PreMadeId appear only when true or
    /// non-empty, and Size, Id, Name and Description are always present, so an absent flag means
    /// false.
    /// </summary>
    public string ToJson(JsonSerializer serializer)
    {
        if (PrevSaveValid)
            return prevSave;

        BlueprintScheme bs = this;

        var sw = new StringWriter();
        var writer = new JsonTextWriter(sw);

        writer.WriteStartObject();

        writer.WritePropertyName("$type");
        writer.WriteValue("BlueprintScheme, Assembly-CSharp");

        writer.WritePropertyName("Buildings");
        writer.WriteStartArray();

        foreach (var b in bs.Buildings)
        {
            serializer.Serialize(writer, b);
        }

        writer.WriteEndArray();

        if (bs.OnlyFlip)
        {
            writer.WritePropertyName("OnlyFlip");
            writer.WriteValue(true);
        }

        if (bs.Invertable)
        {
            writer.WritePropertyName("Invertable");
            writer.WriteValue(true);
        }

        if (bs.WrongLayersPlacement)
        {
            writer.WritePropertyName("WrongLayersPlacement");
            writer.WriteValue(true);
        }

        if (bs.IsMirrorable)
        {
            writer.WritePropertyName("IsMirrorable");
            writer.WriteValue(true);
        }

        if (bs.BothLayers)
        {
            writer.WritePropertyName("BothLayers");
            writer.WriteValue(true);
        }

        if (bs.Multilayer)
        {
            writer.WritePropertyName("Multilayer");
            writer.WriteValue(true);
        }

        if (bs.Favorite)
        {
            writer.WritePropertyName("Favorite");
            writer.WriteValue(true);
        }

        if (!string.IsNullOrEmpty(bs.PreMadeId))
        {
            writer.WritePropertyName("PreMadeId");
            writer.WriteValue(bs.PreMadeId);
        }

        if (bs.GroundRequired)
        {
            writer.WritePropertyName("GroundRequired");
            writer.WriteValue(true);
        }

        if (bs.WaterRequired)
        {
            writer.WritePropertyName("WaterRequired");
            writer.WriteValue(true);
        }

        if (bs.LavaRequired)
        {
            writer.WritePropertyName("LavaRequired");
            writer.WriteValue(true);
        }

        if (bs.InLibrary)
        {
            writer.WritePropertyName("InLibrary");
            writer.WriteValue(true);
        }

        writer.WritePropertyName("Size");
        writer.WriteValue(bs.Size);

        writer.WritePropertyName("Id");
        writer.WriteValue(bs.Id);

        writer.WritePropertyName("Name");
        writer.WriteValue(bs.Name);

        writer.WritePropertyName("Description");
        writer.WriteValue(bs.Description);

        writer.WriteEndObject();

        // The cache is stored and marked valid only after the whole object has been written.
        prevSave = sw.ToString();
        PrevSaveValid = true;

        return prevSave;
    }

    /// <summary>
    /// Удаляет все здания, которые игрок не мог бы создать (не прочитал, не изучил).
    /// Этот метод используется в тех случаях, когда загружается схема игроком.
    /// </summary>
    public void RemoveNotResearchedBlueprints()
    {
        // Ids missing from Logic.GetBlueprints() are dropped with the same step-back removal used
        // in DeleteLayer. RecalcLayersAvialability then rebuilds the flags and may prune a layer
        // if a Depth 2 building was among those removed; the lookup is rebuilt last.
        PrevSaveValid = false;
        for (int i = 0; i < Buildings.Count; i++)
        {
            if (!Logic.GetBlueprints().ContainsKey(Buildings[i].Data.Id))
            {
                Buildings.RemoveAt(i);
                i--;
            }
        }

        RecalcLayersAvialability();
        RecalcBuildingsDict();
    }

    /// <summary>
    /// Устанавливает слой схемы.
    /// </summary>
    public void SetDepth(int depth)
    {
        // Schemes spanning both layers keep each building's layer; all others are moved wholesale,
        // with tiles, ports and Coordinate set to depth.
        if (BothLayers)
            return;

        foreach (Building b in Buildings)
        {
            b.PrevSaveValid = false;

            for (int i = 0; i < b.tiles.Length; i++)
                b.tiles[i].z = depth;

            if (b.inputs != null)
                for (int i = 0; i < b.inputs.Length; i++)
                    b.inputs[i].z = depth;
            if (b.outputs != null)
                for (int i = 0; i < b.outputs.Length; i++)
                    b.outputs[i].z = depth;

            b.Coordinate.z = depth;
            b.PrevSaveValid = false;
        }

        RecalcBuildingsDict();
    }

    /// <summary>
    /// Swaps the layers by mapping every z to 1 - z, so 0 becomes 1 and 1 becomes 0, for tiles,
    /// ports and Coordinate alike.
    /// </summary>
    public void Invert()
    {
        schemeIcon = null;
        PrevSaveValid = false;
        foreach (Building b in Buildings)
        {
            b.PrevSaveValid = false;
            for (int i = 0; i < b.tiles.Length; i++)
                b.tiles[i].z = 1 - b.tiles[i].z;

            if (b.inputs != null)
                for (int i = 0; i < b.inputs.Length; i++)
                    b.inputs[i].z = 1 - b.inputs[i].z;
            if (b.outputs != null)
                for (int i = 0; i < b.outputs.Length; i++)
                    b.outputs[i].z = 1 - b.outputs[i].z;

            b.Coordinate.z = 1 - b.Coordinate.z;
        }

        RecalcBuildingsDict();
    }

    /// <summary>
    /// Пересчитывает видимость схемы в слоях.
    /// </summary>
    public void RecalcLayersAvialability(int preferableDepthSave = 0)
    {
        // bothLayer remembers the previous BothLayers so the method can tell when the last Depth 2
        // building has gone. The flags are then reset and rebuilt from every building: BothLayers
        // from Depth 2, IsMirrorable as the AND of each building's flag, Multilayer from the
        // AllowedDepth test.
        bool bothLayer = BothLayers;

        schemeIcon = null;
        PrevSaveValid = false;

        Multilayer = true;
        BothLayers = false;
        Invertable = false;
        WrongLayersPlacement = false;
        IsMirrorable = true;
        OnlyFlip = false;
        bool[] depthIs = new bool[2];
        foreach (Building b in Buildings)
        {
            if (b.Data.Depth == 2)
                BothLayers = true;

            // Records which layers hold tiles; each tile's z must be 0 or 1 to index depthIs.
            foreach (Vector3Int c in b.tiles)
                depthIs[c.z] = true;

            if (IsMirrorable && !b.IsMirrorable)
                IsMirrorable = false;

            BuildingData bd = Logic.GetCraftableObject(b.Data.Id);

            if (b.Data.OnlyFlip)
                OnlyFlip = true;

            if (!bd.AllowedDepth.Contains("0") || !bd.AllowedDepth.Contains("1"))
                Multilayer = false;

            if (Multilayer && bd.AllowedDepth == "0,1" && !ActiveComponent.Model.CurrentData.BothDepthAvialable.Contains(bd.Id))
            {
                if (b.Coordinate.z == 1)
                    WrongLayersPlacement = true;

                Multilayer = false;
            }
        }
        // Invertable needs both layers plus every building allowed on either; after that,
        // BothLayers forces Multilayer on.
        if (BothLayers && Multilayer)
            Invertable = true;
        if (BothLayers)
            Multilayer = true;

        // If the scheme has just stopped spanning both layers, DeleteLayer removes one: with tiles
        // on both, the layer opposite preferableDepthSave goes (the default 0 keeps layer 0); with
        // tiles only on 0, layer 1 goes; otherwise layer 0 goes. DeleteLayer also recomputes
        // Multilayer and re-centers.
        if (bothLayer && !BothLayers)
        {
            if (depthIs[0] && depthIs[1])
            {
                DeleteLayer(1 - preferableDepthSave);
            }
            else if (depthIs[0])
            {
                DeleteLayer(1);
            }
            else
            {
                DeleteLayer();
            }
        }

        else if (!BothLayers && Multilayer)
        {
            // A scheme usable on either layer is flattened to z 0, the same way DeleteLayer does
            // it.
            foreach (Building b in Buildings)
            {
                b.PrevSaveValid = false;

                b.Coordinate.z = 0;

                for (int i = 0; i < b.tiles.Length; i++)
                    b.tiles[i].z = 0;

                if (b.inputs != null)
                    for (int i = 0; i < b.inputs.Length; i++)
                        b.inputs[i].z = 0;
                if (b.outputs != null)
                    for (int i = 0; i < b.outputs.Length; i++)
                        b.outputs[i].z = 0;
            }
        }

    }

    /// <summary>
    /// Узнает ширину и длину схемы.
    /// </summary>
    /// <returns>Ширина; длина.</returns>
    public Pair<int, int> GetWidthHeight(int layer = 0)
    {
        // An empty scheme reports 3 by 3. Otherwise the extents come from the tiles of every
        // building on both layers: x 2..5 and y 1..1 give 4 and 1.
        if (Buildings.Count == 0)
            return new Pair<int, int>(3, 3);

        Vector3Int min = new Vector3Int(int.MaxValue, int.MaxValue, 0),
            max = new Vector3Int(int.MinValue, int.MinValue, 0);
        foreach (Building b in Buildings)
        {
            foreach (Vector3Int vec3 in b.tiles)
            {
                min.x = Mathf.Min(min.x, vec3.x);
                min.y = Mathf.Min(min.y, vec3.y);

                max.x = Mathf.Max(max.x, vec3.x);
                max.y = Mathf.Max(max.y, vec3.y);
            }
        }

        return new Pair<int, int>(Mathf.Abs(min.x - max.x) + 1, Mathf.Abs(min.y - max.y) + 1);
    }

    /// <summary>
    /// Builds a scheme from a map selection. Flags are derived as in RecalcLayersAvialability, the
    /// bounding box of the selected tiles gives Size and the center mid, and AddBuildings copies
    /// the selection shifted by -mid. A null list leaves an empty scheme with default flags.
    /// </summary>
    public BlueprintScheme(List<Building> selectedBuildings, int depth)
    {
        if (selectedBuildings == null)
            return;

        Multilayer = true;
        BothLayers = false;
        Invertable = false;
        WrongLayersPlacement = false;
        IsMirrorable = true;

        Vector3Int min = new Vector3Int(int.MaxValue, int.MaxValue, 0),
            max = new Vector3Int(int.MinValue, int.MinValue, 0);
        foreach (Building b in selectedBuildings)
        {
            if (b.Data.Depth == 2)
                BothLayers = true;

            if (IsMirrorable && !b.IsMirrorable)
                IsMirrorable = false;

            foreach (Vector3Int vec3 in b.tiles)
            {
                min.x = Mathf.Min(min.x, vec3.x);
                min.y = Mathf.Min(min.y, vec3.y);

                max.x = Mathf.Max(max.x, vec3.x);
                max.y = Mathf.Max(max.y, vec3.y);
            }

            BuildingData bd = Logic.GetCraftableObject(b.Data.Id);

            if (b.Data.OnlyFlip)
                OnlyFlip = true;

            if (!bd.AllowedDepth.Contains("0") || !bd.AllowedDepth.Contains("1"))
                Multilayer = false;

            if (Multilayer && bd.AllowedDepth == "0,1" && !ActiveComponent.Model.CurrentData.BothDepthAvialable.Contains(bd.Id))
            {
                if (b.Coordinate.z == 1)
                    WrongLayersPlacement = true;

                Multilayer = false;
            }
        }
        if (BothLayers && Multilayer)
            Invertable = true;
        if (BothLayers)
            Multilayer = true;

        Size = Mathf.Max(Mathf.Abs(min.x - max.x), Mathf.Abs(min.y - max.y)) + 1;
        // Integer midpoint: x spanning 10..14 gives 12, so copies run -2..2; 10..13 gives 11, so
        // they run -1..2, the same layout UpdateSize produces for even sizes.
        Vector3Int mid = (max + min) / 2;
        mid.z = 0;

        AddBuildings(selectedBuildings, mid);

        // When the selection spans both layers, buildings on the other layer inside the same
        // bounding box are copied too. A building is skipped if any of its tiles leaves the box or
        // it has Depth 2, and one that CraftBlueprintBuildingFromBuilding returns as null is left
        // out.
        if (BothLayers)
        {
            List<Building> bl = new List<Building>();

            int layer = 1 - ActiveComponent.Model.CurrentData.CurDepth;
            for (int i = min.x; i <= max.x; i++)
            {
                for (int j = min.y; j <= max.y; j++)
                {
                    Building bb = Map.MapLayers[layer].Buildings[i, j];
                    if (bb != null)
                    {
                        bool endOut = false;
                        foreach (Vector3Int v in bb.tiles)
                        {
                            if (v.x < min.x)
                            {
                                endOut = true;
                                break;
                            }
                            else if (v.x > max.x)
                            {
                                endOut = true;
                                break;
                            }
                            else if (v.y < min.y)
                            {
                                endOut = true;
                                break;
                            }
                            else if (v.y > max.y)
                            {
                                endOut = true;
                                break;
                            }
                        }
                        if (endOut || bb.Data.Depth == 2) continue;

                        Building build = ActiveComponent.Controller.MapController.CraftBlueprintBuildingFromBuilding(bb);

                        if (build != null)
                            bl.Add(build);
                    }
                }
            }

            AddBuildings(bl, mid);
        }

        // SetDepth does nothing for BothLayers schemes and otherwise moves the copies to depth;
        // the lookup is built after every coordinate change.
        SetDepth(depth);
        RecalcBuildingsDict();
    }

    /// <summary>
    /// Обновить размер схемы в соответствии с размещение зданий в ней.
    /// </summary>
    public void UpdateSize()
    {
        // Re-centers existing buildings on their bounding box: mid is min plus the half extent
        // rounded up, moved back one on even sizes. x 0..4 gives Size 5 and mid 2, so x runs
        // -2..2; x 0..3 gives Size 4 and mid 2 then 1, so x runs -1..2. GetSchemeIcon's smOff
        // relies on this layout.
        Vector3Int min = new Vector3Int(int.MaxValue, int.MaxValue, 0),
            max = new Vector3Int(int.MinValue, int.MinValue, 0);

        foreach (Building b in Buildings)
        {
            foreach (Vector3Int vec3 in b.tiles)
            {
                min.x = Mathf.Min(min.x, vec3.x);
                min.y = Mathf.Min(min.y, vec3.y);

                max.x = Mathf.Max(max.x, vec3.x);
                max.y = Mathf.Max(max.y, vec3.y);
            }
        }

        int size = Mathf.Max(Mathf.Abs(min.x - max.x), Mathf.Abs(min.y - max.y)) + 1;
        Size = size;
        Vector3Int mid = (max - min);
        mid = new Vector3Int(Mathf.CeilToInt(mid.x / 2f), Mathf.CeilToInt(mid.y / 2f));
        mid += min;
        mid.z = 0;

        if (size % 2 == 0)
        {
            mid.x = mid.x - 1;
            mid.y = mid.y - 1;
        }

        foreach (Building b in Buildings)
            UpdateCoordsForBuilding(b, mid);
    }

    /// <summary>
    /// Shifts one building by -mid. A stock is rebuilt from a copy of its StartPoints, which lets
    /// the loop clear the live list: each pass re-inits it, sets StartPoints to that start minus
    /// mid, places Coordinate one cell diagonally in from the start, fills Points with the Width by
    /// Height rectangle, then calls UpdateTiles.
    /// </summary>
    void UpdateCoordsForBuilding(Building b, Vector3Int mid)
    {
        if (b.IsStock())
        {
            Stock s = b as Stock;

            foreach (var b1 in Logic.Clone(s.StartPoints))
            {
                s.InsideBlueprintScheme = true;
                s.Blueprint = true;
                s.Init(s.Data);
                int width = s.Data.Width;
                int height = s.Data.Height;
                s.StartPoints.Clear();
                s.Points.Clear();

                s.StartPoints.Add(b1 - mid);

                s.Coordinate = (b1 + new Vector3Int(1, 1)) - mid;

                for (int i = b1.x; i < b1.x + width; i++)
                {
                    for (int j = b1.y; j < b1.y + height; j++)
                        s.Points.Add(new Vector3Int(i, j) - mid);
                }

                s.UpdateTiles();
            }

            return;
        }

        for (int i = 0; i < b.tiles.Length; i++)
            b.tiles[i] -= mid;

        if (b.inputs != null)
            for (int i = 0; i < b.inputs.Length; i++)
                b.inputs[i] -= mid;
        if (b.outputs != null)
            for (int i = 0; i < b.outputs.Length; i++)
                b.outputs[i] -= mid;

        b.Coordinate -= mid;
    }

    /// <summary>
    /// Copies buildings into the scheme shifted by -mid and accumulates OnlyFlip and the terrain
    /// flags. Stocks are not cloned: each start point of a stock becomes its own new single-start
    /// stock built from the stock's data.
    /// </summary>
    public void AddBuildings(List<Building> buildings, Vector3Int mid)
    {
        foreach (Building b in buildings)
        {
            BuildingData bd = Logic.GetCraftableObject(b.Data.Id);

            if (b.Data.OnlyFlip)
                OnlyFlip = true;

            // MILK_MAKER and GOLD_WATER_MAKER never set GroundRequired and always set
            // WaterRequired; other buildings need ground when BiomBuildHelp is empty or one of the
            // listed ground kinds.
            if (!GroundRequired && b.Data.Id != "MILK_MAKER" && b.Data.Id != "GOLD_WATER_MAKER")
            {
                if (
                    string.IsNullOrEmpty(bd.BiomBuildHelp) ||
                    bd.BiomBuildHelp == "ANY_GROUND_OR_RAFT" ||
                    bd.BiomBuildHelp == "ANY_GROUND_OR_LAVA_RAFT" ||
                    bd.BiomBuildHelp == "ANY_ARCTIC" ||
                    bd.BiomBuildHelp == "ONLY_DESERT" ||
                    bd.BiomBuildHelp == "NOT_ARCTIC_NOT_DESERT" ||
                    bd.BiomBuildHelp == "FIR_TREE_PLACING" ||
                    bd.BiomBuildHelp == "ANY_GROUND"
                    )
                {
                    GroundRequired = true;
                }
            }

            if (!WaterRequired)
            {
                if (
                    b.Data.Id == "MILK_MAKER" ||
                    b.Data.Id == "GOLD_WATER_MAKER" ||
                    bd.BiomBuildHelp == "ANY_WATER" ||
                    bd.BiomBuildHelp == "ANY_DEEP_OCEAN" ||
                    bd.BiomBuildHelp == "GRASS_PLACING" ||
                    bd.BiomBuildHelp == "ANY_SHALLOW_WATER"
                    )
                {
                    WaterRequired = true;
                }
            }

            // Only ONLY_LAVA sets LavaRequired.
            if (!LavaRequired)
                if (bd.BiomBuildHelp == "ONLY_LAVA")
                    LavaRequired = true;

            if (b.IsStock())
            {
                Stock s = b as Stock;

                foreach (Vector3Int v in s.StartPoints)
                {
                    Stock news = Logic.GetBuildingFromBuildingData(b.Data, 0, false, false) as Stock;

                    news.InsideBlueprintScheme = true;
                    news.Blueprint = true;
                    news.Init(s.Data);
                    int width = news.Data.Width;
                    int height = news.Data.Height;
                    news.StartPoints.Clear();
                    news.Points.Clear();

                    news.StartPoints.Add(v - mid);

                    // Coordinate is the start plus (1,1), minus mid: a stock starting at (4,6)
                    // with mid (5,5) gets start (-1,1) and Coordinate (0,2).
                    news.Coordinate = (v + new Vector3Int(1, 1)) - mid;

                    for (int i = v.x; i < v.x + width; i++)
                    {
                        for (int j = v.y; j < v.y + height; j++)
                            news.Points.Add(new Vector3Int(i, j) - mid);
                    }

                    news.UpdateTiles();
                    Buildings.Add(news);
                }

                continue;
            }

            // The source is marked Blueprint while Logic.Clone runs so the copy carries the flag,
            // then the source's own value is restored; the copy is additionally marked
            // InsideBlueprintScheme.
            bool isBlueprint = b.Blueprint;
            b.PrevSaveValid = false;
            b.Blueprint = true;

            Building newBuilding = Logic.Clone(b);

            Buildings.Add(newBuilding);
            newBuilding.InsideBlueprintScheme = true;
            b.Blueprint = isBlueprint;
            b.PrevSaveValid = false;

            // Tiles, ports and Coordinate all shift by the same -mid so they stay aligned.
            for (int i = 0; i < newBuilding.tiles.Length; i++)
                newBuilding.tiles[i] -= mid;

            if (newBuilding.inputs != null)
                for (int i = 0; i < newBuilding.inputs.Length; i++)
                    newBuilding.inputs[i] -= mid;
            if (newBuilding.outputs != null)
                for (int i = 0; i < newBuilding.outputs.Length; i++)
                    newBuilding.outputs[i] -= mid;

            newBuilding.Coordinate -= mid;
        }
    }

    /// <summary>
    /// Maps every tile to its building; when two buildings share a tile, the one earlier in
    /// Buildings keeps it.
    /// </summary>
    public void RecalcBuildingsDict()
    {
        BuildingsByCoord.Clear();

        foreach (Building bl in Buildings)
        {
            for (int i = 0; i < bl.tiles.Length; i++)
            {
                if (!BuildingsByCoord.ContainsKey(bl.tiles[i]))
                    BuildingsByCoord.Add(bl.tiles[i], bl);
            }
        }
    }

    /// <summary>
    /// Поворачивает схему по часовой стрелке
    /// </summary>
    public void Rotate(bool forward = true)
    {
        // OnlyFlip schemes are only mirrored through MirrorY, and their transporters, manipulators
        // and rotatable buildings turn two quarter steps. Other schemes run Transponse first, then
        // MirrorY when going forward or MirrorX when going back, and those buildings turn one
        // quarter step in that direction. The mirrors take Size, which is not changed here.
        PrevSaveValid = false;
        if (OnlyFlip)
        {
            MirrorY();
            foreach (Building b in Buildings)
                if (b.IsTransporter || b.IsManipulator || b.Data.Rotatable)
                {
                    b.Angle = (b.Angle + 2) % 4;
                    b.PrevSaveValid = false;
                }
        }
        else
        {
            Transponse();
            if (forward)
            {
                MirrorY();
                foreach (Building b in Buildings)
                    if (b.IsTransporter || b.IsManipulator || b.Data.Rotatable)
                    {
                        b.Angle = (b.Angle + 1) % 4;
                        b.PrevSaveValid = false;
                    }
            }
            else
            {
                MirrorX();
                foreach (Building b in Buildings)
                    if (b.IsTransporter || b.IsManipulator || b.Data.Rotatable)
                    {
                        // Adding 4 before subtracting keeps the result non-negative: Angle 0 going
                        // back gives (4 + 0 - 1) % 4 = 3.
                        b.Angle = (4 + b.Angle - 1) % 4;
                        b.PrevSaveValid = false;
                    }
            }
        }
        RecalcBuildingsDict();
    }

    /// <summary>
    /// Applies the Transponse extension to tiles and ports, recomputes Coordinate from the new
    /// tiles, then transforms a stock's StartPoints and Points the same way.
    /// </summary>
    void Transponse()
    {
        foreach (Building b in Buildings)
        {
            b.PrevSaveValid = false;

            for (int i = 0; i < b.tiles.Length; i++)
                b.tiles[i] = b.tiles[i].Transponse();

            if (b.inputs != null)
                for (int i = 0; i < b.inputs.Length; i++)
                    b.inputs[i] = b.inputs[i].Transponse();
            if (b.outputs != null)
                for (int i = 0; i < b.outputs.Length; i++)
                    b.outputs[i] = b.outputs[i].Transponse();

            UpdateCoordinateForBuilding(b);

            if (b.IsStock())
            {
                Stock s = b as Stock;

                for (int i = 0; i < s.StartPoints.Count; i++)
                    s.StartPoints[i] = s.StartPoints[i].Transponse();
                for (int i = 0; i < s.Points.Count; i++)
                    s.Points[i] = s.Points[i].Transponse();
            }
        }
    }

    /// <summary>
    /// Same pass as MirrorY but through MirrorX; both helpers take Size, so Size has to match the
    /// current layout.
    /// </summary>
    void MirrorX()
    {
        foreach (Building b in Buildings)
        {
            for (int i = 0; i < b.tiles.Length; i++)
                b.tiles[i] = b.tiles[i].MirrorX(Size);

            if (b.inputs != null)
                for (int i = 0; i < b.inputs.Length; i++)
                    b.inputs[i] = b.inputs[i].MirrorX(Size);
            if (b.outputs != null)
                for (int i = 0; i < b.outputs.Length; i++)
                    b.outputs[i] = b.outputs[i].MirrorX(Size);

            UpdateCoordinateForBuilding(b);

            if (b.IsStock())
            {
                Stock s = b as Stock;

                for (int i = 0; i < s.StartPoints.Count; i++)
                    s.StartPoints[i] = s.StartPoints[i].MirrorX(Size);
                for (int i = 0; i < s.Points.Count; i++)
                    s.Points[i] = s.Points[i].MirrorX(Size);
            }
        }
    }

    /// <summary>
    /// Sets Coordinate to min plus the half extent rounded up, keeping the old z: tiles at x 3..4
    /// give 4, and x 3..5 also give 4.
    /// </summary>
    void UpdateCoordinateForBuilding(Building b)
    {
        Vector3Int min = new Vector3Int(int.MaxValue, int.MaxValue, 0),
            max = new Vector3Int(int.MinValue, int.MinValue, 0);

        foreach (var v in b.tiles)
        {
            min.x = Mathf.Min(min.x, v.x);
            min.y = Mathf.Min(min.y, v.y);

            max.x = Mathf.Max(max.x, v.x);
            max.y = Mathf.Max(max.y, v.y);
        }

        Vector3Int m = max - min;
        m = new Vector3Int(Mathf.CeilToInt(m.x / 2f), Mathf.CeilToInt(m.y / 2f));
        Vector3Int mid = min + m;

        mid.z = b.Coordinate.z;

        b.Coordinate = mid;
    }


    /// <summary>
    /// Mirror pass shared by forward rotation and the OnlyFlip case; ports move with the tiles so
    /// they stay on their building, and stock point lists are mirrored alongside.
    /// </summary>
    void MirrorY()
    {
        foreach (Building b in Buildings)
        {
            for (int i = 0; i < b.tiles.Length; i++)
                b.tiles[i] = b.tiles[i].MirrorY(Size);

            if (b.inputs != null)
                for (int i = 0; i < b.inputs.Length; i++)
                    b.inputs[i] = b.inputs[i].MirrorY(Size);
            if (b.outputs != null)
                for (int i = 0; i < b.outputs.Length; i++)
                    b.outputs[i] = b.outputs[i].MirrorY(Size);

            UpdateCoordinateForBuilding(b);

            if (b.IsStock())
            {
                Stock s = b as Stock;

                for (int i = 0; i < s.StartPoints.Count; i++)
                    s.StartPoints[i] = s.StartPoints[i].MirrorY(Size);
                for (int i = 0; i < s.Points.Count; i++)
                    s.Points[i] = s.Points[i].MirrorY(Size);
            }
        }
    }
}
