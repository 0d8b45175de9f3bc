/*
 * Holds a map object's footprint, visual and grid sizes (defaulting to -1), depth, and jagged
 * input and output arrays, plus fields for a cached save.
 */
using UnityEngine.Tilemaps;
using TMPro;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine;
using static Logic;
using static GlobalSettings;
using static ActiveComponent;
using Newtonsoft.Json;
using NumSharp;

public class MapObject : BaseKeyData
{
    public int Width = 1;
    public int Height = 1;
    public int VisualWidth = -1;
    public int VisualHeight = -1;
    public int GridWidth = -1;
    public int GridHeight = -1;
    public int Depth = 1;
    public int[][] Inputs;
    public int[][] Outputs;

    protected string prevSave = string.Empty;
    public bool PrevSaveValid;
}
