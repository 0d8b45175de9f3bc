/*
 * Shows the status of one trade cell, either a trade spot or a trade port, given its coordinate as
 * an "x_y" string. SetData finds the building and picks a status text from whether its territory
 * is unlocked and, for ports, whether trading is running. It then sets which texts and the
 * open-territory button are visible. When SetData ends on a running port it sets activePort, and
 * Update then refreshes the countdown and efficiency every frame.
 */
using Localization;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class TradePortView : ActiveComponent
{
    [SceneBind("PortBack/PortImg")]
    public Image PortImg;

    [SceneBind("PortBack")]
    public TooltipHelper PortTooltip;

    [SceneBind("PortStatusText")]
    public TMP_Text PortStatusText;

    [SceneBind("PortLockedStatusText")]
    public TMP_Text PortLockedStatusText;

    [SceneBind("OpenTerritory")]
    public Button OpenTerritory;

    [SceneBind("ActiveTierText")]
    public TMP_Text ActiveTierText;

    [SceneBind("Efficiency")]
    public TMP_Text Efficiency;

    /// <summary>
    /// Set only by SetData's running-port branch, and checked by Update before its per-frame
    /// refresh.
    /// </summary>
    private bool activePort = false;

    public TradePort CurPort;

    public TradeSpot CurSpot;

    protected override void OnInit()
    {
        SceneBindContainer.BindObjects(this, transform);
    }

    public void SetData(string coord)
    {
        Building building = null;

        string[] coords = coord.Split('_');
        // Expects "x_y" with integer parts; z is always 0.
        Vector3Int coordinate = new Vector3Int(int.Parse(coords[0]), int.Parse(coords[1]), 0);

        // Trade spots are searched first, and a port is looked up only when no spot matches.
        building = Model.CurrentData.BuildingsDict["TRADE_SPOT"].Find(i => i.Coordinate == coordinate);
        if (building != null)
        {
            CurSpot = building as TradeSpot;
        }

        // Cleared on every call so Update stops refreshing a port shown earlier.
        activePort = false;
        ActiveTierText.text = string.Empty;

        // Takes the cell's territory value when that value is non-zero. Only a positive value
        // switches the view to the locked layout.
        int territory = -1;
        Efficiency.gameObject.SetActive(true);
        if (building == null)
        {
            building = Model.CurrentData.BuildingsDict["TRADE_PORT"].Find(i => i.Coordinate == coordinate);

            CurPort = building as TradePort;

            // A territory value of 0 counts as unlocked.
            if (Model.CurrentData.Territories[coordinate.x, coordinate.y] == 0)
            {
                TradePort tradePort = building as TradePort;

                if (tradePort != null)
                {
                    if (tradePort.TradePortWasNeverOpened)
                    {
                        PortStatusText.text = TextResources.GetString("TRADE_PORT_INACTIVE");
                        Efficiency.text = string.Empty;
                        Efficiency.gameObject.SetActive(false);
                    }
                    else
                    {
                        bool hasActiveTransaction = false;
                        // The port counts as running if any receipt in its active tier is not
                        // paused.
                        foreach (var item in tradePort.Transactions.ReceiptsByTier[tradePort.Transactions.ActiveTier])
                        {
                            if (item.Paused == false)
                            {
                                hasActiveTransaction = true;
                                break;
                            }
                        }

                        if (!hasActiveTransaction)
                        {
                            PortStatusText.text = TextResources.GetString("ALL_TRANSACTIONS_PAUSED");
                            Efficiency.text = string.Empty;
                            Efficiency.gameObject.SetActive(false);
                        }
                        else
                        {
                            // The tier is shown one-based.
                            ActiveTierText.text = TextResources.GetString("TIER_SHORT") + ": " + (tradePort.Transactions.ActiveTier + 1);
                            CurPort = tradePort;
                            activePort = true;

                            // Remaining ticks times the simulation time scale, floored to whole
                            // seconds and split into minutes and seconds. For example, 125 gives 2
                            // and 5.
                            int curTimer = Mathf.FloorToInt(tradePort.TicksBeforeNextTrade * Model.SimulationTimeScale);
                            PortStatusText.text = TextResources.GetString("NEXT_TRADE_TIMER") + " - " + (curTimer / 60) + TextResources.GetString("MINUTE_TIMER") + " " + (curTimer % 60) + TextResources.GetString("SECONDS_TIMER");
                        }
                    }
                }

            }
            else
            {
                PortStatusText.text = TextResources.GetString("TRADE_IN_PORT_LOCKED");
                territory = Model.CurrentData.Territories[coordinate.x, coordinate.y];
                Efficiency.text = string.Empty;
                Efficiency.gameObject.SetActive(false);
            }
        }
        else
        {
            if (Model.CurrentData.Territories[coordinate.x, coordinate.y] == 0)
            {
                PortStatusText.text = TextResources.GetString("TRADE_IN_POINT_AVAILABLE");
                Efficiency.text = string.Empty;
                Efficiency.gameObject.SetActive(false);
            }
            else
            {
                PortStatusText.text = TextResources.GetString("TRADE_IN_POINT_LOCKED");
                territory = Model.CurrentData.Territories[coordinate.x, coordinate.y];
                Efficiency.text = string.Empty;
                Efficiency.gameObject.SetActive(false);
            }
        }

        if (building != null)
        {
            if (building.IsTradePort)
            {
                // Port icons are keyed by the building data id plus the transactions id, so each
                // set of transactions gets its own icon.
                PortImg.sprite = Logic.GetBuildingIcon(building.Data.Id + "_" + (building as TradePort).Transactions.Id, false);
            }
            else
            {
                PortImg.sprite = Logic.GetBuildingIcon(building.Data.Id, false);
            }

            PortTooltip.Text = building.GetTooltipName();
        }

        if (territory > 0)
        {
            // The localized name key holds names separated by ';', and TerritoryNameId modulo
            // their count picks one. For example, id 7 with 3 names gives index 1.
            string[] territoriesNames = TextResources.GetString(Model.CurrentData.TerriotoryTemplates[territory].TerritoryNameKey).Split(';');
            if (territoriesNames.Length > 0)
            {
                string territoryName = territoriesNames[Model.CurrentData.TerriotoryTemplates[territory].TerritoryNameId % territoriesNames.Length];
                PortStatusText.text += ": " + Logic.ColorTransform("WARNING_TEXT", territoryName);
            }

            int capturedTerritory = territory;
            // Cleared first so repeated SetData calls leave a single handler for the current
            // territory.
            OpenTerritory.onClick.RemoveAllListeners();
            OpenTerritory.onClick.AddListener(() =>
            {
                ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
                Controller.CloseWindows();
                Controller.OpenTerritory(capturedTerritory);
                Controller.MapAndControls.SetMapSize(1);
            });
        }

        // The locked layout shows the status in the locked text together with the open-territory
        // button. Otherwise the normal status, tier and efficiency texts show.
        PortLockedStatusText.text = PortStatusText.text;
        PortLockedStatusText.gameObject.SetActive(territory > 0);
        PortStatusText.gameObject.SetActive(territory <= 0);
        OpenTerritory.gameObject.SetActive(territory > 0);
        // Efficiency is turned back on only if an earlier branch left it visible, so cases that
        // hid it stay hidden.
        if (Efficiency.gameObject.activeSelf)
        {
            Efficiency.gameObject.SetActive(territory <= 0);
        }
        ActiveTierText.gameObject.SetActive(territory <= 0);
    }

    private void Update()
    {
        if (!activePort)
        {
            return;
        }

        // The same countdown as in SetData, recomputed each frame from the port's remaining ticks.
        int curTimer = Mathf.FloorToInt(CurPort.TicksBeforeNextTrade * Model.SimulationTimeScale);
        PortStatusText.text = TextResources.GetString("NEXT_TRADE_TIMER") + " - " + (curTimer / 60) + TextResources.GetString("MINUTE_TIMER") + " " + (curTimer % 60) + TextResources.GetString("SECONDS_TIMER");

        // Efficiency is shown as a rounded percentage. Only exactly 100, such as 0.996 rounded up,
        // is coloured as good data.
        int efficiency = Mathf.RoundToInt(CurPort.GetCurrentEfficiency() * 100.0f);

        if (efficiency == 100)
        {
            Efficiency.text = Logic.ColorTransform("GOOD_DATA", efficiency + "%");
        }
        else
        {
            Efficiency.text = efficiency + "%";
        }
    }
}
