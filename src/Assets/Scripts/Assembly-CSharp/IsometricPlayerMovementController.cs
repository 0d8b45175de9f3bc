/*
 * Moves the player character on each physics step from the bound movement keys and resolves
 * collisions with buildings, impassable terrain and terrain corner pieces. It also keeps the
 * camera and a rectangular window of active map tiles centred on the player. FixedUpdate reads
 * input, picks a speed, proposes a step and, if that step is blocked, tries in turn sliding toward
 * a building corner, axis-only steps and the corner deflection computed by
 * TryModifyCornerMovement. When the player's starting cell changes, it calls
 * UpdatePlayerCellForRedraw with the camera's rounded cell, which switches tile states on the
 * strips entering or leaving the window. SetVisualSize resizes that window and TileVisible tests
 * cells against it. The step state (inputVector, Movement, newPosMove, cell, canWalk,
 * cornerTerrainMovement) lives in fields that FixedUpdate and TryModifyCornerMovement both read
 * and overwrite.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class IsometricPlayerMovementController : ActiveComponent
{
    /// <summary>
    /// Must run before the first FixedUpdate, which dereferences IsoRenderer. It overrides the
    /// field initialisers: the window half-extents become 45 by 35 tiles, the margin becomes 14,
    /// and the base speed comes from static settings.
    /// </summary>
    protected override void OnInit()
    {
        this.IsoRenderer = base.GetComponentInChildren<IsometricCharacterRenderer>();
        this.IsoRenderer.Init();
        this.tilesDrawPerY = 35;
        this.tilesDrawPerX = 45;
        this.hack = 14;
        this.movementSpeed = ActiveComponent.StaticData.Settings.DefaultMovementSpeed;
    }

    /// <summary>
    /// Mirrors the component's own enable state onto the Unity behaviour, so Unity stops calling
    /// FixedUpdate while the component is disabled.
    /// </summary>
    protected override void OnACEnabled()
    {
        base.enabled = true;
    }

    protected override void OnACDisabled()
    {
        base.enabled = false;
    }

    /// <summary>
    /// Teleports the player by writing both the transform and the model position, then snaps the
    /// camera. The tile window is recentred on the camera's rounded position at the current depth,
    /// not on the player's cell.
    /// </summary>
    public void SetPlayerPosition(Vector2 pos, Vector3Int playerCell, bool forceTileRedraw = false)
    {
        base.gameObject.transform.position = pos;
        ActiveComponent.Model.CurrentData.PlayerPos = pos;
        this.SetCameraToPlayer();
        // The camera may sit away from the player after world clipping, so the window centre is
        // taken from the camera.
        Vector3Int playerCell2 = new Vector3Int(Mathf.RoundToInt(ActiveComponent.Controller.Camera.transform.position.x), Mathf.RoundToInt(ActiveComponent.Controller.Camera.transform.position.y), (int)ActiveComponent.Model.CurrentData.CurDepth);
        this.UpdatePlayerCellForRedraw(playerCell2, forceTileRedraw);
    }

    /// <summary>
    /// Returns the window half-extents plus the margin. With the OnInit values this is (45 + 14, 35
    /// + 14) = (59, 49).
    /// </summary>
    public Vector2 GetCurrentCameraShift()
    {
        return new Vector2((float)(this.tilesDrawPerX + this.hack), (float)(this.tilesDrawPerY + this.hack));
    }

    /// <summary>
    /// The bounds are inclusive and shrunk by the margin on each side. For example, with newPos.x =
    /// 100, tilesDrawPerX = 45 and hack = 14, columns 69 through 131 count as visible.
    /// </summary>
    public bool TileVisible(int x, int y)
    {
        if (!this.zoming)
        {
            if (x < this.newPos.x - this.tilesDrawPerX + this.hack)
            {
                return false;
            }
            if (x > this.newPos.x + this.tilesDrawPerX - this.hack)
            {
                return false;
            }
            if (y < this.newPos.y - this.tilesDrawPerY + this.hack)
            {
                return false;
            }
            if (y > this.newPos.y + this.tilesDrawPerY - this.hack)
            {
                return false;
            }
        }
        else
        {
            // Used while SetVisualSize is running. newSizeX and newSizeY already include hack, so
            // subtracting it here leaves the tile count the caller originally requested around the
            // last redraw centre.
            if (x < this.lastMapUpdatePosition.x - this.newSizeX + this.hack)
            {
                return false;
            }
            if (x > this.lastMapUpdatePosition.x + this.newSizeX - this.hack)
            {
                return false;
            }
            if (y < this.lastMapUpdatePosition.y - this.newSizeY + this.hack)
            {
                return false;
            }
            if (y > this.lastMapUpdatePosition.y + this.newSizeY - this.hack)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Changes the window half-extents and switches tile states only on the strips between the old
    /// and new window edges. It does nothing until a game is loaded. The size arguments are padded
    /// by hack before use, so a request of 30 becomes 44.
    /// </summary>
    public void SetVisualSize(int tilesX, int tilesY)
    {
        if (ActiveComponent.Model == null)
        {
            return;
        }
        if (ActiveComponent.Model.CurrentData == null)
        {
            return;
        }
        if (!ActiveComponent.Model.GameLoaded)
        {
            return;
        }
        this.SetCameraToPlayer();
        // Keeps TileVisible on the size-based test until zoming is cleared at the end.
        this.zoming = true;
        Vector3Int playerCell = new Vector3Int(Mathf.RoundToInt(ActiveComponent.Controller.Camera.transform.position.x), Mathf.RoundToInt(ActiveComponent.Controller.Camera.transform.position.y), ActiveComponent.Model.CurrentData.CurDepth);
        // Recentres at the old size first, so the strip bounds below start from an up-to-date
        // lastMapUpdatePosition.
        this.UpdatePlayerCellForRedraw(playerCell, false);
        tilesX += this.hack;
        tilesY += this.hack;
        this.newSizeX = tilesX;
        this.newSizeY = tilesY;
        // One flag covers all four strips: tiles are switched on when either axis grows, and off
        // otherwise.
        bool updateAll = this.tilesDrawPerX < tilesX || this.tilesDrawPerY < tilesY;
        // Each strip runs from the smaller to the larger of the old and new extents, clamped to
        // [0, Width] and [0, Height]. For example, with centre x 100, old 59 and new 44, the left
        // strip is columns 41 to 55 and the right strip is 144 to 158.
        int leftStart = Mathf.Max(0, this.lastMapUpdatePosition.x - Mathf.Max(tilesX, this.tilesDrawPerX));
        int leftEnd = Mathf.Max(0, this.lastMapUpdatePosition.x - Mathf.Min(tilesX, this.tilesDrawPerX));
        int rightStart = Mathf.Min(Map.CurLayer.Width, this.lastMapUpdatePosition.x + Mathf.Min(tilesX, this.tilesDrawPerX));
        int rightEnd = Mathf.Min(Map.CurLayer.Width, this.lastMapUpdatePosition.x + Mathf.Max(tilesX, this.tilesDrawPerX));
        int topStart = Mathf.Max(0, this.lastMapUpdatePosition.y - Mathf.Max(tilesY, this.tilesDrawPerY));
        int topEnd = Mathf.Max(0, this.lastMapUpdatePosition.y - Mathf.Min(tilesY, this.tilesDrawPerY));
        int bottomStart = Mathf.Min(Map.CurLayer.Height, this.lastMapUpdatePosition.y + Mathf.Min(tilesY, this.tilesDrawPerY));
        int bottomEnd = Mathf.Min(Map.CurLayer.Height, this.lastMapUpdatePosition.y + Mathf.Max(tilesY, this.tilesDrawPerY));
        // The left and right column strips span the full height between the outer top and bottom
        // bounds.
        for (int x = leftStart; x < leftEnd; x++)
        {
            for (int y = Mathf.Min(topStart, topEnd); y < Mathf.Max(bottomStart, bottomEnd); y++)
            {
                Map.CurLayer.SetTileState(new Vector3Int(x, y, this.lastMapUpdatePosition.z), updateAll, true, true);
            }
        }
        for (int x2 = rightStart; x2 < rightEnd; x2++)
        {
            for (int y2 = Mathf.Min(topStart, topEnd); y2 < Mathf.Max(bottomStart, bottomEnd); y2++)
            {
                Map.CurLayer.SetTileState(new Vector3Int(x2, y2, this.lastMapUpdatePosition.z), updateAll, true, true);
            }
        }
        // The top and bottom row strips run in x from leftStart up to rightStart.
        for (int x3 = Mathf.Min(leftStart, rightStart); x3 < Mathf.Max(leftStart, rightStart); x3++)
        {
            for (int y3 = topStart; y3 < topEnd; y3++)
            {
                Map.CurLayer.SetTileState(new Vector3Int(x3, y3, this.lastMapUpdatePosition.z), updateAll, true, true);
            }
        }
        for (int x4 = Mathf.Min(leftStart, rightStart); x4 < Mathf.Max(leftStart, rightStart); x4++)
        {
            for (int y4 = bottomStart; y4 < bottomEnd; y4++)
            {
                Map.CurLayer.SetTileState(new Vector3Int(x4, y4, this.lastMapUpdatePosition.z), updateAll, true, true);
            }
        }
        // The new size is committed only after the strips are done, because their bounds depend on
        // the old size.
        this.tilesDrawPerX = tilesX;
        this.tilesDrawPerY = tilesY;
        // A placement brush, if one is active, is marked dirty and refreshed against the new
        // window.
        if (ActiveComponent.Controller.MapController.Brush != null)
        {
            ActiveComponent.Controller.MapController.Dirty = true;
            ActiveComponent.Controller.MapController.BrushUpdate(true);
        }
        this.zoming = false;
    }

    /// <summary>
    /// Rounds each component to the nearest integer and defers to the cell overload.
    /// </summary>
    public bool IsPointCurrentlyVisisble(Vector3 p)
    {
        return this.IsPointCurrentlyVisisble(new Vector3Int(Mathf.RoundToInt(p.x), Mathf.RoundToInt(p.y), Mathf.RoundToInt(p.z)));
    }

    /// <summary>
    /// A cell counts as visible only if it is on the current depth, its layer's id matches its
    /// index and its x is not negative. After that, its source group must have a negative
    /// coordinate or a ground tile state that is set.
    /// </summary>
    public bool IsPointCurrentlyVisisble(Vector3Int p)
    {
        if ((int)ActiveComponent.Model.CurrentData.CurDepth != p.z)
        {
            return false;
        }
        if (p.z != Map.MapLayers[p.z].MapLayerId)
        {
            return false;
        }
        if (p.x < 0)
        {
            return false;
        }
        // SourcePoints maps each cell to a group cell, and that group's GroundTilesState flag
        // decides visibility. A group with a negative coordinate is treated as visible.
        Vector3Int group = ActiveComponent.Model.CurrentData.SourcePoints[p.z][p.x, p.y];
        return group.x < 0 || group.y < 0 || Map.MapLayers[p.z].GroundTilesState[group.x, group.y];
    }

    /// <summary>
    /// Works in two modes. On a depth change it clears the whole old window and fills the whole new
    /// one. At the same depth it switches only the strips covered by one of the old and new windows
    /// but not the other. lastMapUpdatePosition is the centre that was last drawn.
    /// </summary>
    private void UpdatePlayerCellForRedraw(Vector3Int newPos, bool forceTileRedraw = false)
    {
        this.newPos = newPos;
        if (this.lastMapUpdatePosition.z != newPos.z)
        {
            // On the first call lastMapUpdatePosition holds int.MaxValue, so the clearing loop's
            // start column exceeds any layer width and it runs zero times.
            if (this.lastMapUpdatePosition.z != -1)
            {
                for (int x = Mathf.Max(0, this.lastMapUpdatePosition.x - this.tilesDrawPerX); x < Mathf.Min(this.lastMapUpdatePosition.x + this.tilesDrawPerX, Map.MapLayers[newPos.z].Width); x++)
                {
                    for (int y = Mathf.Max(0, this.lastMapUpdatePosition.y - this.tilesDrawPerY); y < Mathf.Min(this.lastMapUpdatePosition.y + this.tilesDrawPerY, Map.MapLayers[newPos.z].Height); y++)
                    {
                        Map.MapLayers[this.lastMapUpdatePosition.z].SetTileState(new Vector3Int(x, y, this.lastMapUpdatePosition.z), false, true, true);
                    }
                }
            }
            this.lastMapUpdatePosition = newPos;
            // Every cell of the new window on the new layer is switched on, clamped to the layer
            // bounds.
            for (int x2 = Mathf.Max(0, newPos.x - this.tilesDrawPerX); x2 < Mathf.Min(newPos.x + this.tilesDrawPerX, Map.MapLayers[newPos.z].Width); x2++)
            {
                for (int y2 = Mathf.Max(0, newPos.y - this.tilesDrawPerY); y2 < Mathf.Min(newPos.y + this.tilesDrawPerY, Map.MapLayers[newPos.z].Height); y2++)
                {
                    Map.MapLayers[newPos.z].SetTileState(new Vector3Int(x2, y2, newPos.z), true, true, true);
                }
            }
            this.left = this.lastMapUpdatePosition.x - this.tilesDrawPerX;
            this.right = this.lastMapUpdatePosition.x + this.tilesDrawPerX;
            this.bot = this.lastMapUpdatePosition.y + this.tilesDrawPerY;
            this.top = this.lastMapUpdatePosition.y - this.tilesDrawPerY;
            // After a depth change, if the centre cell lies in a building that is not walkable,
            // the player is moved to that building's closest corner. Position, cell and transform
            // are updated together so they stay consistent.
            Building buildingClamp = Logic.GetBuildingClamp(newPos);
            if (buildingClamp != null && !buildingClamp.Data.Walkable)
            {
                Vector3 vector = Logic.ClosestCorner(buildingClamp, ActiveComponent.Model.CurrentData.PlayerPos, newPos);
                ActiveComponent.Model.CurrentData.PlayerPos = vector;
                ActiveComponent.Model.CurrentData.PlayerCell = Logic.WorldToCell(vector);
                base.transform.position = vector;
            }
            return;
        }
        // num to num2 are the columns only the left-most window covers, and num3 to num4 are those
        // only the right-most window covers. For example, moving from x 100 to 101 with a
        // half-width of 45 gives columns 55 to 56 and 145 to 146.
        int num = Mathf.Max(0, Mathf.Min(newPos.x, this.lastMapUpdatePosition.x) - this.tilesDrawPerX);
        int num2 = Mathf.Max(0, Mathf.Max(newPos.x, this.lastMapUpdatePosition.x) - this.tilesDrawPerX);
        int num3 = Mathf.Min(Map.CurLayer.Width, Mathf.Min(newPos.x, this.lastMapUpdatePosition.x) + this.tilesDrawPerX);
        int num4 = Mathf.Min(Map.CurLayer.Width, Mathf.Max(newPos.x, this.lastMapUpdatePosition.x) + this.tilesDrawPerX);
        int num5 = Mathf.Max(0, Mathf.Min(newPos.y, this.lastMapUpdatePosition.y) - this.tilesDrawPerY);
        int num6 = Mathf.Max(0, Mathf.Max(newPos.y, this.lastMapUpdatePosition.y) - this.tilesDrawPerY);
        int num7 = Mathf.Min(Map.CurLayer.Height, Mathf.Min(newPos.y, this.lastMapUpdatePosition.y) + this.tilesDrawPerY);
        int num8 = Mathf.Min(Map.CurLayer.Height, Mathf.Max(newPos.y, this.lastMapUpdatePosition.y) + this.tilesDrawPerY);
        this.left = num2;
        this.right = num4;
        this.bot = num8;
        this.top = num6;
        // A left-strip column is switched on only if the new centre is left of the old one. In the
        // example, column 55 is switched off because it left the window.
        for (int x3 = num; x3 < num2; x3++)
        {
            for (int y3 = Mathf.Min(num5, num6); y3 < Mathf.Max(num7, num8); y3++)
            {
                Map.CurLayer.SetTileState(new Vector3Int(x3, y3, this.lastMapUpdatePosition.z), newPos.x < this.lastMapUpdatePosition.x, true, true);
            }
        }
        // A right-strip column is switched on only if the centre moved right. In the example,
        // column 145 is switched on because it entered the window.
        for (int x4 = num3; x4 < num4; x4++)
        {
            for (int y4 = Mathf.Min(num5, num6); y4 < Mathf.Max(num7, num8); y4++)
            {
                Map.CurLayer.SetTileState(new Vector3Int(x4, y4, this.lastMapUpdatePosition.z), newPos.x > this.lastMapUpdatePosition.x, true, true);
            }
        }
        // The row strips follow the same rule on y: rows num5 to num6 and num7 to num8 span x from
        // num to the larger of num3 and num4.
        for (int x5 = Mathf.Min(num, num2); x5 < Mathf.Max(num4, num3); x5++)
        {
            for (int y5 = num5; y5 < num6; y5++)
            {
                Map.CurLayer.SetTileState(new Vector3Int(x5, y5, this.lastMapUpdatePosition.z), newPos.y < this.lastMapUpdatePosition.y, true, true);
            }
        }
        for (int x6 = Mathf.Min(num, num2); x6 < Mathf.Max(num4, num3); x6++)
        {
            for (int y6 = num7; y6 < num8; y6++)
            {
                Map.CurLayer.SetTileState(new Vector3Int(x6, y6, this.lastMapUpdatePosition.z), newPos.y > this.lastMapUpdatePosition.y, true, true);
            }
        }
        // Committed only after the strips, since all of their bounds use the old centre.
        this.lastMapUpdatePosition = newPos;
        if (ActiveComponent.Controller.MapController.Brush != null)
        {
            ActiveComponent.Controller.MapController.Dirty = true;
            ActiveComponent.Controller.MapController.BrushUpdate(true);
        }
    }

    /// <summary>
    /// A position is acceptable only if its cell is on the map (depth argument -1) and Logic
    /// reports it walkable. ignoreVisual is passed straight through.
    /// </summary>
    private bool CheckMovePosition(Vector2 newPos, Vector3Int coordinate, bool ignoreVisual = false)
    {
        return Logic.IsOnMap(coordinate.x, coordinate.y, -1) && Logic.IsWalkable(newPos, coordinate, ignoreVisual);
    }

    /// <summary>
    /// Turns straight input into a diagonal slide along a terrain corner piece in the player's
    /// current cell. It rewrites inputVector, Movement, cornerTerrainMovement, newPosMove, cell and
    /// canWalk. It does nothing if the player's cell holds a building or the input is already
    /// diagonal.
    /// </summary>
    private void TryModifyCornerMovement(Vector3Int cornersCheckCell)
    {
        if (Map.MapLayers[ActiveComponent.Model.CurrentData.PlayerCell.z].Buildings[ActiveComponent.Model.CurrentData.PlayerCell.x, ActiveComponent.Model.CurrentData.PlayerCell.y] != null)
        {
            return;
        }
        if (Mathf.Abs(this.horizontalInput) > 0.01f && Mathf.Abs(this.verticalInput) > 0.01f)
        {
            return;
        }
        List<GameObject> list = Map.MapLayers[ActiveComponent.Model.CurrentData.PlayerCell.z].Corners[ActiveComponent.Model.CurrentData.PlayerCell.x, ActiveComponent.Model.CurrentData.PlayerCell.y];
        if (list != null && list.Count != 0)
        {
            bool flag = false;
            bool flag2 = false;
            bool flag3 = false;
            bool flag4 = false;
            // Each impassable biome name is checked against the cell's corner objects with _TL,
            // _TR, _BL and _BR suffixes. If any object name contains WOOD_OCEAN, no flag is set.
            foreach (string a in Logic.GetImpassableBiomsList())
            {
                if (!(list.Find((GameObject obj) => obj.name.Contains("WOOD_OCEAN")) != null))
                {
                    if (!flag)
                    {
                        // List.Find returns null when nothing matches, and Unity's implicit
                        // conversion of a GameObject to bool turns that into false.
                        flag = list.Find((GameObject obj) => obj.name.Contains(a + "_TL"));
                    }
                    if (!flag2)
                    {
                        flag2 = list.Find((GameObject obj) => obj.name.Contains(a + "_TR"));
                    }
                    if (!flag3)
                    {
                        flag3 = list.Find((GameObject obj) => obj.name.Contains(a + "_BL"));
                    }
                    if (!flag4)
                    {
                        flag4 = list.Find((GameObject obj) => obj.name.Contains(a + "_BR"));
                    }
                }
            }
            // With two or more corner kinds in the cell there is no single slide direction, so the
            // input is left untouched.
            if (((flag ? 1 : 0) + (flag2 ? 1 : 0) + (flag3 ? 1 : 0) + (flag4 ? 1 : 0)) > 1)
            {
                return;
            }
            // Threshold on the diagonal offset inside the cell. For a cell at (10, 10) and a
            // target at (10.3, 10.2), a2.x + a2.y = 0.5 exceeds 0.4, so a top-right corner
            // deflects the move.
            float num = 0.4f;
            if (ActiveComponent.Model.CurrentData.PlayerCell == cornersCheckCell)
            {
                // Offset of the proposed position from the integer cell origin. Its sums and
                // differences measure distance toward each corner along the diagonals.
                Vector3 a2 = new Vector3(this.newPosMove.x, this.newPosMove.y) - ActiveComponent.Model.CurrentData.PlayerCell;
                // Near a top-right piece, upward input becomes up-left (-0.5, 0.5); any input
                // whose y is not positive becomes (0.5, -0.5). Each rewrite has length about
                // 0.707.
                if (flag2 && a2.x + a2.y > num)
                {
                    if (this.inputVector.y > 0f)
                    {
                        this.inputVector = new Vector2(-0.5f, 0.5f);
                    }
                    else
                    {
                        this.inputVector = new Vector2(0.5f, -0.5f);
                    }
                    this.wasCollisionWithCorner = true;
                }
                else if (flag && a2.y - a2.x > num)
                {
                    if (this.inputVector.y > 0f)
                    {
                        this.inputVector = new Vector2(0.5f, 0.5f);
                    }
                    else
                    {
                        this.inputVector = new Vector2(-0.5f, -0.5f);
                    }
                    this.wasCollisionWithCorner = true;
                }
                else if (flag4 && a2.y - a2.x < -num)
                {
                    if (this.inputVector.y < 0f)
                    {
                        this.inputVector = new Vector2(-0.5f, -0.5f);
                    }
                    else
                    {
                        this.inputVector = new Vector2(0.5f, 0.5f);
                    }
                    this.wasCollisionWithCorner = true;
                }
                else if (flag3 && a2.x + a2.y < -num)
                {
                    if (this.inputVector.y < 0f)
                    {
                        this.inputVector = new Vector2(0.5f, -0.5f);
                    }
                    else
                    {
                        this.inputVector = new Vector2(-0.5f, 0.5f);
                    }
                    this.wasCollisionWithCorner = true;
                }
            }
            else if (flag2)
            {
                if (this.inputVector.y > 0f)
                {
                    this.inputVector = new Vector2(-0.5f, 0.5f);
                }
                else
                {
                    this.inputVector = new Vector2(0.5f, -0.5f);
                }
                this.wasCollisionWithCorner = true;
            }
            else if (flag)
            {
                if (this.inputVector.y > 0f)
                {
                    this.inputVector = new Vector2(0.5f, 0.5f);
                }
                else
                {
                    this.inputVector = new Vector2(-0.5f, -0.5f);
                }
                this.wasCollisionWithCorner = true;
            }
            else if (flag4)
            {
                if (this.inputVector.y < 0f)
                {
                    this.inputVector = new Vector2(-0.5f, -0.5f);
                }
                else
                {
                    this.inputVector = new Vector2(0.5f, 0.5f);
                }
                this.wasCollisionWithCorner = true;
            }
            else if (flag3)
            {
                if (this.inputVector.y < 0f)
                {
                    this.inputVector = new Vector2(0.5f, -0.5f);
                }
                else
                {
                    this.inputVector = new Vector2(-0.5f, 0.5f);
                }
                this.wasCollisionWithCorner = true;
            }
            // The step is recomputed from the possibly rewritten input at the current speed.
            // cornerTerrainMovement keeps this velocity for FixedUpdate and is zeroed if the new
            // target fails the walk check with the visual test ignored.
            this.Movement = this.inputVector * this.curMovementSpeed;
            this.cornerTerrainMovement = this.Movement;
            this.newPosMove = ActiveComponent.Model.CurrentData.PlayerPos + this.Movement * Time.fixedDeltaTime;
            this.cell = Logic.WorldToCell(this.newPosMove);
            this.canWalk = this.CheckMovePosition(this.newPosMove, this.cell, true);
            if (!this.canWalk)
            {
                this.cornerTerrainMovement = Vector2.zero;
            }
        }
    }

    /// <summary>
    /// Snaps the camera to the player at z -10, clipped to the world. There is no smoothing.
    /// </summary>
    public void SetCameraToPlayer()
    {
        Vector3 position = base.transform.position;
        position.z = -10f;
        ActiveComponent.Controller.Camera.transform.position = this.ClipCameraPositionToWorld(position);
    }

    /// <summary>
    /// Shifts the camera so the half-screen stays within a margin of 7.5 plus 0.5 beyond the map,
    /// giving the range -8 to MapWidth + 7. For example, with MapWidth 100, half-width 10 and x
    /// 100, the right edge 110 exceeds 107, so x shifts by -3 to 97. If both sides overflow, the
    /// right and top shifts win.
    /// </summary>
    public Vector3 ClipCameraPositionToWorld(Vector3 pos)
    {
        Vector3 currentHalfScreenSize = ActiveComponent.Controller.Camera.CurrentHalfScreenSize;
        float num = 0f;
        float num2 = 0f;
        float num3 = 7.5f;
        float num4 = (float)ActiveComponent.Model.CurrentData.MapWidth + num3;
        if (pos.x - currentHalfScreenSize.x < -num3 - 0.5f)
        {
            num = -num3 - 0.5f - pos.x + currentHalfScreenSize.x;
        }
        if (pos.x + currentHalfScreenSize.x > num4 - 0.5f)
        {
            num = num4 - 0.5f - pos.x - currentHalfScreenSize.x;
        }
        if (pos.y - currentHalfScreenSize.y < -num3 - 0.5f)
        {
            num2 = -num3 - 0.5f - pos.y + currentHalfScreenSize.y;
        }
        if (pos.y + currentHalfScreenSize.y > num4 - 0.5f)
        {
            num2 = num4 - 0.5f - pos.y - currentHalfScreenSize.y;
        }
        // In editor, scenario and tutorial modes, an axis where the map is smaller than the screen
        // is centred on the map instead. For example, a width of 20 centres x at 9.5.
        if (ActiveComponent.Model.IsEditor || ActiveComponent.Model.IsScenario || ActiveComponent.Model.IsTutorial)
        {
            if ((float)ActiveComponent.Model.CurrentData.MapWidth / 2f < currentHalfScreenSize.x)
            {
                pos.x = ((float)ActiveComponent.Model.CurrentData.MapWidth - 1f) / 2f;
                num = 0f;
            }
            if ((float)ActiveComponent.Model.CurrentData.MapHeight / 2f < currentHalfScreenSize.y)
            {
                pos.y = ((float)ActiveComponent.Model.CurrentData.MapHeight - 1f) / 2f;
                num2 = 0f;
            }
        }
        pos += new Vector3(num, num2, 0f);
        return pos;
    }

    /// <summary>
    /// Returns quietly while the controller or its camera is missing. Otherwise it places the
    /// camera over the player's current transform position, clipped to the world.
    /// </summary>
    private void MoveCamera()
    {
        if (ActiveComponent.Controller == null)
        {
            return;
        }
        if (ActiveComponent.Controller.Camera == null)
        {
            return;
        }
        Vector3 vector = ActiveComponent.Controller.Camera.transform.position;
        Vector3 vector2 = new Vector3(base.transform.position.x, base.transform.position.y, -10f);
        vector += (vector2 - vector) * this.LERPSpeed * Time.deltaTime;
        ActiveComponent.Controller.Camera.transform.position = this.ClipCameraPositionToWorld(vector2);
    }

    /// <summary>
    /// Runs each physics step. RunningFastManually is reset first, so it stays false whenever an
    /// open menu, report, focused input field or visible comic view makes the step return early.
    /// </summary>
    private void FixedUpdate()
    {
        this.RunningFastManually = false;
        if (ActiveComponent.Controller == null)
        {
            return;
        }
        if (ActiveComponent.Controller.InGameMenu == null)
        {
            return;
        }
        if (ActiveComponent.Controller.InGameMenu.acEnabled)
        {
            return;
        }
        if (ActiveComponent.Controller.Report.acEnabled)
        {
            return;
        }
        if (ActiveComponent.Model.InputFieldSelected != 0)
        {
            return;
        }
        if (ActiveComponent.Controller.ComicsView.gameObject.activeSelf)
        {
            return;
        }
        // The groups are checked in order, so a later one overrides an earlier one: down wins over
        // up and right wins over left. Each value is -1, 0 or 1.
        this.horizontalInput = 0f;
        this.verticalInput = 0f;
        using (List<KeyCode>.Enumerator enumerator = new List<KeyCode>(ActiveComponent.Model.GlobalData.InputController.GetControls("MOVE_UP")).GetEnumerator())
        {
            while (enumerator.MoveNext())
            {
                if (Input.GetKey(enumerator.Current))
                {
                    this.verticalInput = 1f;
                    break;
                }
            }
        }
        using (List<KeyCode>.Enumerator enumerator = new List<KeyCode>(ActiveComponent.Model.GlobalData.InputController.GetControls("MOVE_DOWN")).GetEnumerator())
        {
            while (enumerator.MoveNext())
            {
                if (Input.GetKey(enumerator.Current))
                {
                    this.verticalInput = -1f;
                    break;
                }
            }
        }
        using (List<KeyCode>.Enumerator enumerator = new List<KeyCode>(ActiveComponent.Model.GlobalData.InputController.GetControls("MOVE_LEFT")).GetEnumerator())
        {
            while (enumerator.MoveNext())
            {
                if (Input.GetKey(enumerator.Current))
                {
                    this.horizontalInput = -1f;
                    break;
                }
            }
        }
        using (List<KeyCode>.Enumerator enumerator = new List<KeyCode>(ActiveComponent.Model.GlobalData.InputController.GetControls("MOVE_RIGHT")).GetEnumerator())
        {
            while (enumerator.MoveNext())
            {
                if (Input.GetKey(enumerator.Current))
                {
                    this.horizontalInput = 1f;
                    break;
                }
            }
        }
        // With no input, standing time accumulates only after the first move of the session and
        // while no window is open. The camera is resnapped when PageUp, PageDown or the mouse
        // wheel is used. The step still runs, with zero movement.
        if (Mathf.Abs(this.horizontalInput) < 0.01f && Mathf.Abs(this.verticalInput) < 0.01f)
        {
            if (!ActiveComponent.Model.WindowOpened && ActiveComponent.Model.MovedThisSession)
            {
                this.StandingTimer += Time.fixedDeltaTime;
            }
            this.Movement = Vector2.zero;
            this.IsoRenderer.SetDirection(Vector3.zero, false, false);
            if (Input.GetKey(KeyCode.PageDown) || Input.GetKey(KeyCode.PageUp) || Input.mouseScrollDelta != Vector2.zero)
            {
                this.SetCameraToPlayer();
            }
        }
        else
        {
            // The first movement of the session fires PlayerMovedEvent once. Standing longer than
            // 30 seconds is reported when movement resumes, and then the timer resets.
            if (!ActiveComponent.Model.MovedThisSession)
            {
                ActiveComponent.Model.MovedThisSession = true;
                ActiveComponent.Controller.PlayerMovedEvent();
            }
            if (this.StandingTimer > 30f)
            {
                ActiveComponent.Controller.TimeLongStationary(this.StandingTimer);
            }
            this.StandingTimer = 0f;
        }
        // The model position is resynced from the transform. vector3Int is the cell at the start
        // of the step and later becomes _lastCoordinate.
        ActiveComponent.Model.CurrentData.PlayerPos = base.transform.position;
        Vector3Int vector3Int = Logic.WorldToCell(ActiveComponent.Model.CurrentData.PlayerPos);
        Building buildingClamp = Logic.GetBuildingClamp(vector3Int);
        this.inputVector = new Vector2(this.horizontalInput, this.verticalInput);
        // Clamping keeps diagonal speed equal to straight speed: (1, 1) becomes about (0.707,
        // 0.707).
        this.inputVector = Vector2.ClampMagnitude(this.inputVector, 1f);
        bool usingHoverBoard = false;
        bool usingJetPack = false;
        if (ActiveComponent.Model.IsEditor)
        {
            // Editor mode moves at six times the base speed and skips the run, hoverboard and
            // jetpack rules.
            this.curMovementSpeed = this.movementSpeed * 6f;
        }
        else
        {
            // With RunToggle set, each press of the speed group flips fast mode. Otherwise fast
            // mode lasts only while the group is held.
            if (ActiveComponent.Model.GlobalData.InputController.RunToggle)
            {
                if (Helper.CheckGroupPressedDown("MOVE_SPEED"))
                {
                    ActiveComponent.Model.CurrentData.IsPlayerUsingFastMoveMode = !ActiveComponent.Model.CurrentData.IsPlayerUsingFastMoveMode;
                }
            }
            else
            {
                ActiveComponent.Model.CurrentData.IsPlayerUsingFastMoveMode = Helper.CheckGroupPressed("MOVE_SPEED");
            }
            if (ActiveComponent.Model.CurrentData.IsPlayerUsingFastMoveMode || ActiveComponent.Model.UsingJetPack)
            {
                Vector3Int playerCell = ActiveComponent.Model.CurrentData.PlayerCell;
                // The impassable list is matched as a string containing the biome name followed by
                // a semicolon. On passable ground, fast mode gives twice the base speed with a
                // researched hoverboard (times the upgrade multiplier if HOVERBOARD_SPEED is
                // researched), or 1.3 times without one.
                if (!ActiveComponent.StaticData.Settings.ImpassableBioms.Contains(ActiveComponent.Model.CurrentData.Bioms[playerCell.z][playerCell.x, playerCell.y] + ";"))
                {
                    this.curMovementSpeed = this.movementSpeed;
                    if (Logic.IsHoverboardResearched())
                    {
                        this.curMovementSpeed *= 2f;
                        BuildingUpgrade upgrade = ActiveComponent.Model.CurrentData.Upgrades.Find((BuildingUpgrade i) => i.Id == "HOVERBOARD_SPEED");
                        if (upgrade.IsResearched())
                        {
                            this.curMovementSpeed *= upgrade.EffectMult;
                        }
                        usingHoverBoard = true;
                    }
                    else
                    {
                        this.curMovementSpeed *= 1.3f;
                        this.RunningFastManually = true;
                    }
                }
                else if (Logic.IsJetPackResearched())
                {
                    float num = this.movementSpeed;
                    BuildingUpgrade upgrade = ActiveComponent.Model.CurrentData.Upgrades.Find((BuildingUpgrade i) => i.Id == "JETPACK_SPEED");
                    if (upgrade.IsResearched())
                    {
                        num *= upgrade.EffectMult;
                    }
                    // Over impassable biome with a jetpack, the speed shrinks by a factor of (1 -
                    // 2 * dt) each step, down to half of the base times any JETPACK_SPEED
                    // multiplier. For example, with dt 0.02 a speed of 2 becomes 1.92. This relies
                    // on curMovementSpeed carrying over from earlier steps.
                    this.curMovementSpeed = Mathf.Max(0.5f * num, this.curMovementSpeed - 2f * this.curMovementSpeed * Time.fixedDeltaTime);
                    usingJetPack = true;
                }
                else
                {
                    this.curMovementSpeed = this.movementSpeed;
                }
            }
            else
            {
                this.curMovementSpeed = this.movementSpeed;
            }
        }
        // Proposed step for this tick. Every fallback below recomputes it from PlayerPos, never
        // from the transform.
        this.Movement = this.inputVector * this.curMovementSpeed;
        this.newPosMove = ActiveComponent.Model.CurrentData.PlayerPos + this.Movement * Time.fixedDeltaTime;
        this.IsoRenderer.SetDirection(this.Movement, usingHoverBoard, usingJetPack);
        this.cell = Logic.WorldToCell(this.newPosMove);
        // The visual part of the walk check is skipped when the target falls in a different cell
        // from the recorded PlayerCell.
        this.canWalk = this.CheckMovePosition(this.newPosMove, this.cell, ActiveComponent.Model.CurrentData.PlayerCell != this.cell);
        this.cornerTerrainMovement = Vector2.zero;
        // If the move is blocked only by the visual check and stays inside the same cell, corner
        // deflection is tried first.
        if (!this.canWalk && this.CheckMovePosition(this.newPosMove, this.cell, true) && ActiveComponent.Model.CurrentData.PlayerCell == this.cell)
        {
            this.TryModifyCornerMovement(this.cell);
        }
        Vector2 new2MovePos = Vector2.zero;
        bool movedCloserToBuilding = false;
        Vector2 vector = Vector2.zero;
        // While blocked, vector holds the step that will actually be applied. Each fallback writes
        // vector and canWalk, and cell where it tests a new position.
        if (!this.canWalk)
        {
            vector = this.Movement * Time.fixedDeltaTime;
            Building building = null;
            if (Logic.IsOnMap(this.cell))
            {
                building = Logic.GetBuildingClamp(this.cell);
            }
            // The target is on the map and on passable biome. If a building is there, the player
            // slides toward its closest corner along one axis; otherwise x-only and then y-only
            // steps are tried.
            if (Logic.IsOnMap(this.cell) && !ActiveComponent.StaticData.Settings.ImpassableBioms.Contains(ActiveComponent.Model.CurrentData.Bioms[(int)ActiveComponent.Model.CurrentData.CurDepth][this.cell.x, this.cell.y] + ";"))
            {
                if (building != null)
                {
                    movedCloserToBuilding = true;
                    new2MovePos = Logic.ClosestCorner(building, ActiveComponent.Model.CurrentData.PlayerPos, this.newPosMove);
                    new2MovePos -= ActiveComponent.Model.CurrentData.PlayerPos;
                    float num2 = (float)building.Data.Width;
                    float num3 = (float)building.Data.Height;
                    // An odd Angle means a quarter turn, so the footprint's width and height swap.
                    if (building.Angle % 2 == 1)
                    {
                        num2 = (float)building.Data.Height;
                        num3 = (float)building.Data.Width;
                    }
                    // Keeps the axis whose offset is smaller relative to the footprint. For a 2 by
                    // 4 building and an offset of (1, 1), 0.5 exceeds 0.25, so x is zeroed and the
                    // slide runs along y. The result is normalised to one step at the current
                    // speed.
                    if (Mathf.Abs(new2MovePos.x) / num2 < Mathf.Abs(new2MovePos.y) / num3)
                    {
                        new2MovePos.y = 0f;
                    }
                    else
                    {
                        new2MovePos.x = 0f;
                    }
                    new2MovePos = new2MovePos.normalized;
                    new2MovePos *= Time.fixedDeltaTime * this.curMovementSpeed;
                    vector = new2MovePos;
                    this.cell = Logic.WorldToCell(ActiveComponent.Model.CurrentData.PlayerPos + vector);
                    // The slide is accepted without a walk check. movedCloserToBuilding also
                    // exempts it from the edge clamp below.
                    this.canWalk = true;
                }
                else
                {
                    this.canWalk = false;
                    new2MovePos = Vector2.zero;
                    this.canWalk = false;
                    Vector2 vector3 = Vector2.zero;
                    if (Mathf.Abs(this.Movement.x) > 0.001f)
                    {
                        vector3 = this.Movement * Time.fixedDeltaTime;
                        vector3.y = 0f;
                        Vector2 newPos = ActiveComponent.Model.CurrentData.PlayerPos + vector3;
                        this.cell = Logic.WorldToCell(newPos);
                        this.canWalk = this.CheckMovePosition(newPos, this.cell, false);
                    }
                    if (!this.canWalk && Mathf.Abs(this.Movement.y) > 0.001f)
                    {
                        vector3 = this.Movement * Time.fixedDeltaTime;
                        vector3.x = 0f;
                        Vector2 newPos2 = ActiveComponent.Model.CurrentData.PlayerPos + vector3;
                        this.cell = Logic.WorldToCell(newPos2);
                        this.canWalk = this.CheckMovePosition(newPos2, this.cell, false);
                    }
                    if (this.canWalk)
                    {
                        vector = vector3;
                    }
                    else
                    {
                        vector = Vector2.zero;
                    }
                }
            }
            else if (ActiveComponent.Model.UsingJetPack && Logic.IsOnMap(this.cell) && ActiveComponent.StaticData.Settings.ImpassableBioms.Contains(ActiveComponent.Model.CurrentData.Bioms[(int)ActiveComponent.Model.CurrentData.CurDepth][this.cell.x, this.cell.y] + ";") && building != null)
            {
                movedCloserToBuilding = true;
                new2MovePos = Logic.ClosestCorner(building, ActiveComponent.Model.CurrentData.PlayerPos, this.newPosMove);
                new2MovePos -= ActiveComponent.Model.CurrentData.PlayerPos;
                float num2 = (float)building.Data.Width;
                float num3 = (float)building.Data.Height;
                if (building.Angle % 2 == 1)
                {
                    num2 = (float)building.Data.Height;
                    num3 = (float)building.Data.Width;
                }
                if (Mathf.Abs(new2MovePos.x) / num2 < Mathf.Abs(new2MovePos.y) / num3)
                {
                    new2MovePos.y = 0f;
                }
                else
                {
                    new2MovePos.x = 0f;
                }
                new2MovePos = new2MovePos.normalized;
                new2MovePos *= Time.fixedDeltaTime * this.curMovementSpeed;
                vector = new2MovePos;
                this.cell = Logic.WorldToCell(ActiveComponent.Model.CurrentData.PlayerPos + vector);
                this.canWalk = true;
            }
            else
            {
                new2MovePos = Vector2.zero;
                this.canWalk = false;
                Vector2 vector5 = Vector2.zero;
                this.wasCollisionWithCorner = false;
                this.TryModifyCornerMovement(this.cell);
                if (this.cornerTerrainMovement != Vector2.zero)
                {
                    vector5 = this.cornerTerrainMovement * Time.fixedDeltaTime;
                    this.newPosMove = ActiveComponent.Model.CurrentData.PlayerPos + vector5;
                    this.cell = Logic.WorldToCell(this.newPosMove);
                    this.canWalk = this.CheckMovePosition(this.newPosMove, this.cell, false);
                    if (!this.canWalk)
                    {
                        if (Mathf.Abs(this.cornerTerrainMovement.x) > 0.001f)
                        {
                            vector5 = this.cornerTerrainMovement * Time.fixedDeltaTime;
                            vector5.y = 0f;
                            this.newPosMove = ActiveComponent.Model.CurrentData.PlayerPos + vector5;
                            this.cell = Logic.WorldToCell(this.newPosMove);
                            this.canWalk = this.CheckMovePosition(this.newPosMove, this.cell, false);
                        }
                        if (!this.canWalk && Mathf.Abs(this.cornerTerrainMovement.y) > 0.001f)
                        {
                            vector5 = this.cornerTerrainMovement * Time.fixedDeltaTime;
                            vector5.x = 0f;
                            this.newPosMove = ActiveComponent.Model.CurrentData.PlayerPos + vector5;
                            this.cell = Logic.WorldToCell(this.newPosMove);
                            this.canWalk = this.CheckMovePosition(this.newPosMove, this.cell, false);
                        }
                    }
                }
                if (!this.canWalk && Mathf.Abs(this.Movement.x) > 0.001f)
                {
                    vector5 = this.Movement * Time.fixedDeltaTime;
                    vector5.y = 0f;
                    this.newPosMove = ActiveComponent.Model.CurrentData.PlayerPos + vector5;
                    this.cell = Logic.WorldToCell(this.newPosMove);
                    this.canWalk = this.CheckMovePosition(this.newPosMove, this.cell, false);
                }
                if (!this.canWalk && Mathf.Abs(this.Movement.y) > 0.001f)
                {
                    vector5 = this.Movement * Time.fixedDeltaTime;
                    vector5.x = 0f;
                    this.newPosMove = ActiveComponent.Model.CurrentData.PlayerPos + vector5;
                    this.cell = Logic.WorldToCell(this.newPosMove);
                    this.canWalk = this.CheckMovePosition(this.newPosMove, this.cell, false);
                }
                // cornerTerrainMovement is cleared so a deflection never carries into the next
                // step.
                this.cornerTerrainMovement = Vector2.zero;
                if (this.canWalk)
                {
                    vector = vector5;
                }
                else
                {
                    vector = Vector2.zero;
                }
            }
            // Final guard: a step whose cell ends up off the map is cancelled and the player stays
            // put.
            if (this.canWalk)
            {
                if (Logic.IsOnMap(this.cell))
                {
                    this.newPosMove = ActiveComponent.Model.CurrentData.PlayerPos + vector;
                }
                else
                {
                    this.canWalk = false;
                    this.newPosMove = ActiveComponent.Model.CurrentData.PlayerPos;
                }
            }
        }
        // Only a walkable result is committed. When blocked, the transform, PlayerCell and camera
        // keep their values.
        if (this.canWalk)
        {
            // When moving upward on a cell with HeightMap below 1, without a jetpack or building
            // slide, the player's y is capped. The cap applies only if the cell above and both of
            // its diagonal neighbours are IMPASSABLE or off the map, and the step would cross from
            // at or below cell.y to above it.
            if (ActiveComponent.Model.CurrentData.HeightMap[this.cell.z][this.cell.x, this.cell.y] < 1 && !movedCloserToBuilding && !ActiveComponent.Model.UsingJetPack && this.newPosMove.y > base.transform.position.y && Logic.IsOnMap(this.cell.x, this.cell.y + 1, -1) && ActiveComponent.Model.CurrentData.Bioms[this.cell.z][this.cell.x, this.cell.y + 1] == "IMPASSABLE")
            {
                int num4 = 0;
                Vector3Int vector3Int2 = this.cell + Vector3Int.left + Vector3Int.up;
                Vector3Int vector3Int3 = this.cell + Vector3Int.right + Vector3Int.up;
                if (Logic.IsOnMap(vector3Int2))
                {
                    if (ActiveComponent.Model.CurrentData.Bioms[this.cell.z][vector3Int2.x, vector3Int2.y] == "IMPASSABLE")
                    {
                        num4++;
                    }
                }
                else
                {
                    num4++;
                }
                if (Logic.IsOnMap(vector3Int3))
                {
                    if (ActiveComponent.Model.CurrentData.Bioms[this.cell.z][vector3Int3.x, vector3Int3.y] == "IMPASSABLE")
                    {
                        num4++;
                    }
                }
                else
                {
                    num4++;
                }
                if (num4 == 2 && this.newPosMove.y - (float)this.cell.y > 0f && base.transform.position.y - (float)this.cell.y <= 0f)
                {
                    this.newPosMove.y = (float)this.cell.y;
                }
            }
            // The tile window is redrawn only when the starting cell differs from the previous
            // step's. It is centred on the camera as it stood before this step's camera move.
            if (this._lastCoordinate != vector3Int)
            {
                Vector3Int playerCell2 = new Vector3Int(Mathf.RoundToInt(ActiveComponent.Controller.Camera.transform.position.x), Mathf.RoundToInt(ActiveComponent.Controller.Camera.transform.position.y), ActiveComponent.Model.CurrentData.CurDepth);
                this.UpdatePlayerCellForRedraw(playerCell2, false);
            }
            this._lastCoordinate = vector3Int;
            base.transform.position = this.newPosMove;
            // TilesTravaled grows by one for each cell change. The equality test unlocks the
            // achievement only on the exact step that reaches the configured count.
            if (ActiveComponent.Model.CurrentData.PlayerCell != this._lastCoordinate)
            {
                ActiveComponent.Model.CurrentData.TilesTravaled++;
                if (ActiveComponent.Model.CurrentData.TilesTravaled == ActiveComponent.StaticData.Settings.MarsWalkingAchievement)
                {
                    Logic.UnlockAchievement("AROUND_MARS", false);
                }
            }
            ActiveComponent.Model.CurrentData.PlayerCell = this._lastCoordinate;
            // Refreshes an active brush with false here, where the zoom and redraw paths pass
            // true.
            if (ActiveComponent.Controller.MapController.Brush != null)
            {
                ActiveComponent.Controller.MapController.Dirty = true;
                ActiveComponent.Controller.MapController.BrushUpdate(false);
            }
            // The camera follows only after a committed move.
            this.MoveCamera();
        }
    }

    /// <summary>
    /// Found among the children and initialised in OnInit; FixedUpdate sends it the facing and the
    /// hoverboard and jetpack flags.
    /// </summary>
    public IsometricCharacterRenderer IsoRenderer;

    /// <summary>
    /// Base speed in world units per second; OnInit replaces it with the configured default.
    /// </summary>
    private float movementSpeed = 1f;

    /// <summary>
    /// int.MaxValue in every component, so the first UpdatePlayerCellForRedraw takes the
    /// depth-change path and fills the whole window.
    /// </summary>
    private Vector3Int lastMapUpdatePosition = Vector3Int.one * 2147483647;

    /// <summary>
    /// Cell at the start of the last committed step; compared each tick to decide when to redraw.
    /// </summary>
    private Vector3Int _lastCoordinate;

    /// <summary>
    /// Last centre passed to UpdatePlayerCellForRedraw; TileVisible measures against it outside
    /// zooming.
    /// </summary>
    private Vector3Int newPos = Vector3Int.zero;

    /// <summary>
    /// Half-height of the active tile window; OnInit and SetVisualSize overwrite this initial
    /// value.
    /// </summary>
    public int tilesDrawPerY = 45;

    /// <summary>
    /// Half-width of the active tile window, padded by hack after SetVisualSize.
    /// </summary>
    public int tilesDrawPerX = 45;

    /// <summary>
    /// Walk-check result for the current candidate step; the fallbacks overwrite it in sequence.
    /// </summary>
    private bool canWalk;

    /// <summary>
    /// Margin added to requested sizes in SetVisualSize and subtracted in TileVisible; OnInit sets
    /// it to 14.
    /// </summary>
    private int hack = 9;

    private int left = -1;

    private int right = -1;

    private int top = -1;

    private int bot = -1;

    /// <summary>
    /// True only while SetVisualSize is running.
    /// </summary>
    private bool zoming;

    /// <summary>
    /// Requested width plus hack, read by TileVisible during zooming.
    /// </summary>
    private int newSizeX;

    private int newSizeY;

    /// <summary>
    /// Seconds without input since the last move, counted in fixed steps.
    /// </summary>
    public float StandingTimer;

    public bool cameraConnected;

    /// <summary>
    /// Clamped input direction; TryModifyCornerMovement may replace it with a diagonal.
    /// </summary>
    private Vector2 inputVector;

    /// <summary>
    /// Cell of the candidate position, shared with TryModifyCornerMovement.
    /// </summary>
    private Vector3Int cell;

    /// <summary>
    /// Velocity of the current step, in world units per second.
    /// </summary>
    public Vector2 Movement;

    /// <summary>
    /// Speed chosen this step; it persists between steps for the jetpack decay.
    /// </summary>
    private float curMovementSpeed;

    /// <summary>
    /// Candidate position for this step, which becomes the transform position on commit.
    /// </summary>
    private Vector3 newPosMove;

    private bool wasCollisionWithCorner;

    /// <summary>
    /// Velocity from corner deflection; zero when no deflection applies or it is blocked.
    /// </summary>
    private Vector2 cornerTerrainMovement = Vector2.zero;

    private float horizontalInput;

    private float verticalInput;

    /// <summary>
    /// True only on steps where fast mode runs without a hoverboard on passable ground.
    /// </summary>
    public bool RunningFastManually;

    public float LERPSpeed = 20f;
}
