/*
 * Drives a Unity window for editing one airship: its name, primary and secondary colours, route
 * and subroute, the docks on its path, and a minimap of docks on its layer with the path drawn
 * between them. SetData must give the window a zeppelin before the redraw methods run, because
 * almost all of them read CurZeppelin. OnInit binds the scene objects and wires the listeners
 * once. Each simulation tick calls Redraw to refresh the status icon and pocket items, while
 * RedrawDocks rebuilds the dropdowns, the minimap and the dock strip. Dropdown option indices are
 * turned back into routes through the Routes and SubRoutes lists that RedrawRoutes builds next to
 * the options.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Localization;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ac = ActiveComponent;

public class ZeppelinWindow : ActiveComponent
{
    /// <summary>
    /// Fields marked SceneBind are filled by SceneBindContainer.BindObjects in OnInit from the
    /// given child path, so none of them can be used before OnInit has run.
    /// </summary>
    [SceneBind("Panel/CancelButton")]
    public Button CancelButton;

    [SceneBind("Panel/Header/TitleText", true)]
    public TMPro.TMP_Text TitleText;

    [SceneBind("Panel/Header/Wiki-transition", true)]
    public WikiHelper Wiki;

    [SceneBind("Panel/GroupBackAirship/Colors/ColorPrototype", true)]
    public RectTransform ColorPrototype;

    [SceneBind("Panel/GroupBackAirship/SecondaryColors/ColorPrototype", true)]
    public RectTransform SecondaryColorPrototype;

    [SceneBind("Panel/GroupBackAirship/Map", true)]
    public Button Map;

    [SceneBind("Panel/GroupBackAirship/Map/Zeppelin", true)]
    public Image Zeppelin;

    [SceneBind("Panel/GroupBackAirship/Map/DockPrototype", true)]
    public Image MapDockPrototype;

    [SceneBind("Panel/GroupBackAirship/Map/PathPrototype", true)]
    public Image MapPathPrototype;

    [SceneBind("Panel/GroupBackAirship/AirshipStock/Item", true)]
    public ZeppelinItemButton ItemPrototype;

    [SceneBind("Panel/GroupBackAirship/NameField", true)]
    public TMPro.TMP_InputField NameField;


    [SceneBind("Panel/GroupBackLogic/DocksPanel/Viewport/Content", true)]
    public RectTransform DocksContent;

    /// <summary>
    /// Bound to the same object as DocksContent; RedrawDocks reads its spacing when it works out
    /// the content width.
    /// </summary>
    [SceneBind("Panel/GroupBackLogic/DocksPanel/Viewport/Content", true)]
    public HorizontalLayoutGroup DocksContentGroup;
    [SceneBind("Panel/GroupBackLogic/DocksPanel/Viewport/Content/DockPrototype", true)]
    public InZeppelinDockView DockPrototype;

    [SceneBind("Panel/GroupBackLogic/DocksPanel/Viewport/Content/CommandAddBack/AddDock")]
    public Button AddDockBtn;
    [SceneBind("Panel/GroupBackLogic/DocksPanel/Viewport/Content/CommandAddBackU/AddDockU")]
    public Button AddDockUBtn;

    [SceneBind("Panel/GroupBackLogic/RouteSelect/RoutesDropdown")]
    public TMPro.TMP_Dropdown RoutesDropdown;

    [SceneBind("Panel/GroupBackLogic/RouteSelect/RoutesDropdown/Color")]
    public Image RoutesDropdownColor;

    [SceneBind("Panel/GroupBackLogic/RouteSelect/SubroutesDropdown")]
    public TMPro.TMP_Dropdown SubroutesDropdown;

    [SceneBind("Panel/GroupBackLogic/RouteSelect/SubroutesDropdown/Color")]
    public Image SubroutesDropdownColor;

    [SceneBind("Panel/GroupBackLogic/RouteSelect/OpenRoutes")]
    public Button OpenRoutes;

    /// <summary>
    /// The Warning image and WarningTooltip sit on one object; Redraw sets its sprite, tooltip key
    /// and colour together.
    /// </summary>
    [SceneBind("Panel/GroupBackAirship/Warning")]
    public Image Warning;

    [SceneBind("Panel/GroupBackAirship/Warning")]
    public TooltipHelper WarningTooltip;

    /// <summary>
    /// Holds one button per pocket of the current zeppelin. SetData rebuilds it, and Redraw indexes
    /// it by pocket number, so it must have Data.PocketsCount entries.
    /// </summary>
    List<ZeppelinItemButton> PocketItems = new List<ZeppelinItemButton>();
    /// <summary>
    /// Minimap dock markers, each named with its coordinate string so that RedrawDocksOnMap can
    /// find the ends of each path segment by name.
    /// </summary>
    List<GameObject> MapDocks = new List<GameObject>();
    List<GameObject> MapPath = new List<GameObject>();

    /// <summary>
    /// Zoom steps as multiples of defaultSize, indexed by SizeId; markerSizes uses the same index
    /// for marker scale. For example, SizeId 2 gives a map 3.7 times the default size with markers
    /// scaled by 6.
    /// </summary>
    float[] sizes = { 1, 2, 3.7f };
    float[] markerSizes = { 2, 4, 6 };
    public int SizeId = 0;

    /// <summary>
    /// Taken once in OnInit from the map's initial width and used for both width and height, so the
    /// map stays square at every zoom step.
    /// </summary>
    float defaultSize;

    /// <summary>
    /// Resets the zoom to step 0 and rebuilds the markers, because their positions and scale depend
    /// on the map's current world corners.
    /// </summary>
    public void SetDefaultMapSize()
    {
        ac.Controller.Tooltip.DisableTooltip();
        SizeId = 0;

        Map.GetComponent<RectTransform>().sizeDelta = new Vector2(defaultSize * sizes[SizeId], defaultSize * sizes[SizeId]);
        RedrawDocksOnMap();
    }
    /// <summary>
    /// Steps SizeId forward and wraps it, so from step 2 with add 1 it goes 3 % 3 = 0, then resizes
    /// the map and redraws its markers.
    /// </summary>
    void ChangeMapSize(int add = 1)
    {
        ac.Controller.Tooltip.DisableTooltip();
        SizeId += add;
        SizeId %= sizes.Length;
        Map.GetComponent<RectTransform>().sizeDelta = new Vector2(defaultSize * sizes[SizeId], defaultSize * sizes[SizeId]);
        RedrawDocksOnMap();
    }
    /// <summary>
    /// Places a UI object over a tile on the square map image. The shorter map axis is shifted by
    /// half the difference so the map sits centred. Example: a 200×100 map gives delta 50, so tile
    /// (10,20) becomes (10,70); divided by 200 that is (0.05,0.35), which is scaled by the map's
    /// world width and added to corner 0.
    /// </summary>
    void SetPointOnMap(Vector3Int coordinate, GameObject go)
    {
        var corners = Map.GetComponent<RectTransform>().GetWorldCorners();
        // Only rect.x is used for scaling below, which works because the map rect is kept square.
        Vector2 rect = new Vector2(corners[2].x - corners[1].x, corners[1].y - corners[0].y);
        float delta = Mathf.Max(ac.Model.CurrentData.MapWidth, ac.Model.CurrentData.MapHeight) - Mathf.Min(ac.Model.CurrentData.MapWidth, ac.Model.CurrentData.MapHeight);
        delta /= 2;
        float x = coordinate.x;
        float y = coordinate.y;

        if (ac.Model.CurrentData.MapWidth > ac.Model.CurrentData.MapHeight)
        {
            y += delta;
        }
        if (ac.Model.CurrentData.MapWidth < ac.Model.CurrentData.MapHeight)
        {
            x += delta;
        }

        Vector3 pos = new Vector3(x, y, 0);
        pos /= Mathf.Max(ac.Model.CurrentData.MapWidth, ac.Model.CurrentData.MapHeight);
        // The coordinate's z is ignored here; callers filter by layer themselves.
        go.transform.position = corners[0] + pos * rect.x;
    }

    protected override void OnInit()
    {
        SceneBindContainer.BindObjects(this, transform);
        CancelButton.onClick.AddListener(() =>
        {
            ac.Sound.Play("WINDOW_CLOSE_SOUND");
            Disable();
        });
        Map.onClick.AddListener(() =>
        {
            ac.Sound.Play("DEFAULT_SOUND");
            ChangeMapSize();
        });

        // Redraw runs on every simulation tick, but it returns at once while the window is not
        // active in the hierarchy.
        ac.Model.OnSimulationTick.AddListener(Redraw);

        AddDockBtn.onClick.AddListener(AddDock);
        AddDockUBtn.onClick.AddListener(AddDock);


        NameField.onValueChanged.AddListener(NameChanged);

        MapDockPrototype.gameObject.SetActive(false);
        MapPathPrototype.gameObject.SetActive(false);

        // Read before any zoom change, so defaultSize is the unscaled width.
        defaultSize = Map.transform.GetComponent<RectTransform>().sizeDelta.x;
        Map.GetComponent<PointerHelper>().PointerClick.AddListener(MiniMapClicked);

        // ZeppelinColors is a ';'-separated list. Each entry gets one button cloned from
        // ColorPrototype, and the entry's index is the scheme id stored on the zeppelin. Colors
        // keeps each button's parent, whose "Selected" child marks the current choice.
        List<string> ColorsList = ac.StaticData.Settings.ZeppelinColors.Split(';').ToList();
        int i = 0;
        foreach (var color in ColorsList)
        {
            var btn = UnityUtils.CloneUIElement(ColorPrototype.gameObject).GetComponentInChildren<Button>();
            Colors.Add(btn.transform.parent.gameObject);
            btn.GetComponent<Image>().color = color.GetUIColorAsNormalizaedFloat();
            // Copied so that each closure captures its own index and not the shared loop counter.
            int curId = i;
            btn.onClick.AddListener(() =>
            {
                ac.Sound.Play("DEFAULT_SOUND");
                if (CurZeppelin == null)
                {
                    return;
                }

                this.CurZeppelin.ColorScheme = curId;
                if (CurZeppelin == null)
                {
                    return;
                }
                ZeppelinViewController zpc = CurZeppelin.GetZeppelinView();
                if (zpc == null)
                {
                    return;
                }
                zpc.RedrawColor();
                foreach (var item in Colors)
                {
                    item.transform.Find("Selected").gameObject.SetActive(false);
                }
                btn.transform.parent.Find("Selected").gameObject.SetActive(true);
            });
            i++;
        }

        // Built the same way as the primary colours, from SecondaryZeppelinColors, with the index
        // stored as SecondaryColorScheme.
        List<string> SColorsList = ac.StaticData.Settings.SecondaryZeppelinColors.Split(';').ToList();
        i = 0;
        foreach (var color in SColorsList)
        {
            var btn = UnityUtils.CloneUIElement(SecondaryColorPrototype.gameObject).GetComponentInChildren<Button>();
            SecondaryColors.Add(btn.transform.parent.gameObject);
            btn.GetComponent<Image>().color = color.GetUIColorAsNormalizaedFloat();
            int curId = i;
            btn.onClick.AddListener(() =>
            {
                ac.Sound.Play("DEFAULT_SOUND");
                this.CurZeppelin.SecondaryColorScheme = curId;
                if (CurZeppelin == null)
                {
                    return;
                }
                ZeppelinViewController zpc = CurZeppelin.GetZeppelinView();
                if (zpc == null)
                {
                    return;
                }
                zpc.RedrawColor();
                foreach (var item in SecondaryColors)
                {
                    item.transform.Find("Selected").gameObject.SetActive(false);
                }
                btn.transform.parent.Find("Selected").gameObject.SetActive(true);
            });
            i++;
        }
        // The prototypes are hidden only after every clone has been made from them.
        ColorPrototype.gameObject.SetActive(false);
        SecondaryColorPrototype.gameObject.SetActive(false);

        // Closes this window before the routes window is opened.
        OpenRoutes.onClick.AddListener(() =>
        {
            Disable();
            ac.Controller.OpenRoutes();
        });

        SubroutesDropdown.onValueChanged.AddListener(SubRoutesDropDownChanged);
        RoutesDropdown.onValueChanged.AddListener(RoutesDropDownChanged);
    }
    /// <summary>
    /// Recolours the airship view and moves the "Selected" mark to the SecondaryColorScheme index.
    /// If the zeppelin has no view, it returns before touching the mark.
    /// </summary>
    void RedrawSecondaryColors()
    {
        ZeppelinViewController zpc = CurZeppelin.GetZeppelinView();
        if (zpc == null)
        {
            return;
        }
        if (zpc != null)
        {
            zpc.RedrawColor();
        }

        foreach (var item in SecondaryColors)
        {
            item.transform.Find("Selected").gameObject.SetActive(false);
        }
        SecondaryColors[CurZeppelin.SecondaryColorScheme].transform.Find("Selected").gameObject.SetActive(true);
    }
    /// <summary>
    /// Works the same way as RedrawSecondaryColors, for the primary ColorScheme and the Colors
    /// list.
    /// </summary>
    void RedrawColors()
    {
        ZeppelinViewController zpc = CurZeppelin.GetZeppelinView();
        if (zpc == null)
        {
            return;
        }
        zpc.RedrawColor();

        foreach (var item in Colors)
        {
            item.transform.Find("Selected").gameObject.SetActive(false);
        }
        Colors[CurZeppelin.ColorScheme].transform.Find("Selected").gameObject.SetActive(true);
    }
    /// <summary>
    /// RedrawRoutes fills these lists in step with the dropdown options, so an option index is also
    /// a list index. Routes[0] is null and stands for the "not on route" option.
    /// </summary>
    List<string> RoutesNames;
    List<string> SubRoutesNames;
    List<ZeppelinRouteWithSubroutes> Routes;
    List<ZeppelinRoute> SubRoutes;
    /// <summary>
    /// A null entry takes the zeppelin off its current route, if it has one. Any other entry is
    /// ignored when it is already the zeppelin's route. Otherwise the pockets are dropped, the
    /// zeppelin leaves its old route and joins the new route's first subroute, and the colours are
    /// refreshed.
    /// </summary>
    void RoutesDropDownChanged(int value)
    {
        ac.Sound.Play("DROPDOWN_SOUND");
        if (Routes[value] == null)
        {
            if (CurZeppelin.RouteId == -1)
            {
                return;
            }
            // The old route is looked up by RouteId, skipping the null placeholder at index 0.
            ZeppelinRouteWithSubroutes r = Routes.Find(i => i != null && i.RouteId == CurZeppelin.RouteId);
            if (r != null)
            {
                r.RemoveZeppelin(CurZeppelin);
            }
            CurZeppelin.SetRoute(null);
            Redraw();
            RedrawDocks();
            RedrawSecondaryColors();
            RedrawColors();
        }
        else
        {
            if (CurZeppelin.RouteId == Routes[value].RouteId)
            {
                return;
            }

            CurZeppelin.DropPockets();

            ZeppelinRouteWithSubroutes r = Routes.Find(i => i != null && i.RouteId == CurZeppelin.RouteId);
            if (r != null)
            {
                r.RemoveZeppelin(CurZeppelin);
            }

            // The first subroute is the default one. The primary colour comes from the route and
            // the secondary colour from that subroute.
            ZeppelinRoute ir = Routes[value].SubRoutes[0];
            CurZeppelin.SecondaryColorScheme = ir.SecondaryColorScheme;
            CurZeppelin.ColorScheme = Routes[value].ColorScheme;
            CurZeppelin.SetRoute(ir);
            Redraw();
            RedrawDocks();
            RedrawSecondaryColors();
            RedrawColors();
        }
    }
    /// <summary>
    /// Moves the zeppelin to another subroute of the same route. It finds the old subroute by
    /// SubRouteId and removes the zeppelin from it, and only the secondary colour changes.
    /// Reselecting the current subroute does nothing.
    /// </summary>
    void SubRoutesDropDownChanged(int value)
    {
        ac.Sound.Play("DROPDOWN_SOUND");
        if (CurZeppelin.SubRouteId == SubRoutes[value].SubRouteId)
        {
            return;
        }
        var r = SubRoutes.Find(i => i.SubRouteId == CurZeppelin.SubRouteId);
        if(r != null)
        {
            r.RemoveZeppelin(CurZeppelin);
        }
        CurZeppelin.SetSubRoute(SubRoutes[value]);
        CurZeppelin.SecondaryColorScheme = SubRoutes[value].SecondaryColorScheme;
        RedrawDocks();
        RedrawSecondaryColors();
    }
    /// <summary>
    /// Button.onClick reacts only to left clicks, so right clicks reach this handler through
    /// PointerHelper. The sound plays for every button, but only a right click changes the map size
    /// here.
    /// </summary>
    private void MiniMapClicked(PointerEventData pointerEventData)
    {
        ac.Sound.Play("DEFAULT_SOUND");
        if (pointerEventData.button == PointerEventData.InputButton.Right)
        {
            ChangeMapSize();
        }
    }
    /// <summary>
    /// onValueChanged fires on every edit, so the name and PrevSaveValid are updated on each
    /// keystroke.
    /// </summary>
    void NameChanged(string value)
    {
        CurZeppelin.PrevSaveValid = false;
        CurZeppelin.Name = value;
    }

    void Update()
    {
        if (!gameObject.activeSelf)
        {
            return;
        }
        if (ac.Model == null)
        {
            return; 
        }
        // This flag is set before the zeppelin check, so it is raised even when no zeppelin is
        // shown.
        if (NameField.isFocused)
        {
            ac.Model.InputFieldSelected = 2;
        }
        if (CurZeppelin == null)
        {
            return;
        }

        SetPointOnMap(CurZeppelin.Coordinate, Zeppelin.gameObject);
        // Returning here keeps the map-size key and the dropdown colouring from running while the
        // name is being typed.
        if (NameField.isFocused)
        {
            return;
        }

        if (Helper.CheckGroupPressedDown("KEYS_MAP_SIZE"))
        {
            ChangeMapSize();
        }
        if (CurZeppelin.RouteId == -1)
        {
            RoutesDropdownColor.gameObject.SetActive(false);
        }
        else
        {
            RoutesDropdownColor.gameObject.SetActive(true);
            ZeppelinRouteWithSubroutes r = ac.Model.CurrentData.ZeppelinRoutes.Find(i => i.RouteId == CurZeppelin.RouteId);
            if (r != null)
            {
                // The settings string is split on every frame, and ColorScheme indexes into the
                // resulting list.
                RoutesDropdownColor.color = ac.StaticData.Settings.ZeppelinColors.Split(';')[r.ColorScheme].GetUIColorAsNormalizaedFloat();
            }
            var ir = r.SubRoutes.Find(i => i.SubRouteId == CurZeppelin.SubRouteId);
            if (ir != null)
            {
                SubroutesDropdownColor.color = ac.StaticData.Settings.SecondaryZeppelinColors.Split(';')[ir.SecondaryColorScheme].GetUIColorAsNormalizaedFloat();
            }

            // TMP_Dropdown creates the "Dropdown List" child only while the list is open. Its
            // items sit under Viewport/Content and are named "Item i: caption", and that name is
            // matched here to colour each open item.
            if (SubroutesDropdown.transform.Find("Dropdown List") != null)
            {
                for (int i = 0; i < SubRoutes.Count; i++)
                {
                    foreach (Transform t in SubroutesDropdown.transform.Find("Dropdown List").GetChild(0).GetChild(0))
                    {
                        if (t.gameObject.name == "Item " + i+": "+ SubRoutesNames[i])
                        {
                            t.Find("Color").GetComponent<Image>().color = ac.StaticData.Settings.SecondaryZeppelinColors.Split(';')[SubRoutes[i].SecondaryColorScheme].GetUIColorAsNormalizaedFloat();
                        }
                    }
                }
            }
        }

        if (RoutesDropdown.transform.Find("Dropdown List") != null)
        {
            for (int i = 0; i < Routes.Count; i++)
            {
                foreach (Transform t in RoutesDropdown.transform.Find("Dropdown List").GetChild(0).GetChild(0))
                {
                    if (t.gameObject.name == "Item " + i + ": " + RoutesNames[i])
                    {
                        Transform f = t.Find("RouteColor");
                        // The null "not on route" entry has no colour swatch.
                        if (Routes[i] != null)
                        {
                            f.gameObject.SetActive(true);
                            f.GetComponent<Image>().color =  ac.StaticData.Settings.ZeppelinColors.Split(';')[Routes[i].ColorScheme].GetUIColorAsNormalizaedFloat();
                        }
                        else
                        {
                            f.gameObject.SetActive(false);
                        }
                    }
                }
            }
        }
    }
    /// <summary>
    /// Handles both add buttons. It appends a dock through AddNextDock and rebuilds the dock strip
    /// and minimap.
    /// </summary>
    void AddDock()
    {
        ac.Sound.Play("DEFAULT_SOUND");
        CurZeppelin.AddNextDock();
        RedrawDocks();
    }
    /// <summary>
    /// Marks a window as open, announces "ZEPPELIN", then shows and redraws the window.
    /// </summary>
    protected override void OnACEnabled()
    {
        System.GC.Collect();
        ac.Controller.Tooltip.Disable();
        ac.Model.WindowOpened = true;
        ac.Model.OnWindowOpened.Invoke("ZEPPELIN");
        // The window is activated before Redraw, which does nothing while it is inactive in the
        // hierarchy.
        gameObject.SetActive(true);
        Redraw();
        ac.Model.CurrentData.ZeppelinInterfaceAvialable = true;
    }
    protected override void OnACDisabled()
    {
        gameObject.SetActive(false);
        // WindowOpened stays true while the pocket window is still enabled.
        ac.Model.WindowOpened = ac.Controller.PocketWindow.acEnabled;
    }
    /// <summary>
    /// Lets other code refresh the window; it does nothing while the window is hidden.
    /// </summary>
    public void ForceRedraw()
    {
        if (!gameObject.activeSelf)
        {
            return;
        }
        Redraw();
        RedrawDocks();
    }
    
    public Zeppelin CurZeppelin;
    /// <summary>
    /// Switches the window to another zeppelin. It sets the title and wiki key, builds the minimap
    /// texture for the zeppelin's layer, resets the zoom, rebuilds the pocket buttons, redraws
    /// everything, and finally marks the current primary and secondary colours.
    /// </summary>
    public void SetData(Zeppelin zeppelin)
    {
        CurZeppelin = zeppelin;
        if (zeppelin.ForceHideWarnings)
        {
            zeppelin.PrevSaveValid = false;
        }
        zeppelin.ForceHideWarnings = false;

        TitleText.text = TextResources.GetString(CurZeppelin.Data.Id + "_NAME", true);
        Wiki.Key = CurZeppelin.Data.Id;
        
        // Sets the scale passed to GetFullMap: 4 by default, or 1 when the map is narrower than
        // 100 tiles (so an 80-wide map uses 1).
        int scale = 4;

        if (ac.Model.CurrentData.MapWidth < 100)
        {
            scale = 1;
        }

        Texture2D map = ac.Controller.MapAndControls.GetFullMap(scale, CurZeppelin.Coordinate.z);
        Map.image.sprite = Sprite.Create(map, new Rect(0, 0, map.width, map.height), new Vector2(0.5f, 0.5f), 64);

        SizeId = 0;
        // The zoom is reset without redrawing the markers, because RedrawDocks below redraws them.
        Map.GetComponent<RectTransform>().sizeDelta = new Vector2(defaultSize, defaultSize);

        NameField.text = CurZeppelin.Name;

        // Old pocket buttons are destroyed first so the new list matches this zeppelin's pocket
        // count.
        foreach (var item in PocketItems)
        {
            GameObject.DestroyImmediate(item.gameObject);
        }
        PocketItems.Clear();


        // The prototype is active only while it is being cloned.
        ItemPrototype.gameObject.SetActive(true);
        for (int i = 0; i < CurZeppelin.Data.PocketsCount; i++)
        {
            ZeppelinItemButton item = UnityUtils.CloneUIElement(ItemPrototype.gameObject).GetComponent<ZeppelinItemButton>();

            PocketItems.Add(item);
            item.Init();
        }
        ItemPrototype.gameObject.SetActive(false);
        Redraw();
        RedrawDocks();
        foreach (var item in Colors)
        {
            item.transform.Find("Selected").gameObject.SetActive(false);
        }
        Colors[CurZeppelin.ColorScheme].transform.Find("Selected").gameObject.SetActive(true);
        foreach (var item in SecondaryColors)
        {
            item.transform.Find("Selected").gameObject.SetActive(false);
        }
        SecondaryColors[CurZeppelin.SecondaryColorScheme].transform.Find("Selected").gameObject.SetActive(true);
    }
    /// <summary>
    /// Called from minimap marker clicks. A MaxPath of 0 or less means no limit; otherwise a click
    /// on a full path is ignored, so with MaxPath 3 and 3 stops nothing happens.
    /// </summary>
    public void AddDock(Dock dock)
    {
        if (CurZeppelin.Data.MaxPath > 0)
        {
            if(CurZeppelin.Route.Path.Count >= CurZeppelin.Data.MaxPath)
            {
                return;
            }
        }
        ac.Sound.Play("DEFAULT_SOUND");
        CurZeppelin.AddDock(dock);
        RedrawDocks();
    }

    List<InZeppelinDockView> Docks = new List<InZeppelinDockView>();

    /// <summary>
    /// Rebuilds every minimap marker. It shows a dock for each building of a DockIds type on a tile
    /// with Territories value 0, on the zeppelin's layer, and not a blueprint. Docks on the route
    /// get the selected colour and a 1.3× scale. It then redraws the path lines and the zeppelin
    /// marker.
    /// </summary>
    public void RedrawDocksOnMap()
    {
        foreach (var item in MapDocks)
        {
            GameObject.DestroyImmediate(item.gameObject);
        }
        MapDocks.Clear();
        MapDockPrototype.gameObject.SetActive(true);
        foreach (var buildingId in ac.Model.DockIds)
        {
            foreach (var d in ac.Model.CurrentData.BuildingsDict[buildingId])
            {
                if (ac.Model.CurrentData.Territories[d.Coordinate.x, d.Coordinate.y] == 0 && d.Coordinate.z == CurZeppelin.Coordinate.z && !d.Blueprint)
                {
                    GameObject g = UnityUtils.CloneUIElement(MapDockPrototype.gameObject);
                    MapDocks.Add(g);
                    SetPointOnMap(d.Coordinate, g);
                    // This name is how the path segments below find their end markers.
                    g.name = d.Coordinate.ToString();
                    bool isOnRoute = CurZeppelin.Route.Path.Find(j => j.Coord == d.Coordinate) != null;
                    g.GetComponent<Image>().color = isOnRoute ? "SELECTED_DOCK".GetUIColorAsNormalizaedFloat() : "DOCK_PIXEL_COLOR".GetUIColorAsNormalizaedFloat();
                    // For example, a dock on the route at SizeId 1 gets scale 1.3 × 4 = 5.2.
                    g.transform.localScale = (isOnRoute? 1.3f * Vector3.one:  Vector3.one)  * markerSizes[SizeId];

                    g.GetComponent<TooltipHelper>().Text = d.GetTooltipName();

                    // Copied into a local so the click closure keeps this building.
                    Building dock = d;
                    g.GetComponent<Button>().onClick.AddListener(() => { AddDock(dock as Dock); });
                }
            }
        }


        MapDockPrototype.gameObject.SetActive(false);


        Zeppelin.transform.localScale = Vector3.one * markerSizes[SizeId];

        Zeppelin.color = ac.StaticData.Settings.ZeppelinColors.Split(';')[CurZeppelin.ColorScheme].GetUIColorAsNormalizaedFloat();
        Zeppelin.sprite = $"Zeppelins/UI/{CurZeppelin.Data.Id}_MARKER".GetSprite();


        foreach (var item in MapPath)
        {
            GameObject.DestroyImmediate(item.gameObject);
        }
        MapPath.Clear();
        MapPathPrototype.gameObject.SetActive(true);

        // Each stop is joined to the next one, with wrap-around, so a 3-stop path draws 0→1, 1→2
        // and 2→0. A segment is skipped when both entries are the same object or when either end
        // has no marker, for example a dock that failed the filters above.
        if (CurZeppelin.PathInited)
        {
            for (int i = 0; i < CurZeppelin.Route.Path.Count; i++)
            {
                int nextId = (i + 1) % CurZeppelin.Route.Path.Count;
                if (CurZeppelin.Route.Path[i] != CurZeppelin.Route.Path[nextId])
                {
                    GameObject curDock = MapDocks.Find(d => d.name == CurZeppelin.Route.Path[i].Coord.ToString());
                    if (curDock == null)
                    {
                        continue;
                    }
                    GameObject nextDock = MapDocks.Find(d => d.name == CurZeppelin.Route.Path[nextId].Coord.ToString());

                    if (nextDock == null)
                    {
                        continue;
                    }

                    Vector3 curPos = curDock.transform.position ;
                    Vector3 nextPos = nextDock.transform.position;

                    GameObject g = UnityUtils.CloneUIElement(MapPathPrototype.gameObject);
                    g.transform.localScale = Vector3.one;
                    g.transform.position = (curPos + nextPos) *( 0.5f);
                    RectTransform rec = g.GetComponent<RectTransform>();
                    Vector2 size = rec.sizeDelta;
                    // The world distance is divided by the root's x scale to give the length in
                    // sizeDelta units.
                    size.x = (curPos - nextPos).magnitude / gameObject.transform.root.localScale.x;
                    rec.sizeDelta = size;
                    // Rotates the bar to point from the current stop to the next.
                    g.transform.rotation = Quaternion.Euler(0, 0,Mathf.Atan2(nextPos.y - curPos.y, nextPos.x - curPos.x)  * Mathf.Rad2Deg);

                    // Later siblings draw on top in Unity UI, so the lines go first and the
                    // zeppelin marker goes last.
                    g.transform.SetAsFirstSibling();
                    MapPath.Add(g.gameObject);

                }
            }
        }


        MapPathPrototype.gameObject.SetActive(false);

        Zeppelin.transform.SetAsLastSibling();
    }
    /// <summary>
    /// Rebuilds both dropdowns. The route list is shown only if any routes exist, and the subroute
    /// list only while the zeppelin is on a route. Routes are skipped when their first subroute
    /// starts on another layer, or, when MaxPath &gt; 0, when it has MaxPath+1 or more stops (with
    /// MaxPath 3, a 4-stop route is left out).
    /// </summary>
    public void RedrawRoutes()
    {
        SubroutesDropdown.gameObject.SetActive(CurZeppelin.RouteId != -1);

        RoutesDropdown.gameObject.SetActive(ac.Model.CurrentData.ZeppelinRoutes.Count > 0);
        {
            if (RoutesDropdown.gameObject.activeSelf)
            {
                RoutesNames = new List<string>();
                Routes = new List<ZeppelinRouteWithSubroutes>();
                RoutesDropdown.ClearOptions();
                Routes.Add(null);
                RoutesNames.Add(TextResources.GetString("NOT_ON_ROUTE", true));
                // realValue counts the kept routes. The zeppelin's position among them is shifted
                // by one for the null entry, so its third kept route (realValue 2) becomes option
                // 3.
                int resultValue = 0;
                int realValue = 0;
                foreach (var r in ac.Model.CurrentData.ZeppelinRoutes)
                {
                    if (r.SubRoutes[0].Path.Count > 0 && r.SubRoutes[0].Path[0].Coord.z != CurZeppelin.Coordinate.z)
                    {
                        continue;
                    }
                    if (CurZeppelin.Data.MaxPath > 0)
                    {
                        if (r.SubRoutes[0].Path.Count >= (CurZeppelin.Data.MaxPath+1))
                        {
                            continue;
                        }
                    }

                    RoutesNames.Add(r.RouteName);
                    if (r.RouteId == CurZeppelin.RouteId)
                    {
                        resultValue = realValue;
                    }
                    Routes.Add(r);
                    realValue++;
                }
                resultValue++;

                RoutesDropdown.AddOptions(RoutesNames);

                if (CurZeppelin.RouteId != -1)
                {
                    RoutesDropdown.value = resultValue;
                }
                else
                {
                    RoutesDropdown.value = 0;
                }
            }
        }
        {
            if (SubroutesDropdown.gameObject.activeSelf)
            {
                SubRoutesNames = new List<string>();
                SubRoutes = new List<ZeppelinRoute>();
                SubroutesDropdown.ClearOptions();
                int resultValue = 0;
                int realValue = 0;

                // Subroutes are listed in their stored order, so option index equals SubRoutes
                // index.
                var r1 = ac.Model.CurrentData.ZeppelinRoutes.Find(i => i.RouteId == CurZeppelin.RouteId);
                if (r1 != null)
                {
                    foreach (var r in r1.SubRoutes)
                    {
                        SubRoutesNames.Add(r.SubRouteName);
                        if (r.SubRouteId == CurZeppelin.SubRouteId)
                        {
                            resultValue = realValue;
                        }
                        SubRoutes.Add(r);
                        realValue++;
                    }
                }

                SubroutesDropdown.AddOptions(SubRoutesNames);
                SubroutesDropdown.value = resultValue;
            }
        }
    }
    /// <summary>
    /// Rebuilds the route dropdowns, the minimap, and one dock view per path stop (each given its
    /// index), then places and sizes the add buttons.
    /// </summary>
    public void RedrawDocks()
    {
        RedrawRoutes();
        // The content height is copied from the viewport.
        Vector2 sizeDelta = new Vector2(0, DocksContent.transform.parent.GetComponent<RectTransform>().GetWorldRect().height);

        foreach (var item in Docks)
        {
            GameObject.DestroyImmediate(item.gameObject);
        }
        Docks.Clear();


        RedrawDocksOnMap();



        int i = 0;
        DockPrototype.gameObject.SetActive(true);
        foreach (var dock in CurZeppelin.Route.Path)
        {
            InZeppelinDockView item = UnityUtils.CloneUIElement(DockPrototype.gameObject).GetComponent<InZeppelinDockView>();
            Docks.Add(item);
            item.Init();
            item.SetData(Logic.GetBuildingClamp(dock.Coord) as Dock, CurZeppelin, i);
            i++;
        }
        // The content width is the number of stops times (slot width + spacing), plus the add
        // button's width when one is shown, and at least four slots. With 100-wide slots and
        // spacing 10, two stops give 220, which is raised to 440.
        float extraWidth = 4 * (DockPrototype.GetComponent<RectTransform>().GetWorldRect().width + DocksContentGroup.spacing);
        float width = CurZeppelin.Route.Path.Count * (DockPrototype.GetComponent<RectTransform>().GetWorldRect().width + DocksContentGroup.spacing);
        DockPrototype.gameObject.SetActive(false);

        // Both add buttons are moved after the dock views.
        AddDockBtn.transform.parent.SetAsLastSibling();
        AddDockUBtn.transform.parent.SetAsLastSibling();
        // AddDockBtn serves layer 0 and AddDockUBtn layer 1. With MaxPath > 0, both are hidden
        // once the path holds MaxPath stops.
        if (CurZeppelin.Data.MaxPath > 0)
        {
            AddDockBtn.transform.parent.gameObject.SetActive(CurZeppelin.Route.Path.Count < CurZeppelin.Data.MaxPath && CurZeppelin.Coordinate.z == 0);
            AddDockUBtn.transform.parent.gameObject.SetActive(CurZeppelin.Route.Path.Count < CurZeppelin.Data.MaxPath && CurZeppelin.Coordinate.z == 1);
        }
        else
        {
            AddDockBtn.transform.parent.gameObject.SetActive(CurZeppelin.Coordinate.z == 0);
            AddDockUBtn.transform.parent.gameObject.SetActive(CurZeppelin.Coordinate.z == 1);
        }
        if(AddDockBtn.transform.parent.gameObject.activeSelf|| AddDockUBtn.transform.parent.gameObject.activeSelf)
        {
            width += AddDockBtn.transform.parent.GetComponent<RectTransform>().GetWorldRect().width;
        }


        sizeDelta.x = Mathf.Max(width, extraWidth);
        DocksContent.sizeDelta = sizeDelta;
    }

    /// <summary>
    /// Shows OpenRoutes only when the map has a monument. The status icon appears if any flag is
    /// set, and its icon is chosen in this order: waiting, unloading, loading, no valid path, no
    /// interactions. With no valid path, a path of at most one stop uses WARNING_TEXT and longer
    /// paths use RED_WARNING.
    /// </summary>
    protected override void Redraw()
    {
        if (!gameObject.activeInHierarchy)
        {
            return;
        }
        OpenRoutes.gameObject.SetActive(Logic.HasMonumentOnMap());
        Warning.gameObject.SetActive(CurZeppelin.NoInterractionsInLastTrip || CurZeppelin.WaitingThisTick || CurZeppelin.UnloadingThisTick || CurZeppelin.LoadingThisTick || CurZeppelin.PausedBecouseNoWalidPath);
        if (CurZeppelin.WaitingThisTick)
        {
            Warning.sprite = "Zeppelins/UI/WAITING".GetSprite();
            WarningTooltip.Key = "WAITING_DOCK_OCCUPIED";
            Warning.color = Color.white;
        }
        else if (CurZeppelin.UnloadingThisTick)
        {
            Warning.sprite = "Zeppelins/UI/UNLOADING".GetSprite();
            WarningTooltip.Key = "UNLOADING";
            Warning.color = Color.white;
        }
        else if (CurZeppelin.LoadingThisTick)
        {
            Warning.sprite = "Zeppelins/UI/LOADING".GetSprite();
            WarningTooltip.Key = "LOADING";
            Warning.color = Color.white;
        }
        else if (CurZeppelin.PausedBecouseNoWalidPath)
        {
            Warning.sprite = "Zeppelins/UI/WARNING".GetSprite();
            WarningTooltip.Key = "NO_VALID_PATH";
            Warning.color = CurZeppelin.Route.Path.Count <= 1 ? "WARNING_TEXT".GetUIColorAsNormalizaedFloat() : "RED_WARNING".GetUIColorAsNormalizaedFloat();
        }
        else if (CurZeppelin.NoInterractionsInLastTrip)
        {
            Warning.sprite = "Zeppelins/UI/WARNING".GetSprite();
            WarningTooltip.Key = "NO_INTERRACTIONS_LAST_CYCLE";
            Warning.color = "WARNING_TEXT".GetUIColorAsNormalizaedFloat();
        }

        // Each pocket button gets the count of its pocket's set type and quality, and a count
        // above zero is passed on as a flag.
        for (int i = 0; i < CurZeppelin.Data.PocketsCount; i++)
        {
            int count = CurZeppelin.ZPockets[i].Count(CurZeppelin.PocketsType[i], CurZeppelin.PocketsQuality[i]);
            PocketItems[i].SetData(CurZeppelin.PocketsType[i], CurZeppelin.PocketsQuality[i], count,count >0 ,CurZeppelin.ZPockets[i], CurZeppelin, i);
        }
    }
    /// <summary>
    /// These hold the parents of the colour buttons, where the index equals the scheme id; OnInit
    /// fills them.
    /// </summary>
    List<GameObject> Colors = new List<GameObject>();
    List<GameObject> SecondaryColors = new List<GameObject>();
}
