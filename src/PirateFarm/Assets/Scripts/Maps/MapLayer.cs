/*
 * Builds and maintains the visible ground of one map layer: one ground tile per merged square
 * block of cells, plus edge strips, blend corners, territory tints and lines, off-map ocean fog,
 * and building and hybrid visibility. SetTileState is the entry point. The first time a block is
 * shown it creates its tile, calls CreateCorners (which fans out to SpawnCorners and
 * CreateCornerObj) and SpawnBorders (which uses CreateBorder), and then shows or hides everything.
 * UpdateTilesBiom rebuilds an area after biome changes: it clears the affected blocks in
 * SourcePoints, merges the cells into new squares, destroys stale corner and border objects, and
 * recreates them. Corners and Borders hold every spawned piece per cell so duplicates can be found
 * by object name. The prefabs are loaded on the first SetTileState call, which must come before
 * any other method instantiates a tile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

//new struction for layers logic.
public class MapLayer
{
    /// <summary>
    /// Code elsewhere in this class reads the other layer as Map.MapLayers[1 - MapLayerId], so this
    /// id has to be 0 or 1. GetTileState also compares it with a position's z.
    /// </summary>
    public int MapLayerId;//surface (0) or underground (1)
    public int Width;//internal layer resolution for logic.
    public int Height;//internal layer resolution for logic.
    public ItemData[,] Items; //items objects
    /// <summary>
    /// Indexed by cell. SetTileState reads it to create building visuals on demand for cells that
    /// have a building but no view yet.
    /// </summary>
    public Building[,] Buildings; //buildings objects
    /// <summary>
    /// An entry stays null until SetTileState shows the tile and spawns the building visual. Hiding
    /// a tile never creates an entry.
    /// </summary>
    public BuildingViewController[,] BuildingsObjects; //buildings objects
    /// <summary>
    /// SetTileState reads the other layer's grid: it switches those hybrids on or off together with
    /// this layer's tile, and creates missing ones for depth-1 buildings.
    /// </summary>
    public GameObject[,] Hybrids;
    public Transform BuildingsRoot; //UnityObjects Root;
    public Transform ItemsRoot; //UnityObjects Root;
    /// <summary>
    /// Only the origin cell of a merged block holds the GameObject; the other cells of the block
    /// stay null. Territory overlays, fog borders, edge strips and corners are parented to it, so
    /// destroying it removes them all.
    /// </summary>
    public GameObject[,] GroundTiles;
    /// <summary>
    /// One slot per map row (left and right) or column (top and bottom). An off-map fog piece
    /// covers an 8-cell chunk, and the same object is stored in all 8 slots so later rows of that
    /// chunk skip it.
    /// </summary>
    public GameObject[] RightMapBorderCreated;
    public GameObject[] LeftMapBorderCreated;
    public GameObject[] TopMapBorderCreated;
    public GameObject[] BotMapBorderCreated;
    /// <summary>
    /// Indexed by block origin, like GroundTiles. Written at the end of SetTileState and read by
    /// GetTileState through SourcePoints.
    /// </summary>
    public bool[,] GroundTilesState; //bool tiles State
    public Dictionary<ItemData, SpriteRenderer> ItemObjects = new Dictionary<ItemData, SpriteRenderer>();//items sprties objects

    /// <summary>
    /// Territory fill overlays, keyed by territory id. SetTileState adds them for every block whose
    /// territory is not 0. The list can hold renderers that were destroyed along with their parent
    /// tile.
    /// </summary>
    public Dictionary<int, List<SpriteRenderer>> TerriorySprites = new Dictionary<int, List<SpriteRenderer>>();
    /// <summary>
    /// Edge-line sprites drawn where a block meets a different territory. This key is created
    /// together with TerriorySprites and DefaultColors, and the highlight methods rely on that.
    /// </summary>
    public Dictionary<int, List<SpriteRenderer>> TerrioryBordersSprites = new Dictionary<int, List<SpriteRenderer>>();
    /// <summary>
    /// Base tint per territory. DropTerritoryHighlight restores it, and HighlightTerritory darkens
    /// it.
    /// </summary>
    public Dictionary<int, Color> DefaultColors = new Dictionary<int, Color>();
    /// <summary>
    /// -1 means no territory is currently highlighted.
    /// </summary>
    private int prevHighlightedTerritory = -1;
    /// <summary>
    /// Per-cell lists of the blend pieces spawned by CreateCornerObj. They are created lazily, so a
    /// cell that never got a corner holds null. Object names in them are used to stop the same
    /// corner being spawned twice.
    /// </summary>
    public List<GameObject>[,] Corners; //ground border
    public List<GameObject>[,] Borders; //ground border

    /// <summary>
    /// Parent of every ground tile. It must be assigned before SetTileState builds its first tile.
    /// </summary>
    public GameObject GroundRoot = null;

    /// <summary>
    /// Clears the current highlight and resets the marker, so a later HighlightTerritory call for
    /// the same id is not ignored as a repeat.
    /// </summary>
    public void DropLastHighlightedterritory()
    {
        if (prevHighlightedTerritory != -1)
        {
            DropTerritoryHighlight(prevHighlightedTerritory);
            prevHighlightedTerritory = -1;
        }
    }
    /// <summary>
    /// Restores the default tint on the fills and white on the edge lines. It returns early for an
    /// id that never had a tile; otherwise it assumes both sprite dictionaries and DefaultColors
    /// hold the key, which SetTileState ensures by adding all three together.
    /// </summary>
    public void DropTerritoryHighlight(int territory)
    {
        if (!TerriorySprites.ContainsKey(territory))
            return;


        // Удаление пустых элементов
        for (int i = 0; i < TerriorySprites[territory].Count; i++)
        {
            // A Unity object that has been destroyed, for example by UpdateTilesBiom removing its
            // parent tile, compares equal to null. Setting the color on it would throw, so such
            // entries are dropped first. Stepping i back keeps the element that slid into the
            // removed slot.
            if (TerriorySprites[territory][i] == null)
            {
                TerriorySprites[territory].RemoveAt(i);
                i--; // Сдвигаем индекс назад, так как список изменился
                continue;
            }
        }

        // Same pruning for the edge-line sprites of the territory.
        for (int i = 0; i < TerrioryBordersSprites[territory].Count; i++)
        {
            if (TerrioryBordersSprites[territory][i] == null)
            {
                TerrioryBordersSprites[territory].RemoveAt(i);
                i--; // Сдвигаем индекс назад, так как список изменился
                continue;
            }
        }
        // Fills go back to their stored color and lines go back to white, undoing what
        // HighlightTerritory set.
        foreach (var src in TerriorySprites[territory])
            src.color = DefaultColors[territory];
        foreach (var src in TerrioryBordersSprites[territory])
            src.color = Color.white;

    }
    /// <summary>
    /// Darkens one territory's fill and greys its edge lines, first undoing any other territory
    /// that is highlighted.
    /// </summary>
    public void HighlightTerritory(int territory)
    {
        // A repeated call for the same territory does nothing, so a caller can run this every
        // frame while hovering.
        if (prevHighlightedTerritory == territory)
            return;
        if (prevHighlightedTerritory != -1)
        {
            DropTerritoryHighlight(prevHighlightedTerritory);
            prevHighlightedTerritory = -1;
        }
        // The id is recorded before it is checked against DefaultColors. An unknown id therefore
        // becomes the current one, and DropTerritoryHighlight later returns harmlessly for it.
        prevHighlightedTerritory = territory;

        if (!DefaultColors.ContainsKey(territory))
            return; // Если территория не найдена, выходим из метода
        Color col = DefaultColors[territory]; // Получаем цвет для указанной территории
        // The result is 80 % of the base color plus 20 % of opaque black, which scales RGB by 0.8
        // and moves alpha toward 1. For example, (1, 0.5, 0, 1) becomes (0.8, 0.4, 0, 1).
        col *= 0.8f;
        col += Color.black * 0.2f;

        // Удаление пустых элементов
        for (int i = 0; i < TerriorySprites[territory].Count; i++)
        {
            // Destroyed renderers are removed before recoloring, for the same reason as in
            // DropTerritoryHighlight.
            if (TerriorySprites[territory][i] == null)
            {
                TerriorySprites[territory].RemoveAt(i);
                i--; // Сдвигаем индекс назад, так как список изменился
                continue;
            }
        }

        for (int i = 0; i < TerrioryBordersSprites[territory].Count; i++)
        {
            if (TerrioryBordersSprites[territory][i] == null)
            {
                TerrioryBordersSprites[territory].RemoveAt(i);
                i--; // Сдвигаем индекс назад, так как список изменился
                continue;
            }
        }
        // Fills get the darkened color and lines turn grey; DropTerritoryHighlight later sets
        // these back.
        foreach (var src in TerriorySprites[territory])
            src.color = col;
        foreach (var src in TerrioryBordersSprites[territory])
            src.color = Color.gray;
    }
    /// <summary>
    /// Rebuilds visuals after the biome of the given cells changed. It takes apart every merged
    /// block that touches a changed cell, merges those cells into new 4×4, 2×2 or 1×1 squares with
    /// the same biome and territory, and recreates tiles. Corners are rebuilt in a 3×3 area around
    /// each changed cell, and borders in a 7×7 area.
    /// </summary>
    public void UpdateTilesBiom(List<Vector3Int> tiles)
    {
        // Holds each old block once, as its origin and size. The parallel list sourcePoints holds
        // the same origin with the layer in z. Index d pairs the two lists in the rebuild loop
        // below.
        List<Vector3Int> updatedSources = new List<Vector3Int>();
        List<Vector3Int> sourcePoints = new List<Vector3Int>();
        // The 3×3 neighborhood of each changed cell, where corner pieces are destroyed and
        // respawned.
        List<Vector3Int> primaryNeedUpdate = new List<Vector3Int>();
        // Every cell of the taken-apart blocks plus the 7×7 neighborhood of each changed cell.
        // Borders are respawned there; cells with no block are skipped.
        List<Vector3Int> allUpdate = new List<Vector3Int>();

        foreach (var tile in tiles)
        {
            // Read before the loop resets it. If an earlier tile in the list already cleared this
            // block, the value is (-1,-1,-1): x then runs from -1 while x < -2, so the loop body
            // never runs and the block is not counted twice.
            var oldSource = ActiveComponent.Model.CurrentData.SourcePoints[tile.z][tile.x, tile.y];
            // Visits every cell the old block covered, from its origin over size × size cells.
            for (int x = oldSource.x; x < oldSource.x + oldSource.z; x++)
                for (int y = oldSource.y; y < oldSource.y + oldSource.z; y++)
                {

                    var vec = new Vector3Int(x, y, tile.z);
                    // Only the first cell of a block adds an entry to both lists, which keeps
                    // updatedSources and sourcePoints the same length and aligned.
                    if (!updatedSources.Contains(oldSource))
                    {
                        sourcePoints.Add(vec);
                        updatedSources.Add(oldSource);
                    }
                    if (!allUpdate.Contains(vec))
                        allUpdate.Add(vec);
                    // Marks the cell as unassigned. The merge pass below only places new squares
                    // over cells in this state.
                    ActiveComponent.Model.CurrentData.SourcePoints[tile.z][x, y] = -Vector3Int.one;
                }
            // Corners can depend on diagonal neighbors, so all eight neighbors of the changed cell
            // that lie on the map are queued for corner rebuilding.
            for (int xx = -1; xx <= 1; ++xx)
                for (int yy = -1; yy <= 1; ++yy)
                {
                    var vec = tile;
                    vec.x += xx;
                    vec.y += yy;
                    if (Logic.IsOnMap(vec))
                        if (!primaryNeedUpdate.Contains(vec))
                            primaryNeedUpdate.Add(vec);
                }
            // Border strips can depend on cells up to three steps away, so the wider 7×7 block (49
            // cells) is queued for border respawning.
            for (int xx = -3; xx <= 3; ++xx)
                for (int yy = -3; yy <= 3; ++yy)
                {
                    var vec = tile;
                    vec.x += xx;
                    vec.y += yy;
                    if (Logic.IsOnMap(vec))
                        if (!allUpdate.Contains(vec))
                            allUpdate.Add(vec);
                }

        }

        // Corner and border objects around the change are destroyed at once with DestroyImmediate.
        // Their names would otherwise still be found by the duplicate checks in CreateBorder and
        // CreateCornerObj, and the new pieces would be skipped.
        foreach (var pos in primaryNeedUpdate)
        {
            if (Logic.IsOnMap(pos))
            {
                var corner = Corners[pos.x, pos.y];
                if (corner != null)
                {
                    foreach (var home in corner)
                    {
                        GameObject.DestroyImmediate(home);
                    }
                    Corners[pos.x, pos.y].Clear();
                }

                var border = Borders[pos.x, pos.y];
                if (border != null)
                {
                    foreach (var home in border)
                    {
                        GameObject.DestroyImmediate(home);
                    }
                    Borders[pos.x, pos.y].Clear();
                }
            }
        }
        // Square sizes tried from largest to smallest, so the area is covered with as few tiles as
        // possible.
        int[] suitableSizes = new[] { 4, 2, 1 };
        // For each old block, its ground tile is destroyed, its cells are re-merged in scan order,
        // and the tiles are recreated.
        for (int d = 0; d < updatedSources.Count; ++d)
        {

            var tile = updatedSources[d];
            var sourcePoint = sourcePoints[d];
            // Destroying the old ground tile also destroys everything parented to it. Nulling the
            // slot makes SetTileState build a fresh tile for the new origin.
            if (GroundTiles[tile.x, tile.y] != null)
                GameObject.DestroyImmediate(GroundTiles[tile.x, tile.y]);
            GroundTiles[tile.x, tile.y] = null;
            // Scans the old block column by column; within each column, y runs upward.
            for (int x = tile.x; x < tile.x + tile.z; x++)
                for (int y = tile.y; y < tile.y + tile.z; y++)
                {
                    if (Borders[x, y] != null)
                    {
                        foreach (var home in Borders[x, y])
                        {
                            GameObject.DestroyImmediate(home);
                        }
                        Borders[x, y].Clear();
                    }


                    // A cell already covered by a larger square placed earlier in this scan is no
                    // longer -1 and is skipped. Only cells still unassigned start a new square.
                    if (ActiveComponent.Model.CurrentData.SourcePoints[sourcePoint.z][x, y] == -Vector3Int.one)
                    {
                        var biom = ActiveComponent.Model.CurrentData.Bioms[sourcePoint.z][x, y];
                        var territory = ActiveComponent.Model.CurrentData.Territories[x, y];
                        // Example: an old 4×4 block at (8,12) where (9,13) turned into ocean. At
                        // (8,12) the 4×4 and 2×2 tests both include (9,13) and fail, so a 1×1
                        // square is placed. A square may also run into unassigned cells of another
                        // block rebuilt in the same call.
                        foreach (var uniteSize in suitableSizes)
                        {
                            // A square fits only if each of its cells is on the map, still
                            // unassigned, and has the same biome and territory as the start cell.
                            // Size 1 always fits for an unassigned cell on the map.
                            bool assigned = true;
                            for (int i = 0; i < uniteSize; ++i)
                            {
                                for (int j = 0; j < uniteSize; ++j)
                                {
                                    if (!Logic.IsOnMap(x + i, y + j, sourcePoint.z))
                                    {
                                        assigned = false;
                                        break;
                                    }
                                    if (ActiveComponent.Model.CurrentData.Bioms[sourcePoint.z][x + i, y + j] != biom ||
                                       ActiveComponent.Model.CurrentData.Territories[x + i, y + j] != territory ||
                                       ActiveComponent.Model.CurrentData.SourcePoints[sourcePoint.z][x + i, y + j] != -Vector3Int.one)
                                    {
                                        assigned = false;
                                        break;
                                    }
                                }
                                if (!assigned)
                                    break;
                            }
                            // Every cell of the fitted square points to the start cell as origin,
                            // with the square size in z. SetTileState and GetTileState resolve
                            // cells through this.
                            if (assigned)
                            {
                                for (int i = 0; i < uniteSize; ++i)
                                    for (int j = 0; j < uniteSize; ++j)
                                        ActiveComponent.Model.CurrentData.SourcePoints[sourcePoint.z][x + i, y + j] = new Vector3Int(x, y, uniteSize);
                                break;
                            }
                        }

                    }
                }
            // Shows each cell of the old area. The first cell of each new block builds its tile
            // because its GroundTiles slot is null; later cells of the same block find the tile
            // already active and change nothing.
            for (int x = tile.x; x < tile.x + tile.z; x++)
                for (int y = tile.y; y < tile.y + tile.z; y++)
                    SetTileState(new Vector3Int(x, y, sourcePoint.z), true);
        }


        // Corners are rebuilt after all blocks exist, because CreateCorners parents new pieces to
        // the ground tile of each cell's block.
        foreach (var pos in primaryNeedUpdate)
        {
            Vector3Int sourcePos = ActiveComponent.Model.CurrentData.SourcePoints[pos.z][pos.x, pos.y];
            string[] primaryBioms = new[]
            {
             ActiveComponent.Model.CurrentData.Bioms[pos.z][pos.x, pos.y] ,
             "_0_" + pos.x+ "_"+ pos.y + " "+ pos.z,
            };
            // The random generator is seeded from the cell's biome and coordinates, so a rebuild
            // of an unchanged cell chooses sprite variants from the same seed each time.
            CreateCorners(ActiveComponent.Model.CurrentData.Bioms[pos.z][pos.x, pos.y], sourcePos, pos, new System.Random(string.Concat(primaryBioms).GetStableHashCode()));
        }

        // Spawn map borders.
        foreach (var pos in allUpdate)
        {
            // Cells left without a block (x of -1) have no tile to hang borders on and are
            // skipped.
            Vector3Int sourcePos = ActiveComponent.Model.CurrentData.SourcePoints[pos.z][pos.x, pos.y];
            if (sourcePos.x != -1)
            {
                string[] primaryBioms = new[]
                {
             ActiveComponent.Model.CurrentData.Bioms[pos.z][pos.x, pos.y] ,
             "_0_" + pos.x+ "_"+ pos.y + " "+ pos.z,
            };
                SpawnBorders(sourcePos, pos, new System.Random(string.Concat(primaryBioms).GetStableHashCode()));
            }
        }
    }

    /// <summary>
    /// Single-cell form of UpdateTilesBiom.
    /// </summary>
    public void UpdateTileBiom(Vector3Int tilePos)
    {
        List<Vector3Int> tilePoses = new List<Vector3Int>();
        tilePoses.Add(tilePos);
        UpdateTilesBiom(tilePoses);
    }

    /// <summary>
    /// Scratch fields reused by every CreateBorder call. Their values only matter within one call.
    /// </summary>
    int bpx = -1;
    int bpy = -1;
    string posStr = string.Empty;

    /// <summary>
    /// Instantiates one border sprite at a cell under the given parent. It returns null when the
    /// editor is showing a ruin-sized map or when the cell already has this piece or a SURROUNDED
    /// piece. When a matching noise sprite exists, it also adds that noise overlay once, drawn one
    /// step below.
    /// </summary>
    private Transform CreateBorder(string primaryKey, string directionKey, bool isOcean, Transform parent, Vector3Int pos, System.Random rand, int sortingOrder = 2, int borderLevel = 0, bool checkExtraNoiseLayer = true, bool isLava = false, bool isUndergroundOcean = false)
    {
        // In the editor, a map whose width equals Logic.RuinSize gets no border sprites.
        // SpawnBorders and CreateCornerObj check the same condition.
        if (ActiveComponent.Model.IsEditor && ActiveComponent.Model.CurrentData.MapWidth == Logic.RuinSize)
            return null;
        // Chooses the sprite path family. Ocean cells use the lava, underground-ocean or plain
        // ocean folder; everything else uses the hills folder. For example, primary "BORDER_" and
        // direction "RN" give "Borders/BORDER_RN" for ocean and "Borders/Hills/BORDER_HILL_RN"
        // otherwise.
        string prefix = String.Empty;
        if (isOcean)
        {
            if (isLava)
                prefix = "Borders/Lava/" + primaryKey + "LAVA_" + directionKey;
            else if (isUndergroundOcean)
                prefix = "Borders/UndergroundOcean/" + primaryKey + "UO_" + directionKey;
            else
                prefix = "Borders/" + primaryKey + directionKey;
        }
        else
            prefix = "Borders/Hills/" + primaryKey + "HILL_" + directionKey;



        // The cell coordinates go into the object name, which is how later calls and SpawnBorders
        // find this piece again.
        bpx = pos.x;
        bpy = pos.y;
        posStr = bpx.ToString() + "_" + bpy.ToString();
        // Example: ocean "RN" at (5,7) is named "Borders/BORDER_RN_BORDER_5_7".
        string spriteName = prefix + "_BORDER_" + posStr;
        // Destroyed entries are pruned before the names are compared, so a piece destroyed
        // elsewhere can be spawned again.
        if (Borders[bpx, bpy] != null)
        {
            for (int i = 0; i < Borders[bpx, bpy].Count; i++)
            {
                if (Borders[bpx, bpy][i] == null)
                {
                    Borders[bpx, bpy].RemoveAt(i);
                    i--;
                    continue;
                }
            }
            foreach (var item in Borders[bpx, bpy])
            {

                // The same piece already exists here, so nothing is created.
                if (item.name == spriteName)
                    return null;
                // Once a cell has a SURROUNDED piece, no other border is added at the coordinates
                // in its name. The check is a substring match on the name.
                if (item.name.Contains("_SURROUNDED") && item.name.Contains(posStr))
                    return null;
            }
        }
        // tileProt is only loaded by the first SetTileState call, so this method needs that call
        // to have happened.
        var tile = GameObject.Instantiate(tileProt, Vector3.zero, Quaternion.identity, parent);
        tile.name = spriteName;
        var bt = tile.GetComponent<SpriteRenderer>();
        bt.sprite = Logic.GetGroundSprite(prefix, 0, 1, rand, false);
        // Lava and underground-ocean borders always use the lowest border layer, whatever level
        // the caller asked for.
        if (isUndergroundOcean || isLava)
            borderLevel = 0;
        // Example: a right-edge strip on a height-0 cell arrives with level 1 and ends up on layer
        // "GroundBorder1".
        bt.sortingLayerName = "GroundBorder" + borderLevel.ToString();
        bt.sortingOrder = sortingOrder;
        tile.isStatic = true;
        tile.transform.position = Logic.GetWorldPosition(pos);
        if (bt.sprite != null)
        {
            // Scales the sprite so that any pixel width renders at the size of a 64-pixel-wide
            // sprite. For example, a 128-pixel sprite gets scale 0.5.
            float scaleFactor = 64.0f / bt.sprite.rect.width;
            tile.transform.localScale = Vector3.one * scaleFactor;
        }
        // The list is created on first use; after this, every piece is registered for the
        // duplicate check and for later clearing.
        if (Borders[bpx, bpy] == null)
        {
            Borders[bpx, bpy] = new List<GameObject>();
        }
        Borders[bpx, bpy].Add(tile);
        // The lookup tries the same path with "_NOISE" appended. If it finds a sprite, the piece
        // is built by a recursive call with checkExtraNoiseLayer false, so the recursion stops
        // after one level.
        if (checkExtraNoiseLayer)
        {
            var noiseLayer = Logic.GetGroundSprite(prefix + "_NOISE", 0, 1, rand, false);
            if (noiseLayer != null)
            {
                // The noise overlay is placed one sorting step below the main piece and on level
                // 0.
                CreateBorder(primaryKey, directionKey + "_NOISE", isOcean, parent, pos, rand, sortingOrder - 1, 0, false);
            }
        }
        return tile.transform;
    }


    /// <summary>
    /// Letters match the order of nearbyForBorders: right, down, left, up. SpawnBorders indexes
    /// both with the same counter.
    /// </summary>
    string[] borderKeys = new string[] { "R", "D", "L", "U", };
    /// <summary>
    /// Offsets for rotating a direction index to its two neighbors in the list, which are the two
    /// perpendicular directions.
    /// </summary>
    int[] adjCheck = new int[] { 1, -1 };
    /// <summary>
    /// Name suffix for each rotation: "N" for +1 and "P" for -1.
    /// </summary>
    string[] adjCheckId = new string[] { "N", "P" };

    /// <summary>
    /// Built on first use in SpawnBorders, in the same order as borderKeys.
    /// </summary>
    List<Vector3Int> nearbyForBorders = null;

    /// <summary>
    /// Maps a corner name to the two diagonal border names that, when both are present on one cell,
    /// call for that corner. Built on first use in SpawnBorders.
    /// </summary>
    Dictionary<string, string[]> cornerPairs = null;
    /// <summary>
    /// Adds edge pieces for one cell, tilePos, parented to the ground tile of its block origin,
    /// pos. Impassable height-1 cells get their front edges. Other cells get a strip toward each
    /// higher orthogonal neighbor, a diagonal piece where two sides are higher or the inside of a
    /// turn, then corner, SURROUNDED and T-corner pieces. Land cells on the map edge get a
    /// map-border sprite.
    /// </summary>
    private void SpawnBorders(Vector3Int pos, Vector3Int tilePos, System.Random rand)
    {
        if (ActiveComponent.Model.IsEditor && ActiveComponent.Model.CurrentData.MapWidth == Logic.RuinSize)
            return;
        int x = tilePos.x;
        int y = tilePos.y;
        int mapLayer = tilePos.z;

        // This is a substring test, so every biome whose name contains OCEAN counts, including
        // wood and lava oceans.
        bool isOcean = ActiveComponent.Model.CurrentData.Bioms[mapLayer][x, y].Contains("OCEAN");
        // Lava is only recognized on layer 1.
        bool isLava = mapLayer == 1 && ActiveComponent.Model.CurrentData.Bioms[mapLayer][x, y].Contains("LAVA");
        bool isUndergroundOcean = isOcean && !isLava && mapLayer == 1;
        // The code branches on heights of -1, 0 and 1. Pieces are drawn on the lower cell where it
        // meets a higher neighbor.
        int Depth = ActiveComponent.Model.CurrentData.HeightMap[mapLayer][x, y];

        // Height-1 cells only get pieces when they are impassable. They then draw front faces onto
        // neighboring passable cells.
        if (Depth == 1)
        {
            if (ActiveComponent.Model.CurrentData.Bioms[mapLayer][x, y].Contains(Biom.IMPASSABLE))
            {
                // All eight neighbors are named here; only the lower ones and the two sides are
                // read.
                var bellow = tilePos + Vector3Int.down;
                var up = tilePos + Vector3Int.up;
                var left = tilePos + Vector3Int.left;
                var right = tilePos + Vector3Int.right;
                var lb = tilePos + Vector3Int.left + Vector3Int.down;
                var rb = tilePos + Vector3Int.right + Vector3Int.down;
                var ru = tilePos + Vector3Int.right + Vector3Int.up;
                var lu = tilePos + Vector3Int.left + Vector3Int.up;
                // Stops if any diagonal lies off the map, or if none of below, left, right,
                // below-left and below-right is impassable.
                if (!Logic.IsOnMap(lb) || !Logic.IsOnMap(rb) || !Logic.IsOnMap(ru) || !Logic.IsOnMap(lu) ||
                        (!ActiveComponent.Model.CurrentData.Bioms[mapLayer][bellow.x, bellow.y].Contains(Biom.IMPASSABLE) &&
                    !ActiveComponent.Model.CurrentData.Bioms[mapLayer][left.x, left.y].Contains(Biom.IMPASSABLE) &&
                    !ActiveComponent.Model.CurrentData.Bioms[mapLayer][right.x, right.y].Contains(Biom.IMPASSABLE) &&
                    !ActiveComponent.Model.CurrentData.Bioms[mapLayer][lb.x, lb.y].Contains(Biom.IMPASSABLE) &&
                    !ActiveComponent.Model.CurrentData.Bioms[mapLayer][rb.x, rb.y].Contains(Biom.IMPASSABLE)))
                    return;
                // Below is passable, below-right is at 0 and below-left is a passable height-1
                // cell. The UP_LEFT face goes on the cell below, with sort order 6 × its y.
                if (!ActiveComponent.Model.CurrentData.Bioms[mapLayer][bellow.x, bellow.y].Contains(Biom.IMPASSABLE) &&
                    ActiveComponent.Model.CurrentData.HeightMap[mapLayer][rb.x, rb.y] == 0 &&
                    ActiveComponent.Model.CurrentData.HeightMap[mapLayer][lb.x, lb.y] == 1 &&
                    !ActiveComponent.Model.CurrentData.Bioms[mapLayer][lb.x, lb.y].Contains(Biom.IMPASSABLE) &&
                    !ActiveComponent.Model.CurrentData.Bioms[mapLayer][left.x, left.y].Contains(Biom.IMPASSABLE) &&
              GroundTiles[pos.x, pos.y] != null)
                {
                    // Sort order uses 6 slots per row, so a piece drawn for the row below gets a
                    // lower order.
                    CreateBorder("BORDER_", "UP_LEFT", isOcean, GroundTiles[pos.x, pos.y].transform, bellow, rand, 6 * bellow.y, 0, true, isLava, isUndergroundOcean);
                }
                if (!ActiveComponent.Model.CurrentData.Bioms[mapLayer][bellow.x, bellow.y].Contains(Biom.IMPASSABLE) &&
                    ActiveComponent.Model.CurrentData.HeightMap[mapLayer][lb.x, lb.y] == 0 &&
                    ActiveComponent.Model.CurrentData.HeightMap[mapLayer][rb.x, rb.y] == 1 &&
                    !ActiveComponent.Model.CurrentData.Bioms[mapLayer][rb.x, rb.y].Contains(Biom.IMPASSABLE) &&
                    !ActiveComponent.Model.CurrentData.Bioms[mapLayer][right.x, right.y].Contains(Biom.IMPASSABLE) &&
             GroundTiles[pos.x, pos.y] != null)
                {
                    CreateBorder("BORDER_", "UP_RIGHT", isOcean, GroundTiles[pos.x, pos.y].transform, bellow, rand, 6 * bellow.y, 0, true, isLava, isUndergroundOcean);
                }
                // Right is passable, below-right is at 0, above-right is at 1, and the cell below
                // is impassable. The LEFT face is drawn on the right neighbor.
                if (!ActiveComponent.Model.CurrentData.Bioms[mapLayer][right.x, right.y].Contains(Biom.IMPASSABLE) &&
                    ActiveComponent.Model.CurrentData.HeightMap[mapLayer][rb.x, rb.y] == 0 &&
                    ActiveComponent.Model.CurrentData.HeightMap[mapLayer][ru.x, ru.y] == 1 &&
                    !ActiveComponent.Model.CurrentData.Bioms[mapLayer][rb.x, rb.y].Contains(Biom.IMPASSABLE) &&
                    !ActiveComponent.Model.CurrentData.Bioms[mapLayer][up.x, up.y].Contains(Biom.IMPASSABLE) &&
                    ActiveComponent.Model.CurrentData.Bioms[mapLayer][bellow.x, bellow.y].Contains(Biom.IMPASSABLE) &&
             GroundTiles[pos.x, pos.y] != null)
                {
                    // Drawn on the right neighbor, with sort order from that neighbor's row.
                    CreateBorder("BORDER_", "LEFT", isOcean, GroundTiles[pos.x, pos.y].transform, right, rand, 6 * right.y, 0, true, isLava, isUndergroundOcean);
                }
                if (!ActiveComponent.Model.CurrentData.Bioms[mapLayer][left.x, left.y].Contains(Biom.IMPASSABLE) &&
                    ActiveComponent.Model.CurrentData.HeightMap[mapLayer][lb.x, lb.y] == 0 &&
                    ActiveComponent.Model.CurrentData.HeightMap[mapLayer][lu.x, lu.y] == 1 &&
                    !ActiveComponent.Model.CurrentData.Bioms[mapLayer][lb.x, lb.y].Contains(Biom.IMPASSABLE) &&
                    !ActiveComponent.Model.CurrentData.Bioms[mapLayer][up.x, up.y].Contains(Biom.IMPASSABLE) &&
                     ActiveComponent.Model.CurrentData.Bioms[mapLayer][bellow.x, bellow.y].Contains(Biom.IMPASSABLE) &&
             GroundTiles[pos.x, pos.y] != null)
                {
                    CreateBorder("BORDER_", "RIGHT", isOcean, GroundTiles[pos.x, pos.y].transform, left, rand, 6 * left.y, 0, true, isLava, isUndergroundOcean);
                }
            }
        }
        else
        {
            // Cells that are not at height 1 get strips toward higher neighbors.
            if (nearbyForBorders == null)
            {
                nearbyForBorders = new List<Vector3Int>();
                nearbyForBorders.Add(Vector3Int.right);
                nearbyForBorders.Add(Vector3Int.down);
                nearbyForBorders.Add(Vector3Int.left);
                nearbyForBorders.Add(Vector3Int.up);
            }
            // Index into nearbyForBorders and borderKeys. Each path that leaves an iteration early
            // with continue increments it first, so it always matches adj.
            int counter = 0;
            foreach (var adj in nearbyForBorders)
            {
                var nearby = tilePos + adj;
                if (Logic.IsOnMap(nearby))
                {
                    // Only a higher neighbor produces pieces. Each one is handled in three steps:
                    // straight strips, then a diagonal piece, then corner, SURROUNDED and T-corner
                    // checks.
                    if (ActiveComponent.Model.CurrentData.HeightMap[mapLayer][nearby.x, nearby.y] > Depth)
                    {
                        bool usedDiag = false;
                        var mypos = tilePos;

                        // Tries both perpendicular directions. For adj = right (index 0), dd 0
                        // gives index 1 (down, suffix "N") and dd 1 gives index 3 (up, suffix
                        // "P").
                        for (int dd = 0; dd < adjCheck.Length; ++dd)
                        {
                            // Adding Count before the modulo keeps the index non-negative when
                            // rotating index 0 back by one.
                            var nearby0 = nearbyForBorders[(nearbyForBorders.Count + counter + adjCheck[dd]) % nearbyForBorders.Count];
                            var nearby1 = tilePos + nearby0;
                            var adjOfAdj = adj + nearby0;
                            var finaladj = tilePos + adj + nearby0;

                            // Only a true diagonal (adj plus a perpendicular) is handled; zero and
                            // longer offsets are skipped.
                            if (Mathf.Abs(adjOfAdj.x) > 1 || Mathf.Abs(adjOfAdj.y) > 1 || adjOfAdj == Vector3Int.zero)
                                continue;
                            // create is cleared when the strip would be covered by other pieces.
                            // manualStrike forces the strip even when the diagonal is low.
                            bool create = true;
                            bool manualStrike = false;

                            // If the perpendicular neighbor is also higher, this side is part of
                            // an outer corner. The strip is usually dropped and the diagonal piece
                            // is used instead.
                            if (Logic.IsOnMap(nearby1))
                            {
                                if (ActiveComponent.Model.CurrentData.HeightMap[mapLayer][nearby1.x, nearby1.y] > Depth)
                                {
                                    // A passable land cell at height 0 keeps the strip next to a
                                    // passable higher side and marks it forced. Next to an
                                    // impassable side, or on any ocean or other height, the strip
                                    // is dropped.
                                    if (Depth == 0 && !isOcean)
                                    {
                                        if (ActiveComponent.Model.CurrentData.Bioms[mapLayer][nearby1.x, nearby1.y].Contains(Biom.IMPASSABLE))
                                        {
                                            create = false;
                                        }
                                        else
                                        {
                                            manualStrike = true;
                                        }
                                    }
                                    else
                                    {
                                        create = false;
                                    }
                                }
                            }


                            // Without a forced strip, the strip is only drawn when the diagonal
                            // beyond it is higher too. Otherwise the turn is handled by the
                            // inner-diagonal pieces below.
                            if (create && Logic.IsOnMap(finaladj))
                            {
                                if (ActiveComponent.Model.CurrentData.HeightMap[mapLayer][finaladj.x, finaladj.y] <= Depth &&
                                    !manualStrike)
                                {
                                    create = false;
                                }
                            }
                            if (create)
                            {
                                // Base order 6 × row. The offsets below (+1, +2, +4) order the
                                // strip variants within the row.
                                int order = 6 * tilePos.y;
                                // No strip is drawn toward a passable height-1 neighbor when this
                                // cell is at 0 or higher; a strip is drawn for any other higher
                                // neighbor, or when this cell is below 0.
                                if (ActiveComponent.Model.CurrentData.HeightMap[mapLayer][nearby.x, nearby.y] != 1 ||
                                    Depth < 0 ||
                                ActiveComponent.Model.CurrentData.Bioms[mapLayer][nearby.x, nearby.y].Contains(Biom.IMPASSABLE))
                                {
                                    // Example: right neighbor with perpendicular down gives "RN".
                                    var key = borderKeys[counter] + adjCheckId[dd];
                                    // The perpendicular runs horizontally, so the main edge is
                                    // vertical. The cells across from the perpendicular decide the
                                    // suffix: both level gives "C", both higher gives "_FULL"
                                    // (passable height-1 land) or "DC", with order +2.
                                    if (Mathf.Abs(nearby0.x) == 1)
                                    {
                                        var vec0 = tilePos - nearby0 + adj;
                                        var vec1 = tilePos - nearby0;
                                        if (Logic.IsOnMap(vec0) && Logic.IsOnMap(vec1))
                                        {
                                            if (ActiveComponent.Model.CurrentData.HeightMap[mapLayer][vec0.x, vec0.y] == Depth && ActiveComponent.Model.CurrentData.HeightMap[mapLayer][vec1.x, vec1.y] == Depth)
                                                key += "C";
                                            else if (ActiveComponent.Model.CurrentData.HeightMap[mapLayer][vec0.x, vec0.y] > Depth && ActiveComponent.Model.CurrentData.HeightMap[mapLayer][vec1.x, vec1.y] > Depth)
                                            {
                                                if (ActiveComponent.Model.CurrentData.HeightMap[mapLayer][vec0.x, vec0.y] == 1 &&
                                                    !ActiveComponent.Model.CurrentData.Bioms[mapLayer][vec0.x, vec0.y].Contains(Biom.IMPASSABLE) && !isOcean)
                                                {
                                                    key += "_FULL";
                                                }
                                                else
                                                {
                                                    key += "DC";
                                                }
                                                order += 2;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Horizontal-edge variant: +1, then "C" or the
                                        // double-height suffix, each with +2. Example at (5,7)
                                        // going right with perpendicular down, where (6,8) and
                                        // (5,8) are level: key "RNC", order 42+1+2, and +2 below,
                                        // gives 47.
                                        order += 1;
                                        var vec0 = tilePos - nearby0 + adj;
                                        var vec1 = tilePos - nearby0;
                                        if (Logic.IsOnMap(vec0) && Logic.IsOnMap(vec1))
                                        {
                                            if (ActiveComponent.Model.CurrentData.HeightMap[mapLayer][vec0.x, vec0.y] > Depth && ActiveComponent.Model.CurrentData.HeightMap[mapLayer][vec1.x, vec1.y] > Depth)
                                            {
                                                if (ActiveComponent.Model.CurrentData.HeightMap[mapLayer][vec0.x, vec0.y] == 1 &&
                                                    !ActiveComponent.Model.CurrentData.Bioms[mapLayer][vec0.x, vec0.y].Contains(Biom.IMPASSABLE) && !isOcean)
                                                {
                                                    key += "_FULL";
                                                }
                                                else
                                                {
                                                    key += "DC";
                                                }
                                                order += 2;
                                            }
                                            else if (ActiveComponent.Model.CurrentData.HeightMap[mapLayer][vec0.x, vec0.y] == Depth && ActiveComponent.Model.CurrentData.HeightMap[mapLayer][vec1.x, vec1.y] == Depth)
                                            {
                                                key += "C";
                                                order += 2;
                                            }
                                        }
                                    }
                                    // Keys containing "_D" get +4, all others +2.
                                    if (key.Contains("_D"))
                                        order += 4;
                                    else
                                        order += 2;
                                    // Every direction except up raises the sorting layer by one,
                                    // so right, down and left strips on a height-0 cell go to
                                    // "GroundBorder1".
                                    int depthCorrection = 0;
                                    if (borderKeys[counter] != "U")
                                        depthCorrection++;
                                    // Nothing is drawn if the block has no ground tile to parent
                                    // to.
                                    if (GroundTiles[pos.x, pos.y] != null)
                                        CreateBorder("BORDER_", key, isOcean, GroundTiles[pos.x, pos.y].transform, tilePos, rand, order, Depth + depthCorrection, true, isLava, isUndergroundOcean);
                                }
                            }
                        }

                        // usedDiag starts false for each higher neighbor, so this diagonal stage
                        // always runs.
                        if (!usedDiag)
                        {
                            // The direction one step further in list order
                            // (right→down→left→up→right). With adj it forms one diagonal.
                            var lradj = nearbyForBorders[(nearbyForBorders.Count + counter + adjCheck[0]) % nearbyForBorders.Count];
                            var finaladjLR = tilePos + lradj;
                            var finaladjLRDiag = tilePos + adj + lradj;
                            int order = 6 * tilePos.y;
                            // Two adjacent sides are higher: an outer corner. It is skipped when
                            // either side or the diagonal between them is a passable height-1 cell
                            // and this cell is at 0 or higher.
                            if (Logic.IsOnMap(finaladjLR) && ActiveComponent.Model.CurrentData.HeightMap[mapLayer][finaladjLR.x, finaladjLR.y] > Depth)
                            {
                                bool skip = false;
                                // Passable height-1 neighbors get their own faces, so no diagonal
                                // is drawn against them.
                                if (ActiveComponent.Model.CurrentData.HeightMap[mapLayer][nearby.x, nearby.y] == 1 &&
                                    Depth >= 0 &&
                                    !ActiveComponent.Model.CurrentData.Bioms[mapLayer][nearby.x, nearby.y].Contains(Biom.IMPASSABLE))
                                {
                                    usedDiag = false;
                                    skip = true;
                                }
                                if (ActiveComponent.Model.CurrentData.HeightMap[mapLayer][finaladjLR.x, finaladjLR.y] == 1 &&
                                 Depth >= 0 &&
                                 !ActiveComponent.Model.CurrentData.Bioms[mapLayer][finaladjLR.x, finaladjLR.y].Contains(Biom.IMPASSABLE))
                                {
                                    usedDiag = false;
                                    skip = true;
                                }
                                if (ActiveComponent.Model.CurrentData.HeightMap[mapLayer][finaladjLRDiag.x, finaladjLRDiag.y] == 1 &&
                                Depth >= 0 &&
                                !ActiveComponent.Model.CurrentData.Bioms[mapLayer][finaladjLRDiag.x, finaladjLRDiag.y].Contains(Biom.IMPASSABLE) &&
                                ActiveComponent.Model.CurrentData.HeightMap[mapLayer][finaladjLR.x, finaladjLR.y] == 1 &&
                                Depth >= 0 &&
                                !ActiveComponent.Model.CurrentData.Bioms[mapLayer][finaladjLR.x, finaladjLR.y].Contains(Biom.IMPASSABLE))
                                {
                                    usedDiag = false;
                                    skip = true;
                                }
                                // lradj + adj is the diagonal. Right+down = (1,-1) gives "BR_D",
                                // down+left gives "BL_D", left+up gives "TL_U", up+right gives
                                // "TR_U".
                                if (!skip)
                                {
                                    var key = string.Empty;
                                    // lradj is only changed on this path. The inner-corner branch
                                    // below only runs when this one did not place a piece, so it
                                    // always sees the unmodified value.
                                    lradj += adj;
                                    int depthCorrection = 0;
                                    // Lower diagonals sort 3 steps up and move to the next layer;
                                    // upper ones sort 1 step up and stay on this cell's layer.
                                    if (lradj.x < 0 && lradj.y < 0)
                                    {
                                        key += "BL_D";
                                        order += 3;
                                        depthCorrection++;
                                    }
                                    else if (lradj.x < 0 && lradj.y > 0)
                                    {
                                        key += "TL_U";
                                        order += 1;
                                    }
                                    else if (lradj.x > 0 && lradj.y < 0)
                                    {
                                        key += "BR_D";
                                        order += 3;
                                        depthCorrection++;
                                    }
                                    else if (lradj.x > 0 && lradj.y > 0)
                                    {
                                        key += "TR_U";
                                        order += 1;
                                    }

                                    if (!string.IsNullOrEmpty(key))
                                    {
                                        usedDiag = true;
                                        if (GroundTiles[pos.x, pos.y] != null)
                                            CreateBorder("BORDER_", key, isOcean, GroundTiles[pos.x, pos.y].transform, tilePos, rand, order, Depth + depthCorrection, true, isLava, isUndergroundOcean);
                                    }
                                }
                            }

                            // Inner corner: the diagonal cell is level with this one while the
                            // neighbor is higher. The piece goes on the higher neighbor instead of
                            // on this cell.
                            if (!usedDiag &&
                                Logic.IsOnMap(finaladjLRDiag) &&
                                ActiveComponent.Model.CurrentData.HeightMap[mapLayer][finaladjLRDiag.x, finaladjLRDiag.y] == Depth)
                            {
                                // Order is recomputed, because the outer-corner branch may already
                                // have added to it.
                                order = 6 * tilePos.y;
                                // These early exits leave the loop before its final increment, so
                                // counter is raised by hand.
                                if (ActiveComponent.Model.CurrentData.HeightMap[mapLayer][finaladjLRDiag.x, finaladjLRDiag.y] == 1 &&
                                    Depth >= 0 &&
                                    !ActiveComponent.Model.CurrentData.Bioms[mapLayer][finaladjLRDiag.x, finaladjLRDiag.y].Contains(Biom.IMPASSABLE))
                                {
                                    counter++;
                                    continue;
                                }
                                if (ActiveComponent.Model.CurrentData.HeightMap[mapLayer][finaladjLR.x, finaladjLR.y] == 1 &&
                                 Depth >= 0 &&
                                 !ActiveComponent.Model.CurrentData.Bioms[mapLayer][finaladjLR.x, finaladjLR.y].Contains(Biom.IMPASSABLE))
                                {
                                    counter++;
                                    continue;
                                }
                                if (ActiveComponent.Model.CurrentData.HeightMap[mapLayer][nearby.x, nearby.y] == 1 &&
                             Depth >= 0 &&
                                 !ActiveComponent.Model.CurrentData.Bioms[mapLayer][nearby.x, nearby.y].Contains(Biom.IMPASSABLE))
                                {
                                    counter++;
                                    continue;
                                }
                                // Mapping is mirrored from the outer case. For example, adj right
                                // with lradj down gives (1,-1) and "BL_U" on the right neighbor,
                                // order +1.
                                var key = string.Empty;
                                lradj += adj;
                                int depthCorrection = 0;
                                if (lradj.x < 0 && lradj.y < 0)
                                {
                                    key += "TL_D";
                                    order += 3;
                                    depthCorrection++;
                                }
                                else if (lradj.x < 0 && lradj.y > 0)
                                {
                                    key += "TR_D";
                                    order += 3;
                                    depthCorrection++;
                                }
                                else if (lradj.x > 0 && lradj.y < 0)
                                {
                                    key += "BL_U";
                                    order += 1;
                                }
                                else
                                {
                                    key += "BR_U";
                                    order += 1;
                                }
                                usedDiag = true;
                                // Later checks look at the cell that got the piece, so mypos
                                // follows it.
                                mypos = nearby;
                                if (GroundTiles[pos.x, pos.y] != null)
                                    CreateBorder("BORDER_", key, isOcean, GroundTiles[pos.x, pos.y].transform, nearby, rand, order, Depth + depthCorrection, true, isLava, isUndergroundOcean);
                            }
                        }

                        // After a diagonal, the cell that got it is checked for pairs of diagonals
                        // that together call for a corner piece.
                        if (usedDiag)
                        {
                            // Example: "DB" is spawned when the cell holds both "BR_D" and "BL_D".
                            if (cornerPairs == null)
                            {
                                cornerPairs = new Dictionary<string, string[]>();
                                cornerPairs.Add("DB", new string[] { "BR_D", "BL_D" });
                                cornerPairs.Add("DL", new string[] { "TL_D", "BL_U" });
                                cornerPairs.Add("DR", new string[] { "TR_D", "BR_U" });
                                cornerPairs.Add("DT", new string[] { "TR_D", "TL_D" });

                                cornerPairs.Add("UB", new string[] { "BR_U", "BL_U" });
                                cornerPairs.Add("UL", new string[] { "TL_U", "BL_D" });
                                cornerPairs.Add("UR", new string[] { "TR_U", "BR_D" });
                                cornerPairs.Add("UT", new string[] { "TR_U", "TL_U" });
                            }

                            // Each matched pair adds one corner name; all matched names are
                            // spawned below.
                            List<string> freeCorners = new List<string>();
                            foreach (var pair in cornerPairs)
                            {

                                int spawned = 0;
                                foreach (var oppo in pair.Value)
                                {
                                    // Matching is by substring of the existing object names. For
                                    // example, "Borders/BORDER_BR_D_BORDER_5_7" contains "BR_D".
                                    if (Borders[mypos.x, mypos.y] != null)
                                    {
                                        foreach (var spriteRenderer in Borders[mypos.x, mypos.y])
                                        {
                                            if (spriteRenderer.gameObject.name.Contains(oppo))
                                            {
                                                spawned++;
                                                break;
                                            }
                                        }
                                    }
                                }
                                // A corner is needed only when both diagonals of the pair are
                                // present.
                                if (spawned == 2)
                                {
                                    string cornerToSpawn = pair.Key;

                                    // "UT" becomes "UT_U" when the cells below-left and
                                    // below-right are higher and the cell below is level.
                                    if (cornerToSpawn == "UT")
                                    {
                                        var pos0 = mypos + Vector3Int.down + Vector3Int.left;
                                        var pos1 = mypos + Vector3Int.down + Vector3Int.right;
                                        var posRight = mypos + Vector3Int.down;
                                        if (Logic.IsOnMap(pos0) && Logic.IsOnMap(pos1))
                                        {
                                            int baseDepth = ActiveComponent.Model.CurrentData.HeightMap[mapLayer][mypos.x, mypos.y];
                                            if (ActiveComponent.Model.CurrentData.HeightMap[mapLayer][pos0.x, pos0.y] > baseDepth &&
                                                ActiveComponent.Model.CurrentData.HeightMap[mapLayer][pos1.x, pos1.y] > baseDepth &&
                                                ActiveComponent.Model.CurrentData.HeightMap[mapLayer][posRight.x, posRight.y] == baseDepth)
                                            {
                                                cornerToSpawn += "_U";
                                            }
                                        }
                                    }
                                    freeCorners.Add(cornerToSpawn);
                                }

                            }

                            // Order 6 × the higher of the two rows, +12, draws corners above the
                            // strips of both rows.
                            foreach (var item in freeCorners)
                            {
                                // The "CORNER_" prefix with ocean off selects names in the Hills
                                // folder, for example "Borders/Hills/CORNER_HILL_DB".
                                if (GroundTiles[pos.x, pos.y] != null)
                                    CreateBorder("CORNER_", item, isOcean, GroundTiles[pos.x, pos.y].transform, mypos, rand, 6 * Mathf.Max(mypos.y, tilePos.y) + 12, Depth, true, isLava, isUndergroundOcean);
                            }


                            // For a land cell, counts how many of its neighbors on the map are at
                            // height -1.
                            if (!ActiveComponent.Model.CurrentData.Bioms[mapLayer][mypos.x, mypos.y].Contains("OCEAN"))
                            {
                                // Only beneathsUnion decides what happens below.
                                int beneathsTiles = 0;
                                int beneathsUnion = 0;
                                int myDepth = ActiveComponent.Model.CurrentData.HeightMap[mapLayer][mypos.x, mypos.y];
                                for (int xt = -1; xt <= 1; ++xt)
                                    for (int yt = -1; yt <= 1; ++yt)
                                    {
                                        var vec = mypos + new Vector3Int(xt, yt, 0);
                                        if (vec != mypos && Logic.IsOnMap(vec))
                                        {
                                            beneathsTiles++;
                                            if (ActiveComponent.Model.CurrentData.HeightMap[mapLayer][vec.x, vec.y] == -1)
                                            {
                                                beneathsUnion++;
                                            }
                                        }
                                    }
                                // All eight neighbors lower: every border and corner naming this
                                // cell is removed under both tiles and replaced with one
                                // SURROUNDED piece. That piece then blocks later borders at the
                                // same cell through CreateBorder's check.
                                if (beneathsUnion == 8)
                                {

                                    // Children are copied into a list first, because destroying
                                    // objects while enumerating a transform changes its child
                                    // list.
                                    if (GroundTiles[pos.x, pos.y] != null)
                                        foreach (Transform child in GroundTiles[pos.x, pos.y].transform.Cast<Transform>().ToList())
                                        {
                                            if (child.name.Contains("CORNER_") || child.name.Contains("BORDER_"))
                                            {
                                                if (child.name.Contains(mypos.x.ToString() + "_" + mypos.y.ToString()))
                                                {
                                                    GameObject.DestroyImmediate(child.gameObject);
                                                }
                                            }
                                        }
                                    if (GroundTiles[mypos.x, mypos.y] != null)
                                        foreach (Transform child in GroundTiles[mypos.x, mypos.y].transform.Cast<Transform>().ToList())
                                        {
                                            if (child.name.Contains("CORNER_") || child.name.Contains("BORDER_"))
                                            {
                                                if (child.name.Contains(mypos.x.ToString() + "_" + mypos.y.ToString()))
                                                {
                                                    GameObject.DestroyImmediate(child.gameObject);
                                                }
                                            }
                                        }
                                    // The primary key is the cell's biome plus "_", for example
                                    // "GROUND_" gives a name ending "_HILL_SURROUNDED".
                                    if (GroundTiles[pos.x, pos.y] != null)
                                        CreateBorder(ActiveComponent.Model.CurrentData.Bioms[mapLayer][mypos.x, mypos.y] + "_", "SURROUNDED", isOcean, GroundTiles[pos.x, pos.y].transform, mypos, rand, 6 * Mathf.Max(mypos.y, tilePos.y) + 20, 0, true, isLava, isUndergroundOcean);
                                }
                                else if (beneathsUnion == 7)
                                {
                                    // Seven neighbors lower: each diagonal is tested for being at
                                    // or above this cell's height. The one that is not lower picks
                                    // the T-corner orientation.
                                    var dv00 = mypos + new Vector3Int(-1, 1, 0);
                                    bool U00 = ActiveComponent.Model.CurrentData.HeightMap[mapLayer][dv00.x, dv00.y] >= myDepth;

                                    var dv11 = mypos + new Vector3Int(1, 1, 0);
                                    bool U11 = ActiveComponent.Model.CurrentData.HeightMap[mapLayer][dv11.x, dv11.y] >= myDepth;

                                    var dv01 = mypos + new Vector3Int(-1, -1, 0);
                                    bool U01 = ActiveComponent.Model.CurrentData.HeightMap[mapLayer][dv01.x, dv01.y] >= myDepth;

                                    var dv10 = mypos + new Vector3Int(1, -1, 0);
                                    bool U10 = ActiveComponent.Model.CurrentData.HeightMap[mapLayer][dv10.x, dv10.y] >= myDepth;

                                    // Existing pieces naming this cell are cleared under both
                                    // tiles, then replaced with one T-corner.
                                    if (U01 || U00 || U10 || U11)
                                    {
                                        if (GroundTiles[pos.x, pos.y] != null)
                                            foreach (Transform child in GroundTiles[pos.x, pos.y].transform.Cast<Transform>().ToList())
                                            {
                                                if (child.name.Contains("CORNER_") || child.name.Contains("BORDER_"))
                                                {
                                                    if (child.name.Contains(mypos.x.ToString() + "_" + mypos.y.ToString()))
                                                    {
                                                        GameObject.DestroyImmediate(child.gameObject);
                                                    }
                                                }
                                            }
                                        if (GroundTiles[mypos.x, mypos.y] != null)
                                            foreach (Transform child in GroundTiles[mypos.x, mypos.y].transform.Cast<Transform>().ToList())
                                            {
                                                if (child.name.Contains("CORNER_") || child.name.Contains("BORDER_"))
                                                {
                                                    if (child.name.Contains(mypos.x.ToString() + "_" + mypos.y.ToString()))
                                                    {
                                                        GameObject.DestroyImmediate(child.gameObject);
                                                    }
                                                }
                                            }
                                        // Later tests win, so the priority is RB over LB over RT
                                        // over LT. For example, with U11 and U01 both true the
                                        // result is "LB".
                                        string cornerToSpawnFinal = "LT";
                                        if (U11)
                                            cornerToSpawnFinal = "RT";

                                        if (U01)
                                            cornerToSpawnFinal = "LB";

                                        if (U10)
                                            cornerToSpawnFinal = "RB";

                                        if (GroundTiles[pos.x, pos.y] != null)
                                            CreateBorder("TCORNER_", cornerToSpawnFinal, isOcean, GroundTiles[pos.x, pos.y].transform, mypos, rand, 6 * Mathf.Max(mypos.y, tilePos.y) + 20, Depth, true, isLava, isUndergroundOcean);
                                    }
                                }
                            }
                            else if (ActiveComponent.Model.CurrentData.Bioms[mapLayer][mypos.x, mypos.y].Contains("LAVA_OCEAN"))
                            {
                                // Lava cells use the opposite test: all eight neighbors above -1
                                // gives a SURROUNDED piece. Existing pieces are not cleared here.
                                int beneathsTiles = 0;
                                int beneathsUnion = 0;
                                int myDepth = ActiveComponent.Model.CurrentData.HeightMap[mapLayer][mypos.x, mypos.y];
                                for (int xt = -1; xt <= 1; ++xt)
                                    for (int yt = -1; yt <= 1; ++yt)
                                    {
                                        var vec = mypos + new Vector3Int(xt, yt, 0);
                                        if (vec != mypos && Logic.IsOnMap(vec))
                                        {
                                            beneathsTiles++;
                                            if (ActiveComponent.Model.CurrentData.HeightMap[mapLayer][vec.x, vec.y] > -1)
                                            {
                                                beneathsUnion++;
                                            }
                                        }
                                    }
                                // Eight of eight neighbors above -1 is needed; edge cells have
                                // fewer than eight neighbors on the map and never qualify.
                                if (beneathsUnion == 8)
                                {

                                    if (GroundTiles[pos.x, pos.y] != null)
                                        CreateBorder(ActiveComponent.Model.CurrentData.Bioms[mapLayer][mypos.x, mypos.y] + "_", "SURROUNDED", isOcean, GroundTiles[pos.x, pos.y].transform, mypos, rand, 6 * Mathf.Max(mypos.y, tilePos.y) + 20, 0, true, isLava, isUndergroundOcean);
                                }
                            }
                        }
                    }
                }
                else
                {
                    // The neighbor lies off the map: land cells get a map-edge sprite on that
                    // off-map cell. These sprites are not added to Borders, so only destroying the
                    // parent tile removes them.
                    if (!isOcean)
                    {
                        // x of -1 is the left edge. The branches below cover right (x at
                        // MapWidth), top (y at MapHeight) and the remaining bottom case.
                        if (nearby.x == -1)
                        {
                            if (GroundTiles[pos.x, pos.y] != null)
                            {
                                var special = GameObject.Instantiate(tileProt, Vector3.zero, Quaternion.identity, GroundTiles[pos.x, pos.y].transform);
                                var bt = special.GetComponent<SpriteRenderer>();
                                // Sprite number by edge: 2 left, 0 right, 3 top, 1 bottom.
                                bt.sprite = Logic.GetSprite("Map/Borders/MAP_BORDER_2");
                                bt.sortingLayerName = "GroundBorder" + 0.ToString();
                                // Order 6 × row + 20 draws the edge above all other pieces in that
                                // row.
                                bt.sortingOrder = 6 * Mathf.Max(pos.y, tilePos.y) + 20;
                                special.isStatic = true;
                                special.transform.position = Logic.GetWorldPosition(nearby);
                                if (bt.sprite != null)
                                {
                                    float scaleFactor = 64.0f / bt.sprite.rect.width;
                                    special.transform.localScale = Vector3.one * scaleFactor;
                                }
                            }
                        }
                        else if (nearby.x >= ActiveComponent.Model.CurrentData.MapWidth)
                        {
                            if (GroundTiles[pos.x, pos.y] != null)
                            {
                                var special = GameObject.Instantiate(tileProt, Vector3.zero, Quaternion.identity, GroundTiles[pos.x, pos.y].transform);
                                var bt = special.GetComponent<SpriteRenderer>();
                                bt.sprite = Logic.GetSprite("Map/Borders/MAP_BORDER_0");
                                bt.sortingLayerName = "GroundBorder" + 0.ToString();
                                bt.sortingOrder = 6 * Mathf.Max(pos.y, tilePos.y) + 20;
                                special.isStatic = true;
                                special.transform.position = Logic.GetWorldPosition(nearby);
                                if (bt.sprite != null)
                                {
                                    float scaleFactor = 64.0f / bt.sprite.rect.width;
                                    special.transform.localScale = Vector3.one * scaleFactor;
                                }
                            }
                        }
                        else if (nearby.y >= ActiveComponent.Model.CurrentData.MapHeight)
                        {
                            if (GroundTiles[pos.x, pos.y] != null)
                            {
                                var special = GameObject.Instantiate(tileProt, Vector3.zero, Quaternion.identity, GroundTiles[pos.x, pos.y].transform);
                                var bt = special.GetComponent<SpriteRenderer>();
                                bt.sprite = Logic.GetSprite("Map/Borders/MAP_BORDER_3");
                                bt.sortingLayerName = "GroundBorder" + 0.ToString();
                                bt.sortingOrder = 6 * Mathf.Max(pos.y, tilePos.y) + 20;
                                special.isStatic = true;
                                special.transform.position = Logic.GetWorldPosition(nearby);
                                if (bt.sprite != null)
                                {
                                    float scaleFactor = 64.0f / bt.sprite.rect.width;
                                    special.transform.localScale = Vector3.one * scaleFactor;
                                }
                            }
                        }
                        else if (nearby.y <= 0)
                        {
                            if (GroundTiles[pos.x, pos.y] != null)
                            {
                                var special = GameObject.Instantiate(tileProt, Vector3.zero, Quaternion.identity, GroundTiles[pos.x, pos.y].transform);
                                var bt = special.GetComponent<SpriteRenderer>();
                                bt.sprite = Logic.GetSprite("Map/Borders/MAP_BORDER_1");
                                bt.sortingLayerName = "GroundBorder" + 0.ToString();
                                bt.sortingOrder = 6 * Mathf.Max(pos.y, tilePos.y) + 20;
                                special.isStatic = true;
                                special.transform.position = Logic.GetWorldPosition(nearby);
                                if (bt.sprite != null)
                                {
                                    float scaleFactor = 64.0f / bt.sprite.rect.width;
                                    special.transform.localScale = Vector3.one * scaleFactor;
                                }
                            }
                        }
                    }
                }
                // Moves to the next direction; it stays in step with adj.
                counter++;
            }
        }
    }

    /// <summary>
    /// Instantiates one corner blend piece at a cell under the given parent, unless one with the
    /// same name already exists there. The name is the sprite key plus "CORN_" and the coordinates,
    /// so different biomes or orientations at one cell do not count as duplicates.
    /// </summary>
    private void CreateCornerObj(string spriteKey, Transform parent, Vector3Int pos, System.Random rand, int sortingOrder = 2, int depth = 0, string sortingLayerOverride = "")
    {

        // Same editor ruin-map exclusion as in CreateBorder.
        if (ActiveComponent.Model.IsEditor && ActiveComponent.Model.CurrentData.MapWidth == Logic.RuinSize)
            return;

        // Example: key "Borders/OCEAN_BL" at (4,6) gives "Borders/OCEAN_BLCORN_4_6".
        string spriteName = spriteKey + "CORN_" + pos.x.ToString() + "_" + pos.y.ToString();

        // Destroyed entries are pruned before comparing names, so pieces removed elsewhere can be
        // recreated.
        if (Corners[pos.x, pos.y] != null)
        {
            for (int i = 0; i < Corners[pos.x, pos.y].Count; i++)
            {
                if (Corners[pos.x, pos.y][i] == null)
                {
                    Corners[pos.x, pos.y].RemoveAt(i);
                    i--;
                    continue;
                }
            }
            foreach (var item in Corners[pos.x, pos.y])
            {

                if (item.name == spriteName)
                    return;

            }
        }

        // Depends on tileProt, which only the first SetTileState call loads.
        var tile = GameObject.Instantiate(tileProt, Vector3.zero, Quaternion.identity, parent);
        tile.name = spriteName;
        var bt = tile.GetComponent<SpriteRenderer>();
        bt.sprite = Logic.GetGroundSprite(spriteKey, 0, 1, rand, false);
        bt.sortingOrder = sortingOrder;
        // An explicit layer (used for wood-ocean pieces) replaces the depth-based layer.
        if (string.IsNullOrEmpty(sortingLayerOverride))
        {
            // Impassable pieces keep their depth, for example "CornerGround1". Other pieces are
            // capped at 0, so depth 1 becomes "CornerGround0" and -1 stays "CornerGround-1".
            if (spriteKey.Contains("IMPASSABLE"))
                bt.sortingLayerName = "CornerGround" + depth.ToString();
            else
                bt.sortingLayerName = "CornerGround" + Mathf.Min(depth, 0).ToString();

        }
        else
        {
            bt.sortingLayerName = sortingLayerOverride;
        }

        // Same 64-pixel normalization as for borders.
        var scaleFactor = 64.0f / bt.sprite.rect.width;
        bt.transform.localScale = Vector3.one * scaleFactor;

        tile.isStatic = true;
        tile.transform.position = Logic.GetWorldPosition(pos);
        // Registered so UpdateTilesBiom can destroy it and later calls can find it as a duplicate.
        if (Corners[pos.x, pos.y] == null)
        {
            Corners[pos.x, pos.y] = new List<GameObject>();
        }
        Corners[pos.x, pos.y].Add(tile);
    }
    /// <summary>
    /// For one merged block, pos (origin x, y, size z), checks each of its four corner cells. It
    /// blends in a targetBiom corner sprite when the two side neighbors outside that corner
    /// qualify. acceptableBioms limits which biomes the sides may be. illegalDiags, when not null,
    /// also requires the opposite diagonal cell to be on the map and not in the list. depth sets
    /// the sorting layer of the bottom corners only.
    /// </summary>
    private void SpawnCorners(string targetBiom, Vector3Int pos, Vector3Int tilePos, System.Random rand, List<string> acceptableBioms = null, List<string> illegalDiags = null, bool ignoreHeightDiff = false, int depth = -1, bool ignoreConvertTiles = false, bool spawnWoodOceanDiags = false)
    {
        // Names of the sprites
        string[] spriteNames = new[] { "BL", "BR", "TR", "TL" };



        // In pos, z is the block size, not the layer; the layer comes from tilePos.z.
        int x = pos.x;
        int y = pos.y;
        int size = pos.z;

        // With no list, both sides must be exactly targetBiom.
        if (acceptableBioms == null)
        {
            acceptableBioms = new List<string>();
            acceptableBioms.Add(targetBiom);
        }

        // Calculate corner positions
        var corners = new Vector3Int[]
        {
            new Vector3Int(x, y,tilePos.z),
            new Vector3Int(x + size - 1, y,tilePos.z),
            new Vector3Int(x + size - 1, y + size - 1,tilePos.z),
            new Vector3Int(x, y + size - 1,tilePos.z)
        };

        // Offsets to check diagonally adjacent tiles
        int[] dx = new int[] { -1, +1, +1, -1 };
        // Index i pairs a corner cell with its outward step and sprite suffix. For pos (4,6,2), BL
        // is (4,6) and its sides are (3,6) and (4,5).
        int[] dy = new int[] { -1, -1, +1, +1 };

        Vector3Int corner = Vector3Int.zero;
        int x1 = 0;
        int y1 = 0;
        int z1 = 0;
        // Loop through each corner
        for (int i = 0; i < 4; i++)
        {
            corner = corners[i];
            x1 = corner.x;
            y1 = corner.y;
            // A corner is skipped when either side neighbor is off the map. It is also skipped
            // when ignoreHeightDiff is off, the sides differ in height, one side is at 1, neither
            // is at -1, and the corner cell is exactly IMPASSABLE.
            z1 = corner.z;
            // Validate diagonal positions do not go beyond the map boundaries
            if (!Logic.IsOnMap(x1 + dx[i], y1, -1) || !Logic.IsOnMap(x1, y1 + dy[i], -1))
                continue; // Skip this corner if outside valid bounds

            // Check adjacent tiles along both axes
            if (ignoreHeightDiff ||
                ActiveComponent.Model.CurrentData.HeightMap[z1][x1, y1 + dy[i]] == ActiveComponent.Model.CurrentData.HeightMap[z1][x1 + dx[i], y1] ||
                !((ActiveComponent.Model.CurrentData.HeightMap[z1][x1, y1 + dy[i]] == 1 || ActiveComponent.Model.CurrentData.HeightMap[z1][x1 + dx[i], y1] == 1) &&
                (ActiveComponent.Model.CurrentData.HeightMap[z1][x1 + dx[i], y1] != -1 && ActiveComponent.Model.CurrentData.HeightMap[z1][x1, y1 + dy[i]] != -1 && ActiveComponent.Model.CurrentData.Bioms[z1][x1, y1] == Biom.IMPASSABLE)))
            {
                // biom1 is the vertical side neighbor and biom2 the horizontal one.
                string diagonalBiom1 = ActiveComponent.Model.CurrentData.Bioms[z1][x1, y1 + dy[i]];
                string diagonalBiom2 = ActiveComponent.Model.CurrentData.Bioms[z1][x1 + dx[i], y1];
                // Wood-ocean corners are allowed when both sides contain WOOD_OCEAN, or when one
                // does and the other is not any kind of ocean. This bypasses the acceptable list.
                bool allowMixedWoodOcean = false;
                if ((diagonalBiom1.Contains("WOOD_OCEAN") && diagonalBiom2.Contains("WOOD_OCEAN")) || (diagonalBiom1.Contains("WOOD_OCEAN") && !diagonalBiom2.Contains("OCEAN")) || (diagonalBiom2.Contains("WOOD_OCEAN") && !diagonalBiom1.Contains("OCEAN")))
                {
                    allowMixedWoodOcean = true;
                }

                // If both adjacent tiles are of target biome, spawn corner based on them
                if (allowMixedWoodOcean || (acceptableBioms.Contains(diagonalBiom2)
                        && acceptableBioms.Contains(diagonalBiom1) &&
                        (diagonalBiom2 == targetBiom || diagonalBiom1 == targetBiom)))
                {
                    // Reached for wood-ocean mixing, or when both sides are acceptable and at
                    // least one is exactly targetBiom.
                    var cornerBiom = targetBiom;
                    if (allowMixedWoodOcean)
                    {
                        // Either side equal to Biom.WOOD_OCEAN selects that sprite; otherwise the
                        // lava wood variant is used.
                        if (diagonalBiom1 == Biom.WOOD_OCEAN || diagonalBiom2 == Biom.WOOD_OCEAN)
                            cornerBiom = Biom.WOOD_OCEAN;
                        else
                            cornerBiom = Biom.WOOD_OCEAN_LAVA;
                    }
                    if (!allowMixedWoodOcean)
                    {
                        // Unless ignoreConvertTiles is set, the two sides' convert prefixes must
                        // match or the corner is skipped.
                        if (!ignoreConvertTiles)
                        {
                            // A shared non-empty prefix swaps the sprite to the Arctic value of
                            // the terraforming entry whose Id is targetBiom, when that value is
                            // set.
                            var diagonalBiomC1 = ActiveComponent.Model.CurrentData.BiomConvertPrefix[z1][x1, y1 + dy[i]];
                            var diagonalBiomC2 = ActiveComponent.Model.CurrentData.BiomConvertPrefix[z1][x1 + dx[i], y1];
                            if (diagonalBiomC1 == diagonalBiomC2 && !string.IsNullOrEmpty(diagonalBiomC2))
                            {
                                var targ = ActiveComponent.StaticData.Terraformings.Find(tf => tf.Id == targetBiom);
                                if (targ != null)
                                {
                                    string newBiom = targ.Arctic;
                                    if (!string.IsNullOrEmpty(newBiom))
                                        cornerBiom = newBiom;
                                }
                            }
                            // Mismatched prefixes are skipped, so blends never cross between
                            // converted and unconverted areas.
                            if (diagonalBiomC1 != diagonalBiomC2)
                                continue;
                        }
                        // An impassable side turns the piece into an IMPASSABLE corner with depth
                        // 1. depth is the parameter itself, so the change also applies to the
                        // corners this call handles after this one.
                        if (diagonalBiom1.Contains(Biom.IMPASSABLE) || diagonalBiom2.Contains(Biom.IMPASSABLE))
                        {
                            cornerBiom = Biom.IMPASSABLE;
                            depth = 1;
                        }
                    }
                    // With an illegal list, the opposite diagonal decides. An off-map diagonal
                    // spawns nothing.
                    if (!allowMixedWoodOcean && illegalDiags != null)
                    {
                        if (Logic.IsOnMap(x1 + dx[i], y1 + dy[i], -1))
                        {
                            var opposit = ActiveComponent.Model.CurrentData.Bioms[z1][x1 + dx[i], y1 + dy[i]];
                            // Three mutually different ocean biomes meet here, so no single blend
                            // fits and the corner is skipped.
                            if (diagonalBiom2 != opposit && diagonalBiom1 != opposit && diagonalBiom2 != diagonalBiom1 && diagonalBiom2.Contains("OCEAN") && diagonalBiom1.Contains("OCEAN") && opposit.Contains("OCEAN"))
                                continue;
                            // Skipped when the three biomes all differ, biom1 and the diagonal
                            // contain GROUND, and biom2 does not.
                            if (diagonalBiom2 != opposit && diagonalBiom1 != opposit && diagonalBiom2 != diagonalBiom1 && !diagonalBiom2.Contains("GROUND") && diagonalBiom1.Contains("GROUND") && opposit.Contains("GROUND"))
                                continue;
                            else
                            if (!illegalDiags.Contains(opposit) || (targetBiom == Biom.IMPASSABLE && ActiveComponent.Model.CurrentData.HeightMap[z1][x1 + dx[i], y1 + dy[i]] != ActiveComponent.Model.CurrentData.HeightMap[z1][x1, y1]))
                            {
                                // Spawned when the diagonal is not illegal. IMPASSABLE blends are
                                // also spawned across a height step between the diagonal and the
                                // corner cell. Bottom corners ("B" in the suffix) take depth; top
                                // corners use -1.
                                if (GroundTiles[pos.x, pos.y] != null)
                                    CreateCornerObj("Borders/" + cornerBiom + "_" + spriteNames[i], GroundTiles[pos.x, pos.y].transform, corner, rand, 2, spriteNames[i].Contains("B") ? depth : -1, cornerBiom.Contains(Biom.WOOD_OCEAN) ? "WoodOcean" : string.Empty);
                            }
                        }
                    }
                    else
                    {
                        // Without an illegal list, or for wood ocean, the corner is spawned
                        // without looking at the diagonal.
                        if (GroundTiles[pos.x, pos.y] != null)
                            CreateCornerObj("Borders/" + cornerBiom + "_" + spriteNames[i], GroundTiles[pos.x, pos.y].transform, corner, rand, 2, spriteNames[i].Contains("B") ? depth : -1, cornerBiom.Contains(Biom.WOOD_OCEAN) ? "WoodOcean" : string.Empty);

                    }
                }
                else if (!ActiveComponent.Model.CurrentData.Bioms[z1][x1, y1].Contains("OCEAN"))
                {
                    // Fallback for land corner cells: when the sides are two oceans and at least
                    // one is wood, a wood-ocean edge piece is drawn on its own layer at order
                    // 10000.
                    if (diagonalBiom2.Contains("WOOD") || diagonalBiom1.Contains("WOOD"))
                    {
                        if (diagonalBiom2.Contains("OCEAN") && diagonalBiom1.Contains("OCEAN"))
                        {
                            if (diagonalBiom2.Contains("WOOD_OCEAN_LAVA") || diagonalBiom1.Contains("WOOD_OCEAN_LAVA"))
                            {
                                // A lava wood side takes precedence over plain wood.
                                if (GroundTiles[pos.x, pos.y] != null)
                                    CreateCornerObj("Borders/" + "WOOD_OCEAN_LAVA" + "_" + spriteNames[i], GroundTiles[pos.x, pos.y].transform, corner, rand, 10000, depth, "WoodOcean");

                            }
                            else
                            {
                                if (GroundTiles[pos.x, pos.y] != null)
                                    CreateCornerObj("Borders/" + "WOOD_OCEAN" + "_" + spriteNames[i], GroundTiles[pos.x, pos.y].transform, corner, rand, 10000, depth, "WoodOcean");

                            }
                        }
                    }
                }
                // With spawnWoodOceanDiags set, a wood-ocean cell on the opposite diagonal adds
                // its corner as well. The name check in CreateCornerObj stops a second copy when
                // an earlier path already made it.
                if (spawnWoodOceanDiags && Logic.IsOnMap(x1 + dx[i], y1 + dy[i], -1))
                {
                    var check = ActiveComponent.Model.CurrentData.Bioms[z1][x1 + dx[i], y1 + dy[i]];
                    if (check == Biom.WOOD_OCEAN)
                    {
                        if (GroundTiles[pos.x, pos.y] != null)
                            CreateCornerObj("Borders/" + "WOOD_OCEAN" + "_" + spriteNames[i], GroundTiles[pos.x, pos.y].transform, corner, rand, 10000, depth, "WoodOcean");

                    }
                    else if (check == Biom.WOOD_OCEAN_LAVA)
                    {
                        if (GroundTiles[pos.x, pos.y] != null)
                            CreateCornerObj("Borders/" + "WOOD_OCEAN_LAVA" + "_" + spriteNames[i], GroundTiles[pos.x, pos.y].transform, corner, rand, 10000, depth, "WoodOcean");

                    }
                }

            }
        }
    }

    private void CreateCorners(string biom, Vector3Int pos, Vector3Int tilePos, System.Random rand, bool forced = false)
    {
        // The tile's height is passed as depth for land-to-land blends, so bottom corners land on
        // that height's CornerGround layer (impassable ones keep it, others are capped at 0).
        int heightMap = ActiveComponent.Model.CurrentData.HeightMap[tilePos.z][tilePos.x, tilePos.y];

        // Picks which neighbor biomes may blend into a tile by the tile's own biome. Layer 0
        // covers surface biomes and any other layer the underground ones. Within each branch, the
        // lists are named by their use here. By position, the first list goes to acceptableBioms
        // and the second to illegalDiags.
        if (tilePos.z == 0)
        {
            // Ground blends into other land types first, then into the six oceans, then into
            // impassable terrain.
            if (biom == Biom.GROUND)
            {
                // toAvoid is still empty for the first four calls. They pass it as a non-null
                // illegal list, so those corners need the diagonal on the map and not blocked by
                // the two mixed-biome skips.
                List<string> toAvoid = new List<string>();
                List<string> illegalDiags = new List<string>();
                // spawnWoodOceanDiags is set only on the first call of the branch. The other calls
                // would add the same names, which CreateCornerObj would skip.
                SpawnCorners(Biom.RICH_GROUND, pos, tilePos, rand, null, toAvoid, false, heightMap, false, true);
                SpawnCorners(Biom.ARCTIC_GROUND, pos, tilePos, rand, null, toAvoid, false, heightMap);
                SpawnCorners(Biom.DESERT_GROUND, pos, tilePos, rand, null, toAvoid, false, heightMap);
                SpawnCorners(Biom.DESERT_RICH_GROUND, pos, tilePos, rand, null, toAvoid, false, heightMap);
                illegalDiags.Clear();
                illegalDiags.Add(Biom.OCEAN);
                illegalDiags.Add(Biom.RICH_OCEAN);
                illegalDiags.Add(Biom.ARCTIC_OCEAN);
                illegalDiags.Add(Biom.ARCTIC_RICH_OCEAN);
                illegalDiags.Add(Biom.DESERT_RICH_OCEAN);
                illegalDiags.Add(Biom.DESERT_OCEAN);
                toAvoid.Add(Biom.IMPASSABLE);
                toAvoid.Add(Biom.GROUND);
                toAvoid.Add(Biom.RICH_GROUND);
                toAvoid.Add(Biom.ARCTIC_GROUND);
                toAvoid.Add(Biom.DESERT_GROUND);
                toAvoid.Add(Biom.DESERT_RICH_GROUND);
                // Ocean corners: both sides must be one of the six oceans, the diagonal must not
                // be land or impassable, and convert prefixes are ignored.
                SpawnCorners(Biom.ARCTIC_RICH_OCEAN, pos, tilePos, rand, illegalDiags, toAvoid, false, -1, true);
                SpawnCorners(Biom.ARCTIC_OCEAN, pos, tilePos, rand, illegalDiags, toAvoid, false, -1, true);
                SpawnCorners(Biom.OCEAN, pos, tilePos, rand, illegalDiags, toAvoid, false, -1, true);
                SpawnCorners(Biom.RICH_OCEAN, pos, tilePos, rand, illegalDiags, toAvoid, false, -1, true);
                SpawnCorners(Biom.DESERT_OCEAN, pos, tilePos, rand, illegalDiags, toAvoid, false, -1, true);
                SpawnCorners(Biom.DESERT_RICH_OCEAN, pos, tilePos, rand, illegalDiags, toAvoid, false, -1, true);
                toAvoid.Clear();
                toAvoid.Add(Biom.GROUND);
                toAvoid.Add(Biom.RICH_GROUND);
                toAvoid.Add(Biom.ARCTIC_GROUND);
                toAvoid.Add(Biom.DESERT_GROUND);
                toAvoid.Add(Biom.DESERT_RICH_GROUND);
                // Impassable corners ignore height differences and use depth 1. With no acceptable
                // list, both sides must be impassable.
                SpawnCorners(Biom.IMPASSABLE, pos, tilePos, rand, null, toAvoid, true, 1);


            }
            else if (biom == Biom.RICH_GROUND)
            {
                // Same pattern as plain ground, with plain ground as one of the blending
                // neighbors.
                List<string> visited = new List<string>();
                visited.Add(Biom.RICH_GROUND);
                SpawnCorners(Biom.GROUND, pos, tilePos, rand, null, visited, false, heightMap, false, true);
                SpawnCorners(Biom.ARCTIC_GROUND, pos, tilePos, rand, null, visited, false, heightMap);
                SpawnCorners(Biom.DESERT_GROUND, pos, tilePos, rand, null, null, false, heightMap);
                SpawnCorners(Biom.DESERT_RICH_GROUND, pos, tilePos, rand, null, null, false, heightMap);
                visited.Clear();
                List<string> illegalDiags = new List<string>();
                illegalDiags.Add(Biom.OCEAN);
                illegalDiags.Add(Biom.RICH_OCEAN);
                illegalDiags.Add(Biom.ARCTIC_OCEAN);
                illegalDiags.Add(Biom.ARCTIC_RICH_OCEAN);
                illegalDiags.Add(Biom.DESERT_OCEAN);
                illegalDiags.Add(Biom.DESERT_RICH_OCEAN);
                visited.Add(Biom.IMPASSABLE);
                visited.Add(Biom.GROUND);
                visited.Add(Biom.RICH_GROUND);
                visited.Add(Biom.ARCTIC_GROUND);
                visited.Add(Biom.DESERT_GROUND);
                visited.Add(Biom.DESERT_RICH_GROUND);
                SpawnCorners(Biom.ARCTIC_RICH_OCEAN, pos, tilePos, rand, illegalDiags, visited, false, -1, true);
                SpawnCorners(Biom.ARCTIC_OCEAN, pos, tilePos, rand, illegalDiags, visited, false, -1, true);
                SpawnCorners(Biom.OCEAN, pos, tilePos, rand, illegalDiags, visited, false, -1, true);
                SpawnCorners(Biom.RICH_OCEAN, pos, tilePos, rand, illegalDiags, visited, false, -1, true);
                SpawnCorners(Biom.DESERT_OCEAN, pos, tilePos, rand, illegalDiags, visited, false, -1, true);
                SpawnCorners(Biom.DESERT_RICH_OCEAN, pos, tilePos, rand, illegalDiags, visited, false, -1, true);
                visited.Clear();
                visited.Add(Biom.GROUND);
                visited.Add(Biom.RICH_GROUND);
                visited.Add(Biom.ARCTIC_GROUND);
                visited.Add(Biom.DESERT_GROUND);
                visited.Add(Biom.DESERT_RICH_GROUND);
                SpawnCorners(Biom.IMPASSABLE, pos, tilePos, rand, null, visited, true, 1);
            }
            else if (biom == Biom.OCEAN)
            {
                // Ocean tiles blend from their ocean variants, then from land at depth 0 ignoring
                // height, then from impassable terrain.
                List<string> visited = new List<string>();
                visited.Add(Biom.IMPASSABLE);
                visited.Add(Biom.GROUND);
                visited.Add(Biom.RICH_GROUND);
                visited.Add(Biom.ARCTIC_GROUND);
                List<string> illegalDiags = new List<string>();
                illegalDiags.Add(Biom.RICH_OCEAN);
                illegalDiags.Add(Biom.IMPASSABLE);
                illegalDiags.Add(Biom.GROUND);
                illegalDiags.Add(Biom.RICH_GROUND);
                illegalDiags.Add(Biom.ARCTIC_GROUND);
                // Here the first list is passed as acceptableBioms, so rich-ocean corners need
                // rich-ocean or land sides.
                SpawnCorners(Biom.RICH_OCEAN, pos, tilePos, rand, illegalDiags, visited, false, -1);
                illegalDiags.Clear();
                illegalDiags.Add(Biom.ARCTIC_OCEAN);
                illegalDiags.Add(Biom.ARCTIC_GROUND);
                illegalDiags.Add(Biom.ARCTIC_RICH_OCEAN);
                illegalDiags.Add(Biom.IMPASSABLE);
                SpawnCorners(Biom.ARCTIC_OCEAN, pos, tilePos, rand, illegalDiags, null, false, -1);
                SpawnCorners(Biom.ARCTIC_RICH_OCEAN, pos, tilePos, rand, illegalDiags, null, false, -1);
                illegalDiags.Clear();
                illegalDiags.Add(Biom.DESERT_OCEAN);
                illegalDiags.Add(Biom.DESERT_GROUND);
                illegalDiags.Add(Biom.DESERT_RICH_GROUND);
                illegalDiags.Add(Biom.DESERT_RICH_OCEAN);
                illegalDiags.Add(Biom.IMPASSABLE);
                SpawnCorners(Biom.DESERT_OCEAN, pos, tilePos, rand, illegalDiags, null, false, -1);
                SpawnCorners(Biom.DESERT_RICH_OCEAN, pos, tilePos, rand, illegalDiags, null, false, -1);
                illegalDiags.Clear();
                illegalDiags.Add(Biom.IMPASSABLE);
                illegalDiags.Add(Biom.GROUND);
                illegalDiags.Add(Biom.RICH_GROUND);
                illegalDiags.Add(Biom.ARCTIC_GROUND);
                illegalDiags.Add(Biom.DESERT_GROUND);
                illegalDiags.Add(Biom.DESERT_RICH_GROUND);
                // Land-onto-ocean corners ignore height and convert prefixes and sit on layer 0.
                SpawnCorners(Biom.RICH_GROUND, pos, tilePos, rand, illegalDiags, null, true, 0, true);
                SpawnCorners(Biom.GROUND, pos, tilePos, rand, illegalDiags, null, true, 0, true);
                SpawnCorners(Biom.ARCTIC_GROUND, pos, tilePos, rand, illegalDiags, null, true, 0, true);
                SpawnCorners(Biom.DESERT_RICH_GROUND, pos, tilePos, rand, illegalDiags, null, true, 0, true);
                SpawnCorners(Biom.DESERT_GROUND, pos, tilePos, rand, illegalDiags, null, true, 0, true);
                visited.Clear();
                // The illegal-biome list built for land is reused as the accept list, and the now
                // empty list as the illegal list.
                SpawnCorners(Biom.IMPASSABLE, pos, tilePos, rand, illegalDiags, visited, false, 1);

            }
            else if (biom == Biom.RICH_OCEAN)
            {
                // Rich ocean blends from the other oceans, then land, then impassable terrain.
                List<string> illegalDiags = new List<string>();
                List<string> visited = new List<string>();
                visited.Add(Biom.OCEAN);
                visited.Add(Biom.IMPASSABLE);
                visited.Add(Biom.GROUND);
                visited.Add(Biom.RICH_GROUND);
                illegalDiags.Add(Biom.RICH_OCEAN);
                illegalDiags.Add(Biom.GROUND);
                illegalDiags.Add(Biom.RICH_GROUND);
                // Plain-ocean corners on a rich-ocean tile need sides among ocean, impassable,
                // ground or rich ground.
                SpawnCorners(Biom.OCEAN, pos, tilePos, rand, visited, illegalDiags, false, -1);
                illegalDiags.Clear();
                illegalDiags.Add(Biom.RICH_OCEAN);
                visited.Clear();
                visited.Add(Biom.ARCTIC_OCEAN);
                visited.Add(Biom.ARCTIC_GROUND);
                visited.Add(Biom.ARCTIC_RICH_OCEAN);
                visited.Add(Biom.IMPASSABLE);
                SpawnCorners(Biom.ARCTIC_OCEAN, pos, tilePos, rand, visited, illegalDiags, false, -1);
                SpawnCorners(Biom.ARCTIC_RICH_OCEAN, pos, tilePos, rand, visited, illegalDiags, false, -1);
                visited.Clear();
                visited.Add(Biom.DESERT_OCEAN);
                visited.Add(Biom.DESERT_GROUND);
                visited.Add(Biom.DESERT_RICH_GROUND);
                visited.Add(Biom.DESERT_RICH_OCEAN);
                visited.Add(Biom.IMPASSABLE);
                SpawnCorners(Biom.DESERT_OCEAN, pos, tilePos, rand, visited, null, false, -1);
                SpawnCorners(Biom.DESERT_RICH_OCEAN, pos, tilePos, rand, visited, null, false, -1);
                visited.Clear();
                visited.Add(Biom.IMPASSABLE);
                visited.Add(Biom.GROUND);
                visited.Add(Biom.RICH_GROUND);
                visited.Add(Biom.ARCTIC_GROUND);
                visited.Add(Biom.DESERT_GROUND);
                visited.Add(Biom.DESERT_RICH_GROUND);
                SpawnCorners(Biom.RICH_GROUND, pos, tilePos, rand, visited, null, true, 0, true);
                SpawnCorners(Biom.GROUND, pos, tilePos, rand, visited, null, true, 0, true);
                SpawnCorners(Biom.ARCTIC_GROUND, pos, tilePos, rand, visited, null, true, 0, true);
                SpawnCorners(Biom.DESERT_GROUND, pos, tilePos, rand, visited, null, true, 0, true);
                SpawnCorners(Biom.DESERT_RICH_GROUND, pos, tilePos, rand, visited, null, true, 0, true);
                illegalDiags.Clear();
                SpawnCorners(Biom.IMPASSABLE, pos, tilePos, rand, visited, illegalDiags, false, 1);
            }
            else if (biom == Biom.ARCTIC_OCEAN)
            {
                // Arctic ocean mirrors rich ocean, with the arctic variants kept out of the
                // diagonal.
                List<string> illegalDiags = new List<string>();
                List<string> visited = new List<string>();
                visited.Add(Biom.OCEAN);
                visited.Add(Biom.RICH_OCEAN);
                visited.Add(Biom.ARCTIC_RICH_OCEAN);
                illegalDiags.Add(Biom.ARCTIC_OCEAN);
                illegalDiags.Add(Biom.IMPASSABLE);
                illegalDiags.Add(Biom.GROUND);
                illegalDiags.Add(Biom.RICH_GROUND);
                illegalDiags.Add(Biom.ARCTIC_GROUND);

                SpawnCorners(Biom.OCEAN, pos, tilePos, rand, visited, illegalDiags, false, -1);
                SpawnCorners(Biom.RICH_OCEAN, pos, tilePos, rand, visited, illegalDiags, false, -1);
                SpawnCorners(Biom.ARCTIC_RICH_OCEAN, pos, tilePos, rand, visited, illegalDiags, false, -1);
                visited.Clear();
                visited.Add(Biom.IMPASSABLE);
                visited.Add(Biom.GROUND);
                visited.Add(Biom.RICH_GROUND);
                visited.Add(Biom.ARCTIC_GROUND);
                SpawnCorners(Biom.RICH_GROUND, pos, tilePos, rand, visited, null, true, 0, true);
                SpawnCorners(Biom.GROUND, pos, tilePos, rand, visited, null, true, 0, true);
                SpawnCorners(Biom.ARCTIC_GROUND, pos, tilePos, rand, visited, null, true, 0, true);
                illegalDiags.Clear();
                SpawnCorners(Biom.IMPASSABLE, pos, tilePos, rand, visited, illegalDiags, false, 1);
            }
            else if (biom == Biom.DESERT_OCEAN)
            {
                // Desert ocean follows the same scheme, with desert land kept out of the diagonal.
                List<string> illegalDiags = new List<string>();
                List<string> visited = new List<string>();
                visited.Add(Biom.OCEAN);
                visited.Add(Biom.RICH_OCEAN);
                visited.Add(Biom.DESERT_RICH_OCEAN);
                illegalDiags.Add(Biom.DESERT_OCEAN);
                illegalDiags.Add(Biom.IMPASSABLE);
                illegalDiags.Add(Biom.GROUND);
                illegalDiags.Add(Biom.RICH_GROUND);
                illegalDiags.Add(Biom.DESERT_GROUND);
                illegalDiags.Add(Biom.DESERT_RICH_GROUND);

                SpawnCorners(Biom.OCEAN, pos, tilePos, rand, visited, illegalDiags, false, -1);
                SpawnCorners(Biom.RICH_OCEAN, pos, tilePos, rand, visited, illegalDiags, false, -1);
                SpawnCorners(Biom.DESERT_RICH_OCEAN, pos, tilePos, rand, visited, illegalDiags, false, -1);
                visited.Clear();
                visited.Add(Biom.IMPASSABLE);
                visited.Add(Biom.GROUND);
                visited.Add(Biom.RICH_GROUND);
                visited.Add(Biom.DESERT_GROUND);
                visited.Add(Biom.DESERT_RICH_GROUND);
                SpawnCorners(Biom.RICH_GROUND, pos, tilePos, rand, visited, null, true, 0, true);
                SpawnCorners(Biom.GROUND, pos, tilePos, rand, visited, null, true, 0, true);
                SpawnCorners(Biom.DESERT_GROUND, pos, tilePos, rand, visited, null, true, 0, true);
                SpawnCorners(Biom.DESERT_RICH_GROUND, pos, tilePos, rand, visited, null, true, 0, true);
                illegalDiags.Clear();
                SpawnCorners(Biom.IMPASSABLE, pos, tilePos, rand, visited, illegalDiags, false, 1);
            }
            else if (biom == Biom.ARCTIC_RICH_OCEAN)
            {
                // Arctic rich ocean blends from the other oceans, then from land, then from
                // impassable terrain.
                List<string> illegalDiags = new List<string>();
                List<string> visited = new List<string>();
                visited.Add(Biom.OCEAN);
                visited.Add(Biom.RICH_OCEAN);
                visited.Add(Biom.ARCTIC_OCEAN);
                illegalDiags.Add(Biom.ARCTIC_RICH_OCEAN);
                illegalDiags.Add(Biom.ARCTIC_GROUND);
                SpawnCorners(Biom.OCEAN, pos, tilePos, rand, visited, illegalDiags, false, -1);
                SpawnCorners(Biom.RICH_OCEAN, pos, tilePos, rand, visited, illegalDiags, false, -1);
                SpawnCorners(Biom.ARCTIC_OCEAN, pos, tilePos, rand, visited, illegalDiags, false, -1);
                visited.Clear();
                visited.Add(Biom.IMPASSABLE);
                visited.Add(Biom.GROUND);
                visited.Add(Biom.RICH_GROUND);
                visited.Add(Biom.ARCTIC_GROUND);
                SpawnCorners(Biom.RICH_GROUND, pos, tilePos, rand, visited, null, true, 0, true);
                SpawnCorners(Biom.GROUND, pos, tilePos, rand, visited, null, true, 0, true);
                SpawnCorners(Biom.ARCTIC_GROUND, pos, tilePos, rand, visited, null, true, 0, true);
                illegalDiags.Clear();
                SpawnCorners(Biom.IMPASSABLE, pos, tilePos, rand, visited, illegalDiags, false, 1);
            }
            else if (biom == Biom.DESERT_RICH_OCEAN)
            {
                // Desert rich ocean, same scheme with desert biomes.
                List<string> illegalDiags = new List<string>();
                List<string> visited = new List<string>();
                visited.Add(Biom.OCEAN);
                visited.Add(Biom.RICH_OCEAN);
                visited.Add(Biom.DESERT_OCEAN);
                illegalDiags.Add(Biom.DESERT_RICH_OCEAN);
                illegalDiags.Add(Biom.DESERT_GROUND);
                illegalDiags.Add(Biom.DESERT_RICH_GROUND);
                SpawnCorners(Biom.OCEAN, pos, tilePos, rand, visited, illegalDiags, false, -1);
                SpawnCorners(Biom.RICH_OCEAN, pos, tilePos, rand, visited, illegalDiags, false, -1);
                SpawnCorners(Biom.DESERT_OCEAN, pos, tilePos, rand, visited, illegalDiags, false, -1);
                visited.Clear();
                visited.Add(Biom.IMPASSABLE);
                visited.Add(Biom.GROUND);
                visited.Add(Biom.RICH_GROUND);
                visited.Add(Biom.DESERT_GROUND);
                visited.Add(Biom.DESERT_RICH_GROUND);
                SpawnCorners(Biom.RICH_GROUND, pos, tilePos, rand, visited, null, true, 0, true);
                SpawnCorners(Biom.GROUND, pos, tilePos, rand, visited, null, true, 0, true);
                SpawnCorners(Biom.DESERT_GROUND, pos, tilePos, rand, visited, null, true, 0, true);
                SpawnCorners(Biom.DESERT_RICH_GROUND, pos, tilePos, rand, visited, null, true, 0, true);
                illegalDiags.Clear();
                SpawnCorners(Biom.IMPASSABLE, pos, tilePos, rand, visited, illegalDiags, false, 1);
            }
            else if (biom == Biom.ARCTIC_GROUND)
            {
                // Arctic land blends into ground and rich ground, then into the non-desert oceans,
                // then into impassable terrain.
                List<string> visited = new List<string>();
                visited.Add(Biom.ARCTIC_GROUND);
                SpawnCorners(Biom.GROUND, pos, tilePos, rand, null, visited, false, heightMap, false, true);
                SpawnCorners(Biom.RICH_GROUND, pos, tilePos, rand, null, visited, false, heightMap); visited.Clear();
                List<string> illegalDiags = new List<string>();
                illegalDiags.Add(Biom.OCEAN);
                illegalDiags.Add(Biom.RICH_OCEAN);
                illegalDiags.Add(Biom.ARCTIC_OCEAN);
                illegalDiags.Add(Biom.ARCTIC_RICH_OCEAN);
                visited.Add(Biom.IMPASSABLE);
                visited.Add(Biom.GROUND);
                visited.Add(Biom.RICH_GROUND);
                visited.Add(Biom.ARCTIC_GROUND);
                SpawnCorners(Biom.ARCTIC_RICH_OCEAN, pos, tilePos, rand, illegalDiags, visited, false, -1, true);
                SpawnCorners(Biom.ARCTIC_OCEAN, pos, tilePos, rand, illegalDiags, visited, false, -1, true);
                SpawnCorners(Biom.OCEAN, pos, tilePos, rand, illegalDiags, visited, false, -1, true);
                SpawnCorners(Biom.RICH_OCEAN, pos, tilePos, rand, illegalDiags, visited, false, -1, true);
                visited.Clear();
                visited.Add(Biom.GROUND);
                visited.Add(Biom.RICH_GROUND);
                visited.Add(Biom.ARCTIC_GROUND);
                SpawnCorners(Biom.IMPASSABLE, pos, tilePos, rand, null, visited, true, 1);
            }
            else if (biom == Biom.DESERT_GROUND)
            {
                // Desert land blends into the desert and plain land types, then into the
                // non-arctic oceans, then into impassable terrain.
                List<string> visited = new List<string>();
                visited.Add(Biom.DESERT_GROUND);
                SpawnCorners(Biom.DESERT_RICH_GROUND, pos, tilePos, rand, null, visited, false, heightMap);
                SpawnCorners(Biom.GROUND, pos, tilePos, rand, null, visited, false, heightMap, false, true);
                SpawnCorners(Biom.RICH_GROUND, pos, tilePos, rand, null, visited, false, heightMap); visited.Clear();
                List<string> illegalDiags = new List<string>();
                illegalDiags.Add(Biom.OCEAN);
                illegalDiags.Add(Biom.RICH_OCEAN);
                illegalDiags.Add(Biom.DESERT_OCEAN);
                illegalDiags.Add(Biom.DESERT_RICH_OCEAN);
                visited.Add(Biom.IMPASSABLE);
                visited.Add(Biom.GROUND);
                visited.Add(Biom.RICH_GROUND);
                visited.Add(Biom.DESERT_GROUND);
                SpawnCorners(Biom.DESERT_RICH_OCEAN, pos, tilePos, rand, illegalDiags, visited, false, -1, true);
                SpawnCorners(Biom.DESERT_OCEAN, pos, tilePos, rand, illegalDiags, visited, false, -1, true);
                SpawnCorners(Biom.OCEAN, pos, tilePos, rand, illegalDiags, visited, false, -1, true);
                SpawnCorners(Biom.RICH_OCEAN, pos, tilePos, rand, illegalDiags, visited, false, -1, true);
                visited.Clear();
                visited.Add(Biom.GROUND);
                visited.Add(Biom.RICH_GROUND);
                visited.Add(Biom.DESERT_GROUND);
                SpawnCorners(Biom.IMPASSABLE, pos, tilePos, rand, null, visited, true, 1);
            }
            else if (biom == Biom.DESERT_RICH_GROUND)
            {
                // Desert rich land follows the desert pattern and adds itself to the land lists.
                List<string> visited = new List<string>();
                visited.Add(Biom.DESERT_RICH_GROUND);
                SpawnCorners(Biom.GROUND, pos, tilePos, rand, null, visited, false, heightMap, false, true);
                SpawnCorners(Biom.RICH_GROUND, pos, tilePos, rand, null, visited, false, heightMap);
                SpawnCorners(Biom.DESERT_GROUND, pos, tilePos, rand, null, null, false, heightMap); visited.Clear();
                List<string> illegalDiags = new List<string>();
                illegalDiags.Add(Biom.OCEAN);
                illegalDiags.Add(Biom.RICH_OCEAN);
                illegalDiags.Add(Biom.DESERT_OCEAN);
                illegalDiags.Add(Biom.DESERT_RICH_OCEAN);
                visited.Add(Biom.IMPASSABLE);
                visited.Add(Biom.GROUND);
                visited.Add(Biom.RICH_GROUND);
                visited.Add(Biom.DESERT_GROUND);
                visited.Add(Biom.DESERT_RICH_GROUND);
                SpawnCorners(Biom.OCEAN, pos, tilePos, rand, illegalDiags, visited, false, -1, true);
                SpawnCorners(Biom.RICH_OCEAN, pos, tilePos, rand, illegalDiags, visited, false, -1, true);
                SpawnCorners(Biom.DESERT_OCEAN, pos, tilePos, rand, illegalDiags, visited, false, -1, true);
                SpawnCorners(Biom.DESERT_RICH_OCEAN, pos, tilePos, rand, illegalDiags, visited, false, -1, true);
                visited.Clear();
                visited.Add(Biom.GROUND);
                visited.Add(Biom.RICH_GROUND);
                visited.Add(Biom.DESERT_GROUND);
                visited.Add(Biom.DESERT_RICH_GROUND);
                SpawnCorners(Biom.IMPASSABLE, pos, tilePos, rand, null, visited, true, 1);
            }
            else if (biom == Biom.IMPASSABLE)
            {
                // Impassable tiles blend from land at depth 0, with wood-ocean diagonals on the
                // first call, then from ocean when the diagonal is not land or impassable.
                List<string> toAvoid = new List<string>();
                toAvoid.Add(Biom.GROUND);
                toAvoid.Add(Biom.RICH_GROUND);
                toAvoid.Add(Biom.ARCTIC_GROUND);
                toAvoid.Add(Biom.DESERT_GROUND);
                toAvoid.Add(Biom.DESERT_RICH_GROUND);
                SpawnCorners(Biom.GROUND, pos, tilePos, rand, toAvoid, null, false, 0, true, true);
                SpawnCorners(Biom.RICH_GROUND, pos, tilePos, rand, toAvoid, null, false, 0, true);
                SpawnCorners(Biom.ARCTIC_GROUND, pos, tilePos, rand, toAvoid, null, false, 0, true);
                SpawnCorners(Biom.DESERT_GROUND, pos, tilePos, rand, toAvoid, null, false, 0, true);
                SpawnCorners(Biom.DESERT_RICH_GROUND, pos, tilePos, rand, toAvoid, null, false, 0, true);
                toAvoid.Clear();
                toAvoid.Add(Biom.OCEAN);
                toAvoid.Add(Biom.RICH_OCEAN);
                toAvoid.Add(Biom.ARCTIC_OCEAN);
                toAvoid.Add(Biom.ARCTIC_RICH_OCEAN);
                toAvoid.Add(Biom.DESERT_OCEAN);
                toAvoid.Add(Biom.DESERT_RICH_OCEAN);
                List<string> illegalDiags = new List<string>();
                illegalDiags.Add(Biom.RICH_GROUND);
                illegalDiags.Add(Biom.GROUND);
                illegalDiags.Add(Biom.IMPASSABLE);
                illegalDiags.Add(Biom.ARCTIC_GROUND);
                illegalDiags.Add(Biom.DESERT_RICH_GROUND);
                illegalDiags.Add(Biom.DESERT_GROUND);
                // Oceans blend onto impassable tiles only when the opposite diagonal is also
                // ocean.
                SpawnCorners(Biom.OCEAN, pos, tilePos, rand, toAvoid, illegalDiags, false, -1, true);
                SpawnCorners(Biom.RICH_OCEAN, pos, tilePos, rand, toAvoid, illegalDiags, false, -1, true);
                SpawnCorners(Biom.ARCTIC_OCEAN, pos, tilePos, rand, toAvoid, illegalDiags, false, -1, true);
                SpawnCorners(Biom.ARCTIC_RICH_OCEAN, pos, tilePos, rand, toAvoid, illegalDiags, false, -1, true);
                SpawnCorners(Biom.DESERT_OCEAN, pos, tilePos, rand, toAvoid, illegalDiags, false, -1, true);
                SpawnCorners(Biom.DESERT_RICH_OCEAN, pos, tilePos, rand, toAvoid, illegalDiags, false, -1, true);
            }
        }
        else
        {
            // Underground layer: land types blend with each other, then with underground and lava
            // oceans.
            if (biom == Biom.UNDERGROUND)
            {
                List<string> visited = new List<string>();
                List<string> illegalDiags = new List<string>();


                visited.Add(Biom.UNDERGROUND);


                // Only the first call also adds wood-ocean diagonal pieces.
                SpawnCorners(Biom.ARCTIC_UNDERGROUND, pos, tilePos, rand, null, visited, false, heightMap, false, true);
                SpawnCorners(Biom.DESERT_UNDERGROUND, pos, tilePos, rand, null, visited, false, heightMap, false, false);

                illegalDiags.Clear();
                illegalDiags.Add(Biom.UNDERGROUND_OCEAN);
                illegalDiags.Add(Biom.LAVA_OCEAN);

                visited.Add(Biom.UNDERGROUND);
                visited.Add(Biom.ARCTIC_UNDERGROUND);
                visited.Add(Biom.DESERT_UNDERGROUND);
                // Lava and underground oceans are in both lists at once. They are accepted on the
                // sides but not allowed on the diagonal.
                SpawnCorners(Biom.LAVA_OCEAN, pos, tilePos, rand, illegalDiags, visited, false, -1, true);
                SpawnCorners(Biom.UNDERGROUND_OCEAN, pos, tilePos, rand, illegalDiags, visited, false, -1, true);
            }
            else if (biom == Biom.ARCTIC_UNDERGROUND)
            {
                List<string> visited = new List<string>();
                List<string> illegalDiags = new List<string>();
                visited.Add(Biom.ARCTIC_UNDERGROUND);

                SpawnCorners(Biom.UNDERGROUND, pos, tilePos, rand, null, visited, false, heightMap, false, true);

                illegalDiags.Clear();
                illegalDiags.Add(Biom.UNDERGROUND_OCEAN);
                illegalDiags.Add(Biom.LAVA_OCEAN);

                visited.Add(Biom.UNDERGROUND);
                visited.Add(Biom.ARCTIC_UNDERGROUND);
                visited.Add(Biom.DESERT_UNDERGROUND);
                SpawnCorners(Biom.LAVA_OCEAN, pos, tilePos, rand, illegalDiags, visited, false, -1, true);
                SpawnCorners(Biom.UNDERGROUND_OCEAN, pos, tilePos, rand, illegalDiags, visited, false, -1, true);

            }
            else if (biom == Biom.DESERT_UNDERGROUND)
            {
                List<string> visited = new List<string>();
                List<string> illegalDiags = new List<string>();
                visited.Add(Biom.DESERT_UNDERGROUND);

                SpawnCorners(Biom.UNDERGROUND, pos, tilePos, rand, null, visited, false, heightMap, false, true);

                illegalDiags.Clear();
                illegalDiags.Add(Biom.UNDERGROUND_OCEAN);
                illegalDiags.Add(Biom.LAVA_OCEAN);

                visited.Add(Biom.UNDERGROUND);
                visited.Add(Biom.ARCTIC_UNDERGROUND);
                visited.Add(Biom.DESERT_UNDERGROUND);
                SpawnCorners(Biom.LAVA_OCEAN, pos, tilePos, rand, illegalDiags, visited, false, -1, true);
                SpawnCorners(Biom.UNDERGROUND_OCEAN, pos, tilePos, rand, illegalDiags, visited, false, -1, true);

            }
            else if (biom == Biom.UNDERGROUND_OCEAN)
            {
                // Underground ocean tiles get corners from the three land types, ignoring height
                // and convert prefixes.
                List<string> visited = new List<string>();
                visited.Add(Biom.UNDERGROUND);
                visited.Add(Biom.ARCTIC_UNDERGROUND);
                visited.Add(Biom.DESERT_UNDERGROUND);
                SpawnCorners(Biom.UNDERGROUND, pos, tilePos, rand, visited, null, true, 0, true);
                SpawnCorners(Biom.ARCTIC_UNDERGROUND, pos, tilePos, rand, visited, null, true, 0, true);
                SpawnCorners(Biom.DESERT_UNDERGROUND, pos, tilePos, rand, visited, null, true, 0, true);
            }
            else if (biom == Biom.LAVA_OCEAN)
            {
                // Lava ocean tiles get the same land corners as underground ocean.
                List<string> visited = new List<string>();
                visited.Add(Biom.UNDERGROUND);
                visited.Add(Biom.ARCTIC_UNDERGROUND);
                visited.Add(Biom.DESERT_UNDERGROUND);
                SpawnCorners(Biom.UNDERGROUND, pos, tilePos, rand, visited, null, true, 0, true);
                SpawnCorners(Biom.ARCTIC_UNDERGROUND, pos, tilePos, rand, visited, null, true, 0, true);
                SpawnCorners(Biom.DESERT_UNDERGROUND, pos, tilePos, rand, visited, null, true, 0, true);
            }
        }

    }

    /// <summary>
    /// Whether the block containing a cell is currently shown. Cells on the other layer and cells
    /// with x below 0 report false. Any other cell is resolved to its block origin, where
    /// SetTileState records the state.
    /// </summary>
    public bool GetTileState(Vector3Int tilePos)
    {

        if (tilePos.z != MapLayerId)
            return false;
        if (tilePos.x < 0)
            return false;
        // Cells of one block share one state entry at the origin.
        var point = ActiveComponent.Model.CurrentData.SourcePoints[tilePos.z][tilePos.x, tilePos.y];
        return GroundTilesState[point.x, point.y];
    }
    /// <summary>
    /// Scratch values for the block being processed by SetTileState: origin x and y, and posZ as
    /// the block size (not the layer).
    /// </summary>
    int posZ;
    int posX;
    int posY;
    /// <summary>
    /// Prefabs loaded once by SetTileState: the fog piece beyond the map edge, the plain tile used
    /// for ground, borders and corners, and the territory overlay.
    /// </summary>
    GameObject outOfBorderProt = null;
    GameObject tileProt = null;
    GameObject terriotyProt = null;

    GameObject gtile;
    /// <summary>
    /// Unseeded, so tiles built through SetTileState pick different variants and flips each run,
    /// unlike the seeded rebuild in UpdateTilesBiom.
    /// </summary>
    System.Random visualRandom = null;
    /// <summary>
    /// Set on the first SetTileState call, after which the prefabs and visualRandom exist.
    /// </summary>
    bool tileStateInited;
    //tile state

    public void SetTileState(Vector3Int tilePos, bool state, bool forced = false, bool createHybrids = true)
    {

        // Loads the shared prefabs and random generator. The border and corner helpers instantiate
        // tileProt and need this first call to have happened.
        if (!tileStateInited)
        {
            tileStateInited = true;
            tileProt = Logic.GetPrefab("Map/TILE");
            terriotyProt = Logic.GetPrefab("Map/TERRITORY_TILE");
            outOfBorderProt = Logic.GetPrefab("Map/OUT_TERRITORY_TILE");
            visualRandom = new System.Random();
        }



        // Nothing is done while no model exists or while the scene is being torn down.
        if (ActiveComponent.Model == null)
            return;
        if (ActiveComponent.Model.DestroyingScene)
            return;


        // Resolves the cell to its block. An unassigned cell (x of -1) has no tile yet and is
        // ignored.
        var source = ActiveComponent.Model.CurrentData.SourcePoints[tilePos.z][tilePos.x, tilePos.y];
        posX = source.x;
        if (posX == -1)
            return;
        posZ = source.z;
        posY = source.y;

        // A block without a tile is built now, together with everything that hangs off it.
        var tile = GroundTiles[posX, posY];
        if (tile == null)
        {
            // Forces the visibility step at the end to run for a new tile even when its active
            // state already matches.
            forced = true;
            string biom = ActiveComponent.Model.CurrentData.Bioms[tilePos.z][posX, posY];
            // Center of a size × size block. For example, origin (8,12) with size 4 gives (9.5,
            // 13.5), and size 1 gives the cell itself.
            var cord = new Vector3(posX + posZ / 2.0f - 0.5f, posY + posZ / 2.0f - 0.5f, 0);

            var tt = GameObject.Instantiate(tileProt, cord, Quaternion.identity, GroundRoot.transform);
            var bt = tt.GetComponent<SpriteRenderer>();
            // The block size goes into the sprite lookup, so larger blocks get their own variant.
            // Horizontal flip is chosen at random.
            bt.sprite = Logic.GetGroundSprite(biom, 0, posZ, visualRandom, true);
            bt.flipX = visualRandom.Next() % 2 == 0;
            // Wood ocean tiles draw on the same layer as their corner pieces.
            if (biom.Contains(Biom.WOOD_OCEAN))
            {
                bt.sortingLayerName = "WoodOcean";
                bt.sortingOrder = 0;
            }
            else
            {
                bt.sortingLayerName = "Ground";
                bt.sortingOrder = 0;
            }
            tt.transform.position = cord;


            GroundTiles[posX, posY] = tt;
            tile = tt;

            // Off-map ocean is built in chunks of 8 rows or columns, and each piece is sized for 8
            // cells.
            int depthOcean = 8;
            if (!ActiveComponent.Model.IsEditor)
            {
                //Map border
                if (posX + posZ == ActiveComponent.Model.CurrentData.MapWidth)
                {
                    // Covers up to 8 rows starting at the block, clamped to the map height. A
                    // chunk already created by a neighboring block is skipped.
                    for (int yy = posY; yy < Mathf.Min(RightMapBorderCreated.Length, posY + depthOcean); ++yy)
                    {
                        if (RightMapBorderCreated[yy] == null)
                        {
                            // Rounds down to the chunk start. For example, row 13 gives 8, and one
                            // piece covers rows 8 to 15.
                            int bigPosY = (yy / depthOcean) * depthOcean;
                            // The seed includes both the chunk start and yy, the row that first
                            // reached the empty slot.
                            System.Random tileRand = new System.Random(("OUT_BORDERS").GetStableHashCode() + yy + bigPosY);

                            // The bottom chunk also adds the bottom-right corner piece. The top
                            // corner below only fires when MapHeight - 8 is a multiple of 8, since
                            // bigPosY always is.
                            if (bigPosY == 0)
                            {
                                var ttc = GameObject.Instantiate(outOfBorderProt, Vector3.zero, Quaternion.identity, tile.transform);
                                var cordc = new Vector3(ActiveComponent.Model.CurrentData.MapWidth + depthOcean / 2.0f - 0.5f, -depthOcean / 2.0f - 0.5f, 0);
                                ttc.transform.position = cordc;
                                var sprc = Logic.GetGroundSprite("OUT_CORNER_1", 0, depthOcean, tileRand, false);
                                // The prefab must have a child named "Fog"; it gets the edge or
                                // corner overlay, while the root renderer shows the ocean.
                                ttc.transform.Find("Fog").GetComponent<SpriteRenderer>().sprite = sprc;
                                // The surface ocean sprite follows the block's convert prefix
                                // (ARCTIC, DESERT or none). Other layers always use underground
                                // ocean.
                                if (tilePos.z == 0)
                                {
                                    if (ActiveComponent.Model.CurrentData.BiomConvertPrefix[0][posX, posY] == "ARCTIC")
                                        ttc.transform.GetComponent<SpriteRenderer>().sprite = Logic.GetGroundSprite("ARCTIC_RICH_OCEAN", 0, depthOcean, tileRand, false);
                                    else if (ActiveComponent.Model.CurrentData.BiomConvertPrefix[0][posX, posY] == "DESERT")
                                        ttc.transform.GetComponent<SpriteRenderer>().sprite = Logic.GetGroundSprite("DESERT_RICH_OCEAN", 0, depthOcean, tileRand, false);
                                    else
                                        ttc.transform.GetComponent<SpriteRenderer>().sprite = Logic.GetGroundSprite("RICH_OCEAN", 0, depthOcean, tileRand, false);
                                }
                                else
                                {
                                    ttc.transform.GetComponent<SpriteRenderer>().sprite = Logic.GetGroundSprite("UNDERGROUND_OCEAN", 0, depthOcean, tileRand, false);
                                }
                                ttc.transform.SetParent(tile.transform);
                            }
                            // Top-right corner piece for the last chunk.
                            if (bigPosY == ActiveComponent.Model.CurrentData.MapHeight - depthOcean)
                            {
                                var tt0 = GameObject.Instantiate(outOfBorderProt, Vector3.zero, Quaternion.identity, tile.transform);
                                var cord0 = new Vector3(ActiveComponent.Model.CurrentData.MapWidth + depthOcean / 2.0f - 0.5f, ActiveComponent.Model.CurrentData.MapHeight + depthOcean / 2.0f - 0.5f, 0);
                                tt0.transform.position = cord0;
                                var spr = Logic.GetGroundSprite("OUT_CORNER_3", 0, depthOcean, tileRand, false);
                                tt0.transform.Find("Fog").GetComponent<SpriteRenderer>().sprite = spr;
                                if (tilePos.z == 0)
                                {
                                    if (ActiveComponent.Model.CurrentData.BiomConvertPrefix[0][posX, posY] == "ARCTIC")
                                        tt0.transform.GetComponent<SpriteRenderer>().sprite = Logic.GetGroundSprite("ARCTIC_RICH_OCEAN", 0, depthOcean, tileRand, false);
                                    else if (ActiveComponent.Model.CurrentData.BiomConvertPrefix[0][posX, posY] == "DESERT")
                                        tt0.transform.GetComponent<SpriteRenderer>().sprite = Logic.GetGroundSprite("DESERT_RICH_OCEAN", 0, depthOcean, tileRand, false);
                                    else
                                        tt0.transform.GetComponent<SpriteRenderer>().sprite = Logic.GetGroundSprite("RICH_OCEAN", 0, depthOcean, tileRand, false);
                                }
                                else
                                {
                                    tt0.transform.GetComponent<SpriteRenderer>().sprite = Logic.GetGroundSprite("UNDERGROUND_OCEAN", 0, depthOcean, tileRand, false);
                                }
                                tt0.transform.SetParent(tile.transform);
                            }
                            // The side piece itself for this chunk.
                            var tt1 = GameObject.Instantiate(outOfBorderProt, Vector3.zero, Quaternion.identity, tile.transform);
                            var cord1 = new Vector3(ActiveComponent.Model.CurrentData.MapWidth + depthOcean / 2.0f - 0.5f, bigPosY + depthOcean / 2.0f - 0.5f, 0);
                            tt1.transform.position = cord1;
                            var spr1 = Logic.GetGroundSprite("OUT_BORDER_0", 0, depthOcean, tileRand, false);
                            tt1.transform.Find("Fog").GetComponent<SpriteRenderer>().sprite = spr1;
                            if (tilePos.z == 0)
                            {
                                if (ActiveComponent.Model.CurrentData.BiomConvertPrefix[0][posX, posY] == "ARCTIC")
                                    tt1.transform.GetComponent<SpriteRenderer>().sprite = Logic.GetGroundSprite("ARCTIC_RICH_OCEAN", 0, depthOcean, tileRand, false);
                                else if (ActiveComponent.Model.CurrentData.BiomConvertPrefix[0][posX, posY] == "DESERT")
                                    tt1.transform.GetComponent<SpriteRenderer>().sprite = Logic.GetGroundSprite("DESERT_RICH_OCEAN", 0, depthOcean, tileRand, false);
                                else

                                    tt1.transform.GetComponent<SpriteRenderer>().sprite = Logic.GetGroundSprite("RICH_OCEAN", 0, depthOcean, tileRand, false);
                            }
                            else
                            {
                                tt1.transform.GetComponent<SpriteRenderer>().sprite = Logic.GetGroundSprite("UNDERGROUND_OCEAN", 0, depthOcean, tileRand, false);
                            }
                            tt1.transform.SetParent(tile.transform);
                            // All 8 rows of the chunk point to the same piece, so later blocks in
                            // that range add nothing.
                            for (int gg = bigPosY; gg < Mathf.Min(RightMapBorderCreated.Length, bigPosY + depthOcean); ++gg)
                                RightMapBorderCreated[gg] = tt1;
                        }
                    }
                }
                // Left edge: same scheme, with the fog centered 4.5 cells left of x 0.
                if (posX == 0)
                {
                    for (int yy = posY; yy < Mathf.Min(LeftMapBorderCreated.Length, posY + depthOcean); ++yy)
                    {
                        if (LeftMapBorderCreated[yy] == null)
                        {
                            int bigPosY = ((yy) / depthOcean) * depthOcean;
                            System.Random tileRand = new System.Random(("OUT_BORDERS").GetStableHashCode() + yy + bigPosY);
                            if (bigPosY == 0)
                            {
                                var ttc = GameObject.Instantiate(outOfBorderProt, Vector3.zero, Quaternion.identity, tile.transform);
                                var cordc = new Vector3(-depthOcean / 2.0f - 0.5f, -depthOcean / 2.0f - 0.5f, 0);
                                ttc.transform.position = cordc;
                                var sprc = Logic.GetGroundSprite("OUT_CORNER_0", 0, depthOcean, tileRand, false);
                                ttc.transform.Find("Fog").GetComponent<SpriteRenderer>().sprite = sprc;
                                if (tilePos.z == 0)
                                {
                                    if (ActiveComponent.Model.CurrentData.BiomConvertPrefix[0][posX, posY] == "ARCTIC")
                                        ttc.transform.GetComponent<SpriteRenderer>().sprite = Logic.GetGroundSprite("ARCTIC_RICH_OCEAN", 0, depthOcean, tileRand, false);
                                    else if (ActiveComponent.Model.CurrentData.BiomConvertPrefix[0][posX, posY] == "DESERT")
                                        ttc.transform.GetComponent<SpriteRenderer>().sprite = Logic.GetGroundSprite("DESERT_RICH_OCEAN", 0, depthOcean, tileRand, false);
                                    else
                                        ttc.transform.GetComponent<SpriteRenderer>().sprite = Logic.GetGroundSprite("RICH_OCEAN", 0, depthOcean, tileRand, false);
                                }
                                else
                                {
                                    ttc.transform.GetComponent<SpriteRenderer>().sprite = Logic.GetGroundSprite("UNDERGROUND_OCEAN", 0, depthOcean, tileRand, false);
                                }
                                ttc.transform.SetParent(tile.transform);
                            }
                            if (bigPosY == ActiveComponent.Model.CurrentData.MapHeight - depthOcean)
                            {
                                var tt0 = GameObject.Instantiate(outOfBorderProt, Vector3.zero, Quaternion.identity, tile.transform);
                                var cord0 = new Vector3(-depthOcean / 2.0f - 0.5f, ActiveComponent.Model.CurrentData.MapHeight + depthOcean / 2.0f - 0.5f, 0);
                                tt0.transform.position = cord0;
                                var spr = Logic.GetGroundSprite("OUT_CORNER_2", 0, depthOcean, tileRand, false);
                                tt0.transform.Find("Fog").GetComponent<SpriteRenderer>().sprite = spr;
                                tt0.transform.SetParent(tile.transform);
                                if (tilePos.z == 0)
                                {
                                    if (ActiveComponent.Model.CurrentData.BiomConvertPrefix[0][posX, posY] == "ARCTIC")
                                        tt0.transform.GetComponent<SpriteRenderer>().sprite = Logic.GetGroundSprite("ARCTIC_RICH_OCEAN", 0, depthOcean, tileRand, false);
                                    else if (ActiveComponent.Model.CurrentData.BiomConvertPrefix[0][posX, posY] == "DESERT")
                                        tt0.transform.GetComponent<SpriteRenderer>().sprite = Logic.GetGroundSprite("DESERT_RICH_OCEAN", 0, depthOcean, tileRand, false);
                                    else
                                        tt0.transform.GetComponent<SpriteRenderer>().sprite = Logic.GetGroundSprite("RICH_OCEAN", 0, depthOcean, tileRand, false);
                                }
                                else
                                {
                                    tt0.transform.GetComponent<SpriteRenderer>().sprite = Logic.GetGroundSprite("UNDERGROUND_OCEAN", 0, depthOcean, tileRand, false);
                                }
                            }
                            var tt1 = GameObject.Instantiate(outOfBorderProt, Vector3.zero, Quaternion.identity, tile.transform);
                            var cord1 = new Vector3(-depthOcean / 2.0f - 0.5f, bigPosY + depthOcean / 2.0f - 0.5f, 0);
                            tt1.transform.position = cord1;
                            var spr1 = Logic.GetGroundSprite("OUT_BORDER_2", 0, depthOcean, tileRand, false);
                            tt1.transform.Find("Fog").GetComponent<SpriteRenderer>().sprite = spr1;
                            tt1.transform.SetParent(tile.transform);
                            if (tilePos.z == 0)
                            {
                                if (ActiveComponent.Model.CurrentData.BiomConvertPrefix[0][posX, posY] == "ARCTIC")
                                    tt1.transform.GetComponent<SpriteRenderer>().sprite = Logic.GetGroundSprite("ARCTIC_RICH_OCEAN", 0, depthOcean, tileRand, false);
                                else if (ActiveComponent.Model.CurrentData.BiomConvertPrefix[0][posX, posY] == "DESERT")
                                    tt1.transform.GetComponent<SpriteRenderer>().sprite = Logic.GetGroundSprite("DESERT_RICH_OCEAN", 0, depthOcean, tileRand, false);
                                else
                                    tt1.transform.GetComponent<SpriteRenderer>().sprite = Logic.GetGroundSprite("RICH_OCEAN", 0, depthOcean, tileRand, false);
                            }
                            else
                            {
                                tt1.transform.GetComponent<SpriteRenderer>().sprite = Logic.GetGroundSprite("UNDERGROUND_OCEAN", 0, depthOcean, tileRand, false);
                            }
                            for (int gg = bigPosY; gg < Mathf.Min(LeftMapBorderCreated.Length, bigPosY + depthOcean); ++gg)
                                LeftMapBorderCreated[gg] = tt1;
                        }
                    }
                }
                // Bottom edge per column chunk. Left and right already add the corner pieces.
                if (posY == 0)
                {
                    for (int xx = posX; xx < Mathf.Min(BotMapBorderCreated.Length, posX + depthOcean); ++xx)
                    {

                        if (BotMapBorderCreated[xx] == null)
                        {
                            // Example: column 19 gives chunk 16, covering columns 16 to 23.
                            int bigPosX = ((xx) / depthOcean) * depthOcean;
                            System.Random tileRand = new System.Random(("OUT_BORDERS").GetStableHashCode() + xx + bigPosX);
                            var borderTile = GameObject.Instantiate(outOfBorderProt, Vector3.zero, Quaternion.identity, tile.transform);
                            var borderCord = new Vector3(bigPosX + depthOcean / 2.0f - 0.5f, -depthOcean / 2.0f - 0.5f, 0);
                            borderTile.transform.position = borderCord;
                            var spr = Logic.GetGroundSprite("OUT_BORDER_1", 0, depthOcean, tileRand, false);
                            borderTile.transform.Find("Fog").GetComponent<SpriteRenderer>().sprite = spr;
                            borderTile.transform.SetParent(tile.transform);
                            if (tilePos.z == 0)
                            {
                                if (ActiveComponent.Model.CurrentData.BiomConvertPrefix[0][posX, posY] == "ARCTIC")
                                    borderTile.transform.GetComponent<SpriteRenderer>().sprite = Logic.GetGroundSprite("ARCTIC_RICH_OCEAN", 0, depthOcean, tileRand, false);
                                else if (ActiveComponent.Model.CurrentData.BiomConvertPrefix[0][posX, posY] == "DESERT")
                                    borderTile.transform.GetComponent<SpriteRenderer>().sprite = Logic.GetGroundSprite("DESERT_RICH_OCEAN", 0, depthOcean, tileRand, false);
                                else
                                    borderTile.transform.GetComponent<SpriteRenderer>().sprite = Logic.GetGroundSprite("RICH_OCEAN", 0, depthOcean, tileRand, false);
                            }
                            else
                            {
                                borderTile.transform.GetComponent<SpriteRenderer>().sprite = Logic.GetGroundSprite("UNDERGROUND_OCEAN", 0, depthOcean, tileRand, false);
                            }
                            for (int gg = bigPosX; gg < Mathf.Min(BotMapBorderCreated.Length, bigPosX + depthOcean); ++gg)
                                BotMapBorderCreated[gg] = borderTile;
                        }

                    }
                }
                // Top edge for blocks whose top side touches MapHeight.
                if (posY + posZ == ActiveComponent.Model.CurrentData.MapHeight)
                {
                    for (int xx = posX; xx < Mathf.Min(TopMapBorderCreated.Length, posX + depthOcean); ++xx)
                    {
                        if (TopMapBorderCreated[xx] == null)
                        {
                            int bigPosX = ((xx) / depthOcean) * depthOcean;
                            var borderTile = GameObject.Instantiate(outOfBorderProt, Vector3.zero, Quaternion.identity, tile.transform);
                            var borderCord = new Vector3(bigPosX + depthOcean / 2.0f - 0.5f, ActiveComponent.Model.CurrentData.MapHeight + depthOcean / 2.0f - 0.5f, 0);
                            borderTile.transform.position = borderCord;
                            System.Random tileRand = new System.Random(("OUT_BORDERS").GetStableHashCode() + xx + bigPosX);
                            var spr = Logic.GetGroundSprite("OUT_BORDER_3", 0, depthOcean, tileRand, false);
                            borderTile.transform.Find("Fog").GetComponent<SpriteRenderer>().sprite = spr;
                            borderTile.transform.SetParent(tile.transform);
                            if (tilePos.z == 0)
                            {
                                if (ActiveComponent.Model.CurrentData.BiomConvertPrefix[0][posX, posY] == "ARCTIC")
                                    borderTile.transform.GetComponent<SpriteRenderer>().sprite = Logic.GetGroundSprite("ARCTIC_RICH_OCEAN", 0, depthOcean, tileRand, false);
                                else if (ActiveComponent.Model.CurrentData.BiomConvertPrefix[0][posX, posY] == "DESERT")
                                    borderTile.transform.GetComponent<SpriteRenderer>().sprite = Logic.GetGroundSprite("DESERT_RICH_OCEAN", 0, depthOcean, tileRand, false);
                                else
                                    borderTile.transform.GetComponent<SpriteRenderer>().sprite = Logic.GetGroundSprite("RICH_OCEAN", 0, depthOcean, tileRand, false);
                            }
                            else
                            {
                                borderTile.transform.GetComponent<SpriteRenderer>().sprite = Logic.GetGroundSprite("UNDERGROUND_OCEAN", 0, depthOcean, tileRand, false);
                            }
                            for (int gg = bigPosX; gg < Mathf.Min(TopMapBorderCreated.Length, bigPosX + depthOcean); ++gg)
                                TopMapBorderCreated[gg] = borderTile;
                        }
                    }
                }

            }



            // Territory 0 gets no overlay or border lines.
            var territory = ActiveComponent.Model.CurrentData.Territories[posX, posY];
            if (territory != 0)
            {
                // All three dictionaries gain the key together, which the highlight methods rely
                // on.
                if (!TerriorySprites.ContainsKey(territory))
                    TerriorySprites.Add(territory, new List<SpriteRenderer>());
                if (!TerrioryBordersSprites.ContainsKey(territory))
                    TerrioryBordersSprites.Add(territory, new List<SpriteRenderer>());
                if (!DefaultColors.ContainsKey(territory))
                    DefaultColors.Add(territory, Logic.GetTerritoryColor(territory));

                // The fill overlay sits at the tile's center and is scaled by the block size to
                // cover the whole square.
                var tt0 = GameObject.Instantiate(terriotyProt, cord, Quaternion.identity, GroundRoot.transform);
                tt0.transform.SetParent(tile.transform);
                tt0.transform.localPosition = Vector3.zero;
                // Overlay is scaled up so a size-4 block gets a 4× overlay.
                tt0.transform.localScale *= posZ;
                SpriteRenderer st = tt0.GetComponent<SpriteRenderer>();
                st = tt0.GetComponent<SpriteRenderer>();
                st.color = Logic.GetTerritoryColor(territory);
                TerriorySprites[territory].Add(st);
                // Bottom edge: a line sprite goes on each bottom-row cell whose neighbor below
                // belongs to another territory. For example, block (8,12) size 2 in territory 5
                // with Territories[8,11]=3 and [9,11]=5 gets one line at (8,12).
                if (Logic.IsOnMap(posX, posY - 1))
                {
                    int intColor = territory;
                    for (int i = posX; i < posX + posZ; ++i)
                        if (intColor != ActiveComponent.Model.CurrentData.Territories[i, posY - 1])
                        {
                            var ttt = GameObject.Instantiate(terriotyProt, cord, Quaternion.identity, GroundRoot.transform);
                            ttt.transform.SetParent(tile.transform);
                            ttt.transform.position = new Vector3(i, posY, 0);
                            SpriteRenderer t = ttt.GetComponent<SpriteRenderer>();
                            t.sortingOrder += 1;

                            // Water blocks other than wood ocean use the ocean line variant.
                            if (!ActiveComponent.Model.CurrentData.Bioms[tilePos.z][source.x, source.y].Contains("OCEAN") || ActiveComponent.Model.CurrentData.Bioms[tilePos.z][source.x, source.y].Contains("WOOD_OCEAN"))
                                t.sprite = Logic.GetSprite("Map/TERRITORY_BORDER_1");
                            else
                                t.sprite = Logic.GetSprite("Map/TERRITORY_BORDER_OCEAN_1");

                            t.sortingOrder = 3 * ActiveComponent.Model.CurrentData.MapHeight - 3 * (posY) + 3;
                            TerrioryBordersSprites[territory].Add(t);
                        }
                }
                // Top edge: compares the row just above the block and places lines on its top row.
                if (Logic.IsOnMap(posX, posY + posZ))
                {
                    int intColor = territory;
                    for (int i = posX; i < posX + posZ; ++i)
                        if (intColor != ActiveComponent.Model.CurrentData.Territories[i, posY + posZ])
                        {
                            var ttt = GameObject.Instantiate(terriotyProt, cord, Quaternion.identity, GroundRoot.transform);

                            ttt.transform.SetParent(tile.transform);
                            ttt.transform.position = new Vector3(i, posY + posZ - 1, 0);
                            SpriteRenderer t = ttt.GetComponent<SpriteRenderer>();
                            t.sortingOrder += 1;
                            if (!ActiveComponent.Model.CurrentData.Bioms[tilePos.z][source.x, source.y].Contains("OCEAN") || ActiveComponent.Model.CurrentData.Bioms[tilePos.z][source.x, source.y].Contains("WOOD_OCEAN"))
                                t.sprite = Logic.GetSprite("Map/TERRITORY_BORDER_3");
                            else
                                t.sprite = Logic.GetSprite("Map/TERRITORY_BORDER_OCEAN_3");
                            // Top lines sort just below the side and bottom lines of the same
                            // block.
                            t.sortingOrder = 3 * ActiveComponent.Model.CurrentData.MapHeight - 3 * (posY) + 1;
                            TerrioryBordersSprites[territory].Add(t);
                        }
                }
                // Left edge: compares the column left of the block, one line per row.
                if (Logic.IsOnMap(posX - 1, posY))
                {
                    int intColor = territory;
                    for (int i = posY; i < posY + posZ; ++i)
                        if (intColor != ActiveComponent.Model.CurrentData.Territories[posX - 1, i])
                        {
                            var ttt = GameObject.Instantiate(terriotyProt, cord, Quaternion.identity, GroundRoot.transform);

                            ttt.transform.SetParent(tile.transform);
                            ttt.transform.position = new Vector3(posX, i, 0);
                            SpriteRenderer t = ttt.GetComponent<SpriteRenderer>();
                            t.sortingOrder += 1;
                            if (!ActiveComponent.Model.CurrentData.Bioms[tilePos.z][source.x, source.y].Contains("OCEAN") || ActiveComponent.Model.CurrentData.Bioms[tilePos.z][source.x, source.y].Contains("WOOD_OCEAN"))
                                t.sprite = Logic.GetSprite("Map/TERRITORY_BORDER_2");
                            else
                                t.sprite = Logic.GetSprite("Map/TERRITORY_BORDER_OCEAN_2");
                            t.sortingOrder = 3 * ActiveComponent.Model.CurrentData.MapHeight - 3 * (posY) + 2;
                            TerrioryBordersSprites[territory].Add(t);
                        }
                }
                // Right edge: compares the column right of the block and places lines on its
                // rightmost column.
                if (Logic.IsOnMap(posX + posZ, posY))
                {
                    int intColor = territory;
                    for (int i = posY; i < posY + posZ; ++i)
                        if (intColor != ActiveComponent.Model.CurrentData.Territories[posX + posZ, i])
                        {
                            var ttt = GameObject.Instantiate(terriotyProt, cord, Quaternion.identity, GroundRoot.transform);
                            ttt.transform.SetParent(tile.transform);
                            ttt.transform.position = new Vector3(posX + posZ - 1, i, 0);
                            SpriteRenderer t = ttt.GetComponent<SpriteRenderer>();
                            t.sortingOrder += 1;
                            if (!ActiveComponent.Model.CurrentData.Bioms[tilePos.z][source.x, source.y].Contains("OCEAN") || ActiveComponent.Model.CurrentData.Bioms[tilePos.z][source.x, source.y].Contains("WOOD_OCEAN"))
                                t.sprite = Logic.GetSprite("Map/TERRITORY_BORDER_0");
                            else
                                t.sprite = Logic.GetSprite("Map/TERRITORY_BORDER_OCEAN_0");
                            t.sortingOrder = 3 * ActiveComponent.Model.CurrentData.MapHeight - 3 * (posY) + 2;
                            TerrioryBordersSprites[territory].Add(t);
                        }
                }
            }



            // Corners use the origin cell's biome for the whole block.
            CreateCorners(biom, source, tilePos, visualRandom, forced);

            // Borders are only computed for the perimeter cells: bottom row, top row, left column
            // and right column. Cells met twice, and a size-1 block met four times, are
            // deduplicated by CreateBorder's name check.
            for (int i = posX; i < posX + posZ; ++i)
            {
                SpawnBorders(source, new Vector3Int(i, posY, MapLayerId), visualRandom);

            }
            for (int i = posX; i < posX + posZ; ++i)
            {
                SpawnBorders(source, new Vector3Int(i, posY + posZ - 1, MapLayerId), visualRandom);

            }
            for (int a = posY; a < posY + posZ; ++a)
            {
                SpawnBorders(source, new Vector3Int(posX, a, MapLayerId), visualRandom);
            }
            for (int a = posY; a < posY + posZ; ++a)
            {
                SpawnBorders(source, new Vector3Int(posX + posZ - 1, a, MapLayerId), visualRandom);
            }


            // Up to two decoration layers. Each appears with chance 0.05 + 0.1 × level / size, so
            // a 1×1 tile gets 0.15 and 0.25, and a 4×4 tile gets 0.075 and 0.1.
            for (int vft = 1; vft <= 2; ++vft)
            {
                // A decoration is only added when a sprite exists for that level and size.
                if (visualRandom.NextDouble() < 0.05f + 0.1f * vft / posZ)
                {
                    if (Logic.GetGroundSprite(biom, vft, posZ, visualRandom, true) != null)
                    {
                        var tt2 = GameObject.Instantiate(tileProt, Vector3.zero, Quaternion.identity, tile.transform);
                        var bt2 = tt2.GetComponent<SpriteRenderer>();
                        if (bt2 != null)
                        {
                            bt2.sprite = Logic.GetGroundSprite(biom, vft, posZ, visualRandom, true);
                            bt2.sortingOrder = 2 + vft;
                            // The overlay copies the base tile's flip so its features line up.
                            bt2.flipX = bt.flipX;
                            tt2.transform.localPosition = Vector3.zero;
                        }

                    }
                }
            }



            // For every cell of the block on both layers, empty ocean or impassable cells get one
            // hybrid, and depth-1 buildings on the other layer get one if missing.
            for (int xx = posX; xx < posX + posZ; ++xx)
            {
                for (int yy = posY; yy < posY + posZ; ++yy)
                {
                    for (int vv = 0; vv <= 1; ++vv)
                    {
                        // HybridForOceanCreated lets each cell get its biome hybrid only once.
                        if (!ActiveComponent.Model.HybridForOceanCreated[vv][xx, yy])
                        {

                            if (Map.MapLayers[vv].Buildings[xx, yy] == null)
                            {
                                if (ActiveComponent.Model.CurrentData.Bioms[vv][xx, yy].Contains("OCEAN") ||
                                    ActiveComponent.Model.CurrentData.Bioms[vv][xx, yy].Contains("IMPASSABLE"))
                                {
                                    // The flag is set even when createHybrids is false, so a later
                                    // call will not create that hybrid either.
                                    ActiveComponent.Model.HybridForOceanCreated[vv][xx, yy] = true;
                                    if (createHybrids)
                                        Logic.CreateHybridForPoint(new Vector3Int(xx, yy, vv), ActiveComponent.Model.CurrentData.Bioms[vv][xx, yy] + "_PIXEL_COLOR");
                                }
                            }
                        }
                        // Buildings of depth 1 on the other layer get a hybrid here if they lack
                        // one.
                        var building = Map.MapLayers[1 - MapLayerId].Buildings[xx, yy];
                        if (createHybrids)
                        {
                            if (building != null)
                                if (building.Data != null)
                                    if (Map.MapLayers[1 - MapLayerId].Hybrids[xx, yy] == null)
                                        if (building.Data.Depth == 1)
                                            Logic.CreateHybridForPoint(new Vector3Int(xx, yy, 1 - MapLayerId), Logic.GetBuildingMapColorId(building));
                        }
                    }
                }
            }
        }
        // Applies visibility only on a change, or always for a newly built tile.
        if (tile.gameObject.activeSelf != state || forced) //set only if new state
        {
            // On the current depth, a multi-cell block stays visible while the player can still
            // see any of its cells. The early return also leaves GroundTilesState unchanged.
            if (!state)
                if (MapLayerId == ActiveComponent.Model.CurrentData.CurDepth)
                    if (source.z > 1)
                    {
                        for (int xx = posX; xx < posX + posZ; ++xx)
                            for (int yy = posY; yy < posY + posZ; ++yy)
                                if (ActiveComponent.Controller.Player.TileVisible(xx, yy))
                                {
                                    return;
                                }
                    }

            // Hybrids of the other layer on these cells are switched together with this layer's
            // tile.
            var notVisiblehybrids = Map.MapLayers[1 - MapLayerId].Hybrids;
            List<BuildingViewController> needVisUpdate = new List<BuildingViewController>();
            for (int xx = posX; xx < posX + posZ; ++xx)
            {
                for (int yy = posY; yy < posY + posZ; ++yy)
                {
                    if (notVisiblehybrids[xx, yy] != null)
                        notVisiblehybrids[xx, yy].gameObject.SetActive(state);
                    // Building visuals are created lazily, only when a tile is shown.
                    if (BuildingsObjects[xx, yy] == null)
                    {
                        if (!state)
                            continue;//not create visuals if we disable tile and its not exists
                        var building = Buildings[xx, yy];
                        if (building == null)
                            continue;
                        // Spawning fills BuildingsObjects for this cell, which the next check
                        // reads.
                        Logic.SpawnVisualForBuilding(building, building.tiles, building.inputs, building.outputs, building.Angle, false);
                    }
                    if (BuildingsObjects[xx, yy] != null)
                    {

                        // Buildings whose hidden flag disagrees with the new state, and stock
                        // buildings always, are collected and updated after the scan.
                        if (BuildingsObjects[xx, yy].NotHiddenForOptimization != state || Buildings[xx, yy].IsStock())
                        {
                            needVisUpdate.TryAdd(BuildingsObjects[xx, yy]);
                        }
                    }
                }
            }
            // Each collected view is set to the new state after the scan.
            foreach (BuildingViewController bb in needVisUpdate)
            {
                Logic.SetVisualOfBuilngToState(bb, state);

            }
            // The tile and its state entry change last, after buildings and hybrids. GetTileState
            // reads the entry at the block origin.
            tile.gameObject.SetActive(state);
            GroundTilesState[posX, posY] = state;
        }
    }
}
