/*
 * Static game helpers. One is a table of tile offsets around a center for each named square grid,
 * built lazily. Others are input checks that fetch a group's keys from the model's input
 * controller and test them with Unity's Input. The rest turn a RectTransform's world corners into
 * rects.
 */
using System.Collections.Generic;
using UnityEngine;

public static class Helper
{
    /// <summary>
    /// Each name is width_height. Both parts must parse as ints, and names must be unique because
    /// they become dictionary keys.
    /// </summary>
    public static List<string> Grids = new List<string> { "3_3", "5_5", "7_7" };

    static Dictionary<string, List<Vector3Int>> gridTiles;

    public static Dictionary<string, List<Vector3Int>> GridTiles
    {
        get
        {
            // The table is built once, on the first read, so names added to Grids afterwards never
            // appear in it.
            if (gridTiles == null)
            {
                gridTiles = new Dictionary<string, List<Vector3Int>>();
                foreach (string grid in Grids)
                {
                    string[] size = grid.Split('_');
                    // Half sizes use integer division. For "5_5", w = h = 2, so x and y run from
                    // -2 to 2, and the 25 cells minus the center give 24 offsets; "3_3" gives 8.
                    int w = int.Parse(size[0]) / 2;
                    int h = int.Parse(size[1]) / 2;
                    List<Vector3Int> tiles = new List<Vector3Int>();
                    for (int x = -w; x <= w; x++)
                        for (int y = -h; y <= h; y++)
                            if (x != 0 || y != 0)
                                tiles.Add(new Vector3Int(x, y, 0));
                    gridTiles.Add(grid, tiles);
                }
            }
            return gridTiles;
        }
    }

    public static bool CheckGroupPressedDown(string group)
    {
        // True if any key bound to the group went down this frame; a group with no keys gives
        // false.
        foreach (KeyCode key in ActiveComponent.Model.GlobalData.InputController.GetControls(group))
            if (Input.GetKeyDown(key))
                return true;
        return false;
    }

    public static bool CheckGroupPressed(string group)
    {
        foreach (KeyCode key in ActiveComponent.Model.GlobalData.InputController.GetControls(group))
            if (Input.GetKey(key))
                return true;
        return false;
    }

    public static bool HotkeyWindowBlockOpened()
    {
        return ActiveComponent.Model.WindowOpened;
    }

    public static Vector3[] GetWorldCorners(this RectTransform rt)
    {
        Vector3[] corners = new Vector3[4];
        // This calls RectTransform's own array overload, which fills the corners as bottom-left,
        // top-left, top-right, bottom-right.
        rt.GetWorldCorners(corners);
        return corners;
    }

    public static Rect GetWorldRect(this RectTransform rt)
    {
        Vector3[] corners = GetWorldCorners(rt);
        // The position comes from the world bottom-left corner but the size from the local rect,
        // so scale is ignored; the lossy-scale variant below measures the size from the corners
        // instead.
        return new Rect(corners[0].x, corners[0].y, rt.rect.width, rt.rect.height);
    }

    public static Rect GetWorldRectWithLossyScale(RectTransform rt)
    {
        Vector3[] corners = GetWorldCorners(rt);
        return new Rect(corners[0].x, corners[0].y, corners[2].x - corners[0].x, corners[2].y - corners[0].y);
    }
}
