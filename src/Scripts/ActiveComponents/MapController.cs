/*
 * Writes buildings and terrain into the per-layer map grids and then passes each change on to
 * neighbouring buildings and views. ForceBuild, BuilingFromBuildingDataAndInfo and PlaceZeppelin
 * create or register objects. Terraform rewrites one tile's biome, height and fertility, and can
 * spread the same type over a grid pattern. PlaceBuildingInNewPlace moves an existing building and
 * its view to a new spot. After a change the code calls RefreshNeigh for direct neighbours, the
 * radius scan for transporters, resources and terraform-sensitive buildings, and RecheckClusters
 * to relabel connected cluster buildings. The shared fields Tiles, Inputs, Outputs, AngleState,
 * MovePipette and moveBuilding carry state between calls, and Terraform overwrites Tiles.
 */
using System.Collections.Generic;
using UnityEngine;

public partial class MapController : ActiveComponent
{
    /// <summary>
    /// Scans a square window around coordinate on layers 0 and 1 and makes every building found
    /// re-evaluate itself. On each axis the window runs from coordinate-max up to coordinate+max-1,
    /// so max 10 at x=50 visits x 40..59. Indices are filtered through Logic.IsOnMap before the
    /// grids are indexed. A building stored in several cells is processed once per cell it
    /// occupies.
    /// </summary>
    private void UpdateNextTransporterBuildingsAroundOrTerraformSensitiveAroundPoint(Vector3Int coordinate, int max)
    {
        for (int l = 0; l <= 1; l++) //layers Ground and Hot underground
        {
            for (int i = coordinate.x - max; i < coordinate.x + max; i++)
            {
                for (int j = coordinate.y - max; j < coordinate.y + max; j++)
                {
                    if (Logic.IsOnMap(i, j))
                    {
                        Building b = Map.MapLayers[l].Buildings[i, j];

                        if (b != null)
                        {
                            // Every building gets NextRecalc first. The type-specific updates
                            // below then run in order, and one building can match several of them.
                            b.NextRecalc();
                            if (b != null)
                            {
                                if ((b.IsResource) || (b.IsTransporter))
                                {
                                    // Resources and transporters are passed the changed point so
                                    // they can reconsider their links to it.
                                    b.BuildingInPositionChanged(coordinate);
                                }  
                            }

                            if ((b != null) && (b.TerraformSensitive()))
                            {
                                // Terraform-sensitive buildings recompute their terrain state
                                // before any redraw. Only crafting buildings whose view is a
                                // CraftBuildingViewController get a forced redraw here.
                                b.RecalcTerraformChange();
                                if ((b != null) && (b.IsCraftingBuilding()))
                                {
                                    BuildingViewController v = Map.MapLayers[l].BuildingsObjects[i, j];
                                    if (v != null)
                                    {
                                        if (v is CraftBuildingViewController c)
                                        {
                                            c.ForceRedraw();
                                        }
                                    }
                                }
                            }

                            if ((b != null) && (b.IsTransporter))
                            {
                                BuildingViewController v = Map.MapLayers[l].BuildingsObjects[i, j];
                                if (v != null)
                                {
                                    if (v is TRANSPORTER_ViewController transporter)
                                    {
                                        // The transporter view recomputes its links to the next
                                        // transporters before it redraws, so the redraw shows the
                                        // updated connections.
                                        transporter.UpdateNextTransportersStatus();
                                        transporter.ForceRedraw();
                                    }
                                }
                            }

                            if ((b != null) && (b.IsResource))
                            {
                                BuildingViewController v = Map.MapLayers[l].BuildingsObjects[i, j];
                                if (v != null)
                                {
                                    // Resource views are redrawn through the base view type,
                                    // whatever subclass they are.
                                    v.ForceRedraw();
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Refreshes neighbours only for buildings that report neighbours as important. It passes the
    /// building's own tiles, footprint size and coordinate, and excludes the building itself.
    /// </summary>
    private void RefreshNeigh(Building building)
    {
        if (building.IsNeighsImportant())
        {
            RefreshNeigh(building.tiles, building.Data.Width, building.Data.Height, building.Coordinate, building);
        }
    }

    /// <summary>
    /// Collects the views next to a footprint, refreshes each one and makes its building re-parse
    /// its outputs. A null tiles array returns without doing anything. Views whose grid cell holds
    /// ignoreBuilding are left out, and the Contains check means each view is refreshed at most
    /// once.
    /// </summary>
    private void RefreshNeigh(Vector3Int[] tiles, int width, int height, Vector3Int c, Building ignoreBuilding = null)
    {
        if (tiles == null)
        {
            return;
        }

        // nerabyRefresh persists between calls, so the four orthogonal offsets are added only on
        // the first call and reused afterwards.
        if (nerabyRefresh.Count == 0)
        {
            nerabyRefresh.Add(new Vector3Int(1, 0, 0));
            nerabyRefresh.Add(new Vector3Int(0, -1, 0));
            nerabyRefresh.Add(new Vector3Int(-1, 0, 0));
            nerabyRefresh.Add(new Vector3Int(0, 1, 0));
        }

        List<BuildingViewController> Refreshes = new List<BuildingViewController>();
        // Square footprints: checks the four neighbours of each listed tile on that tile's own
        // layer. The bounds test uses the size of layer c.z.
        void CollectRefreshesEqual()
        {
            foreach (var point in tiles)
                foreach (var n in nerabyRefresh)
                {
                    Vector3Int neigh = new Vector3Int(point.x + n.x, point.y + n.y, point.z);

                    if ((neigh.x >= 0) && (neigh.x < Map.MapLayers[c.z].Width) && (neigh.y >= 0) && (neigh.y < Map.MapLayers[c.z].Height))
                    {
                        BuildingViewController Neigh = Map.MapLayers[point.z].BuildingsObjects[neigh.x, neigh.y];
                        if ((Neigh != null) && (Map.MapLayers[point.z].Buildings[neigh.x, neigh.y] != ignoreBuilding) && (!Refreshes.Contains(Neigh)))
                        {
                            Refreshes.Add(Neigh);
                        }
                    }
                }
        }
        // Non-square footprints ignore tiles and scan a box around c instead. With width 2 and
        // height 1, m is 3, so i and j run from c-3 to c+2 and each cell's four neighbours are
        // tested, all on the current depth layer.
        void CollectRefreshesNotEqual()
        {
            int m = (int)Mathf.Max(width, height) + 1;
            for (int i = c.x - m; i < c.x + m; i++)
                for (int j = c.y - m; j < c.y + m; j++)
                {
                    foreach (var n in nerabyRefresh)
                    {
                        Vector3Int neigh = new Vector3Int(i + n.x, j + n.y, Model.CurrentData.CurDepth);

                        if ((neigh.x >= 0) && (neigh.x < Map.MapLayers[c.z].Width) && (neigh.y >= 0) && (neigh.y < Map.MapLayers[c.z].Height))
                        {
                            BuildingViewController Neigh = Map.MapLayers[Model.CurrentData.CurDepth].BuildingsObjects[neigh.x, neigh.y];
                            if ((Neigh != null) && (Map.MapLayers[Model.CurrentData.CurDepth].Buildings[neigh.x, neigh.y] != ignoreBuilding) && (!Refreshes.Contains(Neigh)))
                            {
                                Refreshes.Add(Neigh);
                            }
                        }
                    }

                }
        }
        // Exactly one of the two collectors runs. Callers that pass 3 and 3 always take the
        // per-tile path.
        if (width == height)
            CollectRefreshesEqual();
        if (width != height)
            CollectRefreshesNotEqual();

        foreach (var r in Refreshes)
        {
            if (r == null)
                continue;
            // Each collected view is refreshed, and when it has a building model that building
            // re-parses its outputs against the changed neighbourhood.
            r.Refresh();
            if (r.Building != null)
                r.Building.DropOutputsParse();
        }
    }

    /// <summary>
    /// Writes a building into the layer grids without any placement checks, and ignores a null
    /// building. Stocks are initialised and then registered on each of their Points on the layer of
    /// their coordinate. Other buildings are registered on each of their tiles, each on its own
    /// layer. The occupancy counters change only for non-stock buildings with tiles, and only when
    /// recalcOccupancy is set.
    /// </summary>
    private void ForceBuild(Building building, bool recalcOccupancy = false)
    {
        if (building == null)
        {
            return;
        }
        if (building.IsStock())
        {
            (building as Stock).Init(building.Data, false);
        }

        if (building.IsStock())
        {
            foreach (var point in (building as Stock).Points)
            {
                Map.MapLayers[building.Coordinate.z].Buildings[point.x, point.y] = building;
            }
        }
        else
        {
            if (building.tiles != null)
            {
                foreach (var tile in building.tiles)
                {
                    Map.MapLayers[tile.z].Buildings[tile.x, tile.y] = building;
                }
                if (recalcOccupancy)
                {
                    // OccupiedTiles grows by the full tile count. OccupiedAvailableTiles grows by
                    // the same amount only when there is no territory map or the anchor's
                    // territory value is 0. Only the anchor is checked, so a 3x3 building whose
                    // anchor is on territory 0 adds 9 to both counters.
                    Model.OccupiedTiles += building.tiles.Length;
                    if (Model.CurrentData.Territories == null)
                    {
                        Model.OccupiedAvailableTiles += building.tiles.Length;
                    }
                    else
                    {
                        if (Model.CurrentData.Territories[building.Coordinate.x, building.Coordinate.y] == 0)
                        {
                            Model.OccupiedAvailableTiles += building.tiles.Length;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Recomputes cluster membership from scratch with a breadth-first flood fill and stores each
    /// label in the building's ClusterId. Afterwards every shop refreshes its connected ML data.
    /// </summary>
    public void RecheckClusters()
    {
        // Every building starts at -1, and buildings that no flood reaches keep that value.
        for (int d = 0; d < StaticData.Settings.Depth; d++)
        {
            for (int i = 0; i < Map.MapLayers[d].Width; i++)
            {
                for (int j = 0; j < Map.MapLayers[d].Height; j++)
                {
                    if (Map.MapLayers[d].Buildings[i, j] != null)
                    {
                        Map.MapLayers[d].Buildings[i, j].ClusterId = -1;
                    }
                }
            }
        }

        // One label grid each for layers 0 and 1. Zero means unvisited, and labels start at 1.
        List<int[,]> cell = new List<int[,]>();
        cell.Add(new int[Model.CurrentData.MapWidth, Model.CurrentData.MapHeight]);
        cell.Add(new int[Model.CurrentData.MapWidth, Model.CurrentData.MapHeight]);
        int clusterCurretCount = 0;
        List<Vector3Int> neigh = new List<Vector3Int>();
        neigh.Add(new Vector3Int(-1, 0, 0));
        neigh.Add(new Vector3Int(+1, 0, 0));
        neigh.Add(new Vector3Int(0, +1, 0));
        neigh.Add(new Vector3Int(0, -1, 0));
        // Each non-blueprint building listed under a cluster id starts a new flood unless its
        // anchor already has a label from an earlier flood. The seed itself is not tested for
        // Data.Cluster.
        foreach (var id in Model.ClusterIds)
        {
            List<Building> buildings = Model.CurrentData.BuildingsDict[id];
            foreach (Building cluster in buildings)
            {
                if ((!cluster.Blueprint) && (cell[cluster.Coordinate.z][cluster.Coordinate.x, cluster.Coordinate.y] == 0))
                {
                    clusterCurretCount++;
                    List<Vector3Int> q = new List<Vector3Int>();
                    q.Add(cluster.Coordinate);
                    cell[cluster.Coordinate.z][cluster.Coordinate.x, cluster.Coordinate.y] = clusterCurretCount;
                    // q works as a FIFO queue by reading and removing index 0, which gives
                    // breadth-first order.
                    while (q.Count > 0)
                    {
                        Vector3Int c = q[0];
                        q.RemoveAt(0);
                        for (int i = 0; i < neigh.Count; i++)
                        {
                            if (Logic.IsOnMap(c + neigh[i]))
                            {
                                Vector3Int n = c + neigh[i];
                                Building neighBuildingA = Map.MapLayers[n.z].Buildings[n.x, n.y];
                                // A neighbour joins when it holds a non-blueprint building marked
                                // Cluster and its label differs from the current cell's. Setting
                                // the label before enqueueing stops the same flood from queueing
                                // that cell twice.
                                if ((neighBuildingA != null) && (!neighBuildingA.Blueprint) && (neighBuildingA.Data.Cluster) && (cell[n.z][n.x, n.y] != cell[c.z][c.x, c.y]))
                                {
                                    cell[n.z][n.x, n.y] = cell[c.z][c.x, c.y];
                                    q.Add(n);
                                }
                            }
                        }

                        //UNDERGROUND POINT
                        if (Map.MapLayers[c.z].Buildings[c.x, c.y] != null)
                        {
                            // Buildings whose Data.Depth is above 1 also connect vertically. The
                            // modulo wraps the layer index, so with Depth 2 layer 0 links to layer
                            // 1 and layer 1 links back to layer 0.
                            if (Map.MapLayers[c.z].Buildings[c.x, c.y].Data.Depth > 1)
                            {
                                Vector3Int p = c + new Vector3Int(0, 0, 1);
                                p.z = p.z % StaticData.Settings.Depth;
                                Building neighBuildingB = Map.MapLayers[p.z].Buildings[p.x, p.y];
                                if ((neighBuildingB != null) && (!neighBuildingB.Blueprint) && (neighBuildingB.Data.Cluster) && (cell[p.z][p.x, p.y] != cell[c.z][c.x, c.y]))
                                {
                                    cell[p.z][p.x, p.y] = cell[c.z][c.x, c.y];
                                    q.Add(p);
                                }
                            }
                        }
                    }
                }
            }
        }

        // Labels are copied onto the buildings. A multi-tile building is written once per labelled
        // cell, so the last cell in scan order sets its ClusterId.
        for (int d = 0; d < StaticData.Settings.Depth; d++)
        {
            for (int i = 0; i < Map.MapLayers[d].Width; i++)
            {
                for (int j = 0; j < Map.MapLayers[d].Height; j++)
                {
                    if ((cell[d][i, j] != 0) && (Map.MapLayers[d].Buildings[i, j] != null))
                    {
                        Map.MapLayers[d].Buildings[i, j].ClusterId = cell[d][i, j];
                    }
                }
            }
        }

        // Shops update only after every ClusterId has been written. Entries under ShopsIds are
        // cast to Shop, and null entries are skipped.
        foreach (var id in Model.ShopsIds)
        {
            foreach (var shop in Model.CurrentData.BuildingsDict[id])
            {
                if (shop != null)
                    (shop as Shop).ForceUpdateConnectedML();
            }
        }
    }

    /// <summary>
    /// Builds a building model from data and placement info. It does not write into the map grids.
    /// </summary>
    public Building BuilingFromBuildingDataAndInfo(BuildingData data, Vector3Int[] tiles, Vector3Int[] inputs, Vector3Int[] outputs, int angle, Vector3Int coordinate, int BuildingState = 0, bool Blueprint = false)
    {
        Building building = Logic.GetBuildingFromBuildingData(data, BuildingState, false, Blueprint);
        // Outside blueprint brush mode, ML models get a new id. The counter is incremented first,
        // so the id and the name both equal the new value: a counter of 7 becomes 8 and the model
        // is named "8".
        if ((!BlueprintBrush) && (building.IsML()))
        {
            Model.CurrentData.MLModelId++;
            (building as MLModel).ModelId = Model.CurrentData.MLModelId.ToString();
            (building as MLModel).ModelName = Model.CurrentData.MLModelId.ToString();
        }
        building.BuildingState = BuildingState;
        building.Angle = angle;
        building.Coordinate = coordinate;
        // Docks also take a pre-incremented DockId. This step comes after Coordinate is set
        // because the name is generated from the position.
        if ((!BlueprintBrush) && (building.IsDock))
        {
            Model.CurrentData.DockId++;
            (building as Dock).DockId = Model.CurrentData.DockId;
            (building as Dock).GenerateNamefromPosition();
        }

        building.tiles = tiles;
        building.inputs = inputs;
        building.outputs = outputs;
        // Outputs are parsed once tiles, inputs and outputs are in place, and Init(data) runs last
        // on the fully positioned building.
        building.DropOutputsParse();

        building.Init(data);
        return building;
    }

    /// <summary>
    /// Changes the terrain type of one tile and updates counters, height, biome data, visuals and
    /// nearby buildings. The requested type may first be swapped for its underground or climate
    /// variant. The method always returns null. With grid mode on, a player-built call spreads the
    /// same type to the grid pattern around the tile by calling itself.
    /// </summary>
    public Building Terraform(
        Vector3Int coordinate, 
        int angle, 
        TerraformingData data, 
        bool builtManuallyByPlayer, 
        bool destroyCall = false, 
        bool updateTransportsAround = true, 
        bool updateTilesAround = true,
        bool createHybrids = true,
        bool addTilesToTerraform = true,
        bool checkAround = true)
    {  
        // orig keeps the requested type for the grid spread, and buf may become the underground
        // variant. terraform is the type actually written, possibly a climate variant of buf.
        TerraformingData orig = data;      
        TerraformingData buf = data;
        var terraform = buf;     
        if (builtManuallyByPlayer)
        {
            Model.CurrentData.BuiltLog.TryAdd(buf.Id);
            Model.OnBuilt.Invoke(buf);
        }

        bool convert = false;
        // Ids containing WOOD_OCEAN skip both the underground and the climate substitution.
        if (!buf.Id.Contains("WOOD_OCEAN"))
        {
            // On layer 1 the type is replaced by its Underground variant when one is named and
            // found in StaticData. If the name is set but not found, terraform keeps its earlier
            // value.
            if (coordinate.z == 1) //under surface            
            {
                //from surface point to underground point
                if (!string.IsNullOrEmpty(buf.Underground))
                {
                    var underGround = StaticData.Terraformings.Find(i => i.Id == buf.Underground);
                    if (underGround != null)
                    {
                        buf = underGround;
                        terraform = underGround;
                    }
                }
                else
                {
                    terraform = buf;
                }
            }

            //check climate objects
            string prefix = Model.CurrentData.BiomConvertPrefix[coordinate.z][coordinate.x, coordinate.y];
            // Outside the editor, the tile's stored climate prefix selects the Arctic or Desert
            // variant. convert records that a variant was used, so the overlay visual below is
            // spawned. Any other prefix leaves terraform as it was.
            if ((!string.IsNullOrEmpty(prefix)) && (!Model.IsEditor))
            {
                if (prefix == "ARCTIC")
                {
                    var arctic = StaticData.Terraformings.Find(i => i.Id == terraform.Arctic);
                    if (arctic != null)
                    {
                        convert = true;
                        terraform = arctic;
                    }
                    else
                    {
                        terraform = buf;
                    }
                }
                else if (prefix == "DESERT")
                {
                    var desert = StaticData.Terraformings.Find(i => i.Id == terraform.Desert);
                    if (desert != null)
                    {
                        convert = true;
                        terraform = desert;
                    }
                    else
                    {
                        terraform = buf;
                    }
                }
            }
            else
            {
                terraform = buf;
            }
        }
        else
        {
            terraform = buf;
        }

        // The counters rise by one per call, except for WOOD_OCEAN types or when
        // addTilesToTerraform is false. Once a threshold of 1 or 100 tiles is met, its achievement
        // is requested again on every counted call.
        if ((addTilesToTerraform) && (!terraform.Id.Contains("WOOD_OCEAN")))
        {
            Model.CurrentData.TilesTerraformed += 1;
            Model.CurrentData.TilesTerraformedForOptimization += 1;
            if (Model.CurrentData.TilesTerraformed >= 1)
            {
                Logic.UnlockAchievement("TERRAFORMING");
            }
            if (Model.CurrentData.TilesTerraformed >= 100)
            {
                Logic.UnlockAchievement("TERRAFORMING_100");
            }
        }


        // OCEAN types set the height to -1. GROUND types restore the default height clamped at 0,
        // but only when the old biome, still unchanged at this point, was not ground. For example,
        // a default of -3 becomes 0.
        if (terraform.Id.Contains("OCEAN"))
        {
            Model.CurrentData.HeightMap[coordinate.z][coordinate.x, coordinate.y] = -1;
        }
        else
        {
            if ((terraform.Id.Contains("GROUND")) && (!Model.CurrentData.Bioms[coordinate.z][coordinate.x, coordinate.y].Contains("GROUND")))
            {
                Model.CurrentData.HeightMap[coordinate.z][coordinate.x, coordinate.y] = Mathf.Max(0, Model.CurrentData.DefaultHeightMap[coordinate.z][coordinate.x, coordinate.y]);
            }
        }

        if (builtManuallyByPlayer)
        {
            CheckAchievements(buf.Id);
        }

        // Tiles is the shared field, overwritten here with just this coordinate.
        Tiles = new Vector3Int[1] { coordinate };
        foreach (var tileData in Tiles)
        {
            bool refreshAfterTerraform = true;
            // Extraction credit applies when the new type extracts and this is not a destroy call.
            // It also applies whenever the old tile is WOOD_OCEAN, regardless of either flag.
            if ((buf.Extraction && !destroyCall) || (Model.CurrentData.Bioms[tileData.z][tileData.x, tileData.y].Contains("WOOD_OCEAN")))
            {
                // extractKey starts as the old biome id. For climate-converted tiles, the reverse
                // lookup maps an Arctic or Desert variant back to the base type that names it.
                string extractKey = Model.CurrentData.Bioms[tileData.z][tileData.x, tileData.y];
                if (!Model.IsEditor)
                {
                    string prefix = Model.CurrentData.BiomConvertPrefix[coordinate.z][coordinate.x, coordinate.y];
                    if (!extractKey.Contains("WOOD_OCEAN") && !string.IsNullOrEmpty(prefix))
                    {
                        if (prefix == "ARCTIC")
                        {
                            var arctic = StaticData.Terraformings.Find(i => i.Arctic == extractKey);
                            extractKey = arctic != null ? arctic.Id : extractKey;
                        }
                        else if (prefix == "DESERT")
                        {
                            var desert = StaticData.Terraformings.Find(i => i.Desert == extractKey);
                            extractKey = desert != null ? desert.Id : extractKey;
                        }
                    }

                    // Extracting onto a tile of the same type counts nothing and skips the minimap
                    // update. Otherwise, unless this is a destroy call, the old type is added to
                    // CraftedBuildings, creating the entry at 0 first.
                    if ((buf.Extraction) && (buf.Id == extractKey))
                    {
                        refreshAfterTerraform = false;
                    }
                    else
                    {
                        if (!destroyCall)
                        {
                            if (!Model.CurrentData.CraftedBuildings.ContainsKey(extractKey))
                            {
                                Model.CurrentData.CraftedBuildings.Add(extractKey, 0);
                            }
                            Model.CurrentData.CraftedBuildings[extractKey] += 1;
                        }
                    }
                }
            }                  

            // The prefix is overwritten only when the new type carries one, so a tile keeps its
            // climate after being changed. In the editor it is always written, even when empty.
            if ((!string.IsNullOrEmpty(terraform.ConvertPrefix)) || Model.IsEditor)
            {
                Model.CurrentData.BiomConvertPrefix[tileData.z][tileData.x, tileData.y] = terraform.ConvertPrefix;
            }

            // The biome id and fertility are set unconditionally from the final type.
            Model.CurrentData.Bioms[tileData.z][tileData.x, tileData.y] = terraform.Id;

            Model.CurrentData.Fertility[tileData.z][tileData.x, tileData.y] = terraform.FertilityValue;

            if (refreshAfterTerraform)
            {
                Controller.MapAndControls.ChangeBiomOnMiniMap(tileData, terraform.Id);
            }
        }

        if (updateTilesAround)
        {
            foreach (Vector3Int t in Tiles)
            {
                Map.MapLayers[t.z].UpdateTileBiom(t);

                // The overlay uses buf's sprite, the type before climate conversion. It gets the
                // ground tile's position and scale and is drawn one sorting order above it.
                if (convert)
                {
                    GameObject tile = Map.MapLayers[t.z].GroundTiles[t.x, t.y];
                    if (tile != null)
                    {
                        GameObject converted = GameObject.Instantiate(Logic.GetPrefab("Map/CONVERT_TILE_VISUAL"));
                        converted.transform.localScale = tile.transform.localScale;
                        converted.transform.position = tile.transform.position;
                        SpriteRenderer c = converted.GetComponent<SpriteRenderer>();
                        SpriteRenderer spriteRenderer = tile.GetComponent<SpriteRenderer>();
                        c.sortingLayerName = spriteRenderer.sortingLayerName;
                        c.sortingOrder = spriteRenderer.sortingOrder + 1;
                        System.Random rnd = new System.Random();
                        c.sprite = Logic.GetGroundSprite(buf.Id, 0, 1, rnd, true);
                    }
                }
            }
        }

        // Ground and impassable types remove any hybrid at the point. Other types create one from
        // the type id plus _PIXEL_COLOR unless createHybrids is false.
        if (terraform.Id.Contains("GROUND") || terraform.Id.Contains("IMPASSABLE"))
        {
            DestroyHybridForPoint(coordinate);
        }
        else if(createHybrids)
        {
            Logic.CreateHybridForPoint(coordinate, terraform.Id + "_PIXEL_COLOR");
        }


        if (updateTransportsAround)
        {
            // Buildings in the radius-10 window on both layers re-evaluate their links and terrain
            // after the change.
            UpdateNextTransporterBuildingsAroundOrTerraformSensitiveAroundPoint(coordinate, 10);
        }

        #region GRIDDING
        // Grid spread: for each offset in the selected grid pattern, one unit of orig is spent
        // from CraftedBuildings and the same type is terraformed at the offset tile.
        if ((builtManuallyByPlayer) && (!destroyCall) && (checkAround) && (Model.CurrentData.GridEnabled))
        {
            foreach (var i in Helper.GridTiles[Model.CurrentData.GridType])
            {
                Vector3Int c = coordinate + i;
                                
                // Running out of orig at any offset clears the build brush and returns at once.
                // Later offsets are left untouched and the help message stays visible.
                if (!Model.CurrentData.CraftedBuildings.ContainsKey(orig.Id))
                {
                    Logic.SetBuildBrush((string.Empty));
                    return null;
                }

                if (Model.CurrentData.CraftedBuildings[orig.Id] == 0)
                {
                    Logic.SetBuildBrush((string.Empty));
                    return null;
                }

                // A target must be on the map, outside claimed territory and free of buildings on
                // the current layer, and must then pass IsEmptyPlace for orig.
                if ((Logic.IsOnMap(c)) && ((Model.CurrentData.Territories == null) || (Model.CurrentData.Territories[c.x, c.y] == 0)) && (Map.CurLayer.Buildings[c.x, c.y] == null))
                {
                    var tt = new Vector3Int[1] { c };
                    if (IsEmptyPlace(tt, orig))
                    {
                        Model.CurrentData.CraftedBuildings[orig.Id] -= 1;
                        // The recursive call passes checkAround as false so it does not spread
                        // again. Because it is marked player-built, it still logs, fires OnBuilt
                        // and checks achievements for each tile.
                        Terraform(c, 0, orig, true, destroyCall, true, true, true, addTilesToTerraform, false);
                    }
                }
            }
            Controller.HelpContextMessage.gameObject.SetActive(false);
        }
        #endregion   
        return null;
    }

    /// <summary>
    /// Registers a new zeppelin at coordinate, or returns null when the coordinate is off the map.
    /// The zeppelin takes the current ZeppelinId as its id and name, and the counter is incremented
    /// afterwards, unlike the dock and ML counters. A view is spawned only when the view list
    /// exists.
    /// </summary>
    public Zeppelin PlaceZeppelin(Vector3Int coordinate, ZeppelinData zeppelinData, bool SpawnedInTerritory = false)
    {
        if (!Logic.IsOnMap(coordinate))
        {
            return null;
        }
        Zeppelin z = Logic.ZeppelinFromZeppilinData(zeppelinData);
        z.SpawnedInTerritory = SpawnedInTerritory;
        z.Coordinate = coordinate;
        z.Id = Model.CurrentData.ZeppelinId;
        z.Name = Model.CurrentData.ZeppelinId.ToString();
        Model.CurrentData.Zeppelins.Add(z);
        if (Model.ZeppelinViews != null)
        {
            ZeppelinViewController viewController = Logic.SpawnVisualForZeppelin(z);
            Model.ZeppelinViews.Add(viewController);
        }
        Model.CurrentData.ZeppelinId++;
        Controller.MapAndControls.AddZeppelinToMap(z);
        return z;
    }

    /// <summary>
    /// Moves an existing building and its view to coordinate, using AngleState for the new
    /// rotation. Tunnels move together with their counterpart view on the other layer, without an
    /// emptiness check. Other buildings move only when IsEmptyPlace accepts the new tiles;
    /// otherwise the coordinate is restored. In MovePipette mode the old area is refreshed
    /// afterwards.
    /// </summary>
    public void PlaceBuildingInNewPlace(Pair<Building, BuildingViewController> building, Vector3Int coordinate, int angle)
    {
        Vector3Int curLoc = building.First.Coordinate;

        Vector3Int[] prev = null;
        // The old tiles are cloned before they are replaced, so the old footprint can still be
        // refreshed later. The ML capacity entry at the old coordinate is dropped here and added
        // back at the end for the new one.
        if (MovePipette)
        {
            prev = Logic.Clone(building.First.tiles);
            if ((!building.First.Blueprint) && (building.First.Data.MLCapacity > 0))
            {
                Model.CurrentData.MLCapacityCoordinates.Remove(curLoc);
            }             
        }

        // The minimap entry is removed before the move and added back at the end of the normal
        // path.
        Controller.MapAndControls.RemoveBuildingFromMiniMap(building.First);

        // Building data is looked up by id in Buildings, then in ServiceBuildings. Coordinate is
        // set before CalculateLocations, and Tiles, Inputs and Outputs are read afterwards for the
        // new spot.
        BuildingData dat = StaticData.Buildings.Find(i => i.Id == building.First.Data.Id); 
        if (dat == null)
        {
            dat = StaticData.ServiceBuildings.Find(i => i.Id == building.First.Data.Id);
        }

        building.First.Coordinate = coordinate;
        CalculateLocations(coordinate, AngleState, dat, false, building.First);

        // Blueprints that overlap the new footprint are destroyed, except the building being
        // moved.
        foreach (var point in Tiles)
        {
            Building b = Map.MapLayers[point.z].Buildings[point.x, point.y];
            if ((b != null) && (b != building.First) && (b.Blueprint))
            {
                DestroyBuilding(b, true, true, false, false, false, false);
            }
        }

        // The tunnel's counterpart view is looked up at the old x and y on the other layer, 1 -
        // CurDepth, so layer 0 pairs with layer 1.
        if (building.First.IsTunnel())
        {
            Vector3Int cc = coordinate;
            cc = new Vector3Int(cc.x, cc.y, 1 - Model.CurrentData.CurDepth);
            Pair<Building, BuildingViewController> BT = Logic.GetBuilding(new Vector3Int(curLoc.x, curLoc.y, cc.z));
          
            // Old cells are cleared before the new ones are written, so cells shared by the old
            // and new footprints end up holding the building rather than null.
            foreach (var point in building.First.tiles)
            {
                Map.MapLayers[point.z].Buildings[point.x, point.y] = null;
                Map.MapLayers[point.z].BuildingsObjects[point.x, point.y] = null;
            }

            building.First.Angle = AngleState;
            building.First.tiles = Tiles;
            building.First.inputs = Inputs;
            building.First.outputs = Outputs;
            Logic.PositionBuildingOnMap(building.Second, Tiles, Inputs, Outputs, AngleState);
            building.Second.ForceRedrawAfterRelocation();

            Logic.PositionBuildingOnMap(BT.Second, Tiles, Inputs, Outputs, AngleState);
            BT.Second.ForceRedrawAfterRelocation();

            foreach (var point in building.First.tiles)
            {
                Map.MapLayers[point.z].Buildings[point.x, point.y] = building.First;
                Map.MapLayers[point.z].BuildingsObjects[point.x, point.y] = building.Second;
            }
            // Both anchors also get their view explicitly: this building's view on the current
            // layer and the counterpart view at the same x and y on the other layer.
            Map.MapLayers[Model.CurrentData.CurDepth].BuildingsObjects[building.First.Coordinate.x, building.First.Coordinate.y] = building.Second;
            Map.MapLayers[cc.z].BuildingsObjects[cc.x, cc.y] = BT.Second;

            building.First.DropOutputsParse();
            RefreshNeigh(building.First);

            if (MovePipette)
            {
                RefreshNeigh(prev, 3, 3, curLoc, moveBuilding);
                UpdateNextTransporterBuildingsAroundOrTerraformSensitiveAroundPoint(curLoc, 10);
            }
			// Tunnels return here and skip the shared tail below.
			return;
        }
        else
        {
            if (IsEmptyPlace(Tiles, building.First.Data, building.First))
            {
                foreach (var point in building.First.tiles)
                {
                    Map.MapLayers[point.z].Buildings[point.x, point.y] = null;
                    Map.MapLayers[point.z].BuildingsObjects[point.x, point.y] = null;
                }             

                building.First.Angle = AngleState;
                building.First.tiles = Tiles;
                building.First.inputs = Inputs;
                building.First.outputs = Outputs;
                Logic.PositionBuildingOnMap(building.Second, Tiles, Inputs, Outputs, AngleState);

                building.First.DropOutputsParse();

                //return lost items back to pocket
                foreach (var point in building.First.tiles)
                {
                    ItemData i = Map.MapLayers[point.z].Items[point.x, point.y];
                    if (i != null)
                    {
                        // A free item lying on a new tile goes into the building when the building
                        // can receive it and is neither a shop nor a stock. Otherwise the item is
                        // removed from the map and added to the player's pocket, and the pocket
                        // event is raised for each such item.
                        if ((building.First.CanReceive(i, i.Coord, point)) && (!building.First.IsShop()) && (!building.First.IsStock()))
                        {
                            Logic.RemoveFreeItemFromMap(i, !building.First.IsTransporter, false);
                            building.First.AddItem(i, point);
                            building.First.ItemGainedOnThisStateFromBuilding = true;
                        }
                        else
                        {
                            Logic.RemoveFreeItemFromMap(i, true, true);
                            Model.CurrentData.PlayerPocket.Add(i, true);
                            Model.CurrentData.PlayerPocket.OnPocketUpdated.Invoke();
                        }
                    }
                }

                // Cells are written after the item pass, keeping the same clear-then-write order
                // used for tunnels.
                foreach (var point in building.First.tiles)
                {
                    Map.MapLayers[point.z].Buildings[point.x, point.y] = building.First;
                    Map.MapLayers[point.z].BuildingsObjects[point.x, point.y] = building.Second;
                }
            }
            else
            {
                // When the place is taken, only Coordinate is restored. Tiles, angle and grid
                // cells were not changed, so the building stays where it was.
                building.First.Coordinate = curLoc;
            }
        }

        // This runs for both the moved and the rejected case, at the building's current
        // coordinate.
        RefreshNeigh(building.First);

        if (MovePipette)
        {
            // The old footprint is refreshed with 3 and 3 as sizes, which takes the per-tile
            // neighbour path over the cloned tiles and ignores moveBuilding.
            RefreshNeigh(prev, 3, 3, curLoc, moveBuilding);
            UpdateNextTransporterBuildingsAroundOrTerraformSensitiveAroundPoint(curLoc, 10);

            // Zeppelins and routes receive the old and new dock coordinates. After a rejected move
            // the two are the same.
            if (moveBuilding.IsDock)
            {
                foreach (var z in Model.CurrentData.Zeppelins)
                {
                    z.MaybeDockIsMoved(curLoc, building.First.Coordinate);
                }
                foreach (var rr in Model.CurrentData.ZeppelinRoutes)
                {
                    rr.MaybeDockIsMoved(curLoc, building.First.Coordinate);
                }
            }

            if (!building.First.Blueprint)
            {
                if (building.First.Data.MLCapacity > 0)
                {
                    Model.CurrentData.MLCapacityCoordinates.Add(building.First.Coordinate);
                }
                // Moving a cluster building triggers a full relabel of all clusters.
                if (building.First.Data.Cluster)
                {
                    RecheckClusters();
                }
            }
        }

        // The view is redrawn and the building is re-added to the minimap in both outcomes.
        building.Second.ForceRedrawAfterRelocation();
        Controller.MapAndControls.AddBuildingToMiniMap(building.First);
    }
}
