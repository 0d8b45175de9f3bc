/*
 * Shows one recipe row in a crafting building's window: the input item buttons, the result item, a
 * progress slider with its counter text, and controls to reorder or pause the recipe. SetData
 * stores the building and recipe, and the Receipt overload also clones extra input buttons from
 * the prototype before calling Redraw. Redraw fills every widget from the building's pocket, the
 * map tiles listed as its inputs and the recipe's timings. Between simulation ticks, Update moves
 * the slider by adding the elapsed share of the current tick to the building's own progress, and
 * prevTime stops the value from moving backwards. Clear removes the Redraw listener that SetData
 * adds to the building's pocket.
 */
using Localization;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class CraftProgress : ActiveComponent
{
    /// <summary>
    /// Template input button. It is also the first entry of sourceButtons, and every extra input
    /// button is cloned from it.
    /// </summary>
    [SceneBind("Receipt/Item", true)]
    protected ItemButton _buttonPrototype;
    /// <summary>
    /// Cat and CatIconTooltip bind to the same scene object; Cat is shown only for service recipes.
    /// </summary>
    [SceneBind("Receipt/Cat", true)]
    protected RectTransform Cat;
    [SceneBind("Receipt/Cat/Icon", true)]
    protected Image CatIcon;
    [SceneBind("Receipt/Cat", true)]
    protected TooltipHelper CatIconTooltip;

    [SceneBind("Receipt", true)]
    public HorizontalLayoutGroup ReceiptGroup;

    [SceneBind("UpDown", true)]
    protected RectTransform UpDown;
    [SceneBind("UpDown/Up", true)]
    protected Button Up;
    [SceneBind("UpDown/Down", true)]
    protected Button Down;
    /// <summary>
    /// Enabled and EnabledRect share one scene object. The toggle is on while the recipe is not
    /// paused.
    /// </summary>
    [SceneBind("Enabled", true)]
    protected Toggle Enabled;
    [SceneBind("Enabled", true)]
    protected RectTransform EnabledRect;
    /// <summary>
    /// Overlay that is active exactly while the recipe is paused.
    /// </summary>
    [SceneBind("Blocker", true)]
    protected Image Blocker;

    [SceneBind("Receipt/Progress")]
    protected Slider _progress;
    [SceneBind("Receipt")]
    protected RectTransform ReceiptRect;
    [SceneBind("Receipt/Progress/ProdRate")]
    protected TMP_Text ProdRate;
    [SceneBind("Receipt/Progress/Fill Area/CounterText")]
    protected TMP_Text progressText;
    [SceneBind("Receipt/ResultItem", true)]
    ItemButton _resultItem;
    [SceneBind("Receipt/ResultItem", true)]
    Image resultBack;

    /// <summary>
    /// Input slots in the order Redraw fills them. Index 0 is the prototype, and clones are
    /// appended after it.
    /// </summary>
    protected List<ItemButton> sourceButtons = new List<ItemButton>();

    private CraftBuilding building;
    private Receipt receipt;
    /// <summary>
    /// Last slider value shown, used as a floor so the bar never goes back within a craft. A value
    /// of -1 means there is no floor yet.
    /// </summary>
    float prevTime = -1;
    /// <summary>
    /// Binds the scene fields before anything else uses them. The prototype is registered as the
    /// first input slot, so a recipe with one input needs no clones. Up moves this recipe one place
    /// earlier in the building's list, and Down moves it one place later.
    /// </summary>
    protected override void OnInit()
    {
        SceneBindContainer.BindObjects(this, transform);
        _resultItem.Init();
        sourceButtons.Add(_buttonPrototype);
        Up.onClick.AddListener(() => { Swap(-1); });
        Down.onClick.AddListener(() => { Swap(1); });
        Enabled.onValueChanged.AddListener(PausedChanged);
    }

    void PausedChanged(bool value)
    {
        if (receipt == null)
        {
            return;
        }

        if (building == null)
        {
            return;
        }

        // The toggle shows "enabled", so its value is the inverse of Paused. When the two already
        // agree, for example when SetData assigns isOn from the recipe, no sound or pause change
        // happens.
        if (receipt.Paused==!value)
        {
            return;
        }
        Sound.Play(SoundList.DEFAULT_SOUND, SoundGroup.UI);
        building.SetRecieptPause(receipt, !value);
        // Resets the bar, because a pause change breaks the continuity that prevTime relies on.
        _progress.value = 0;
        Blocker.gameObject.SetActive(receipt.Paused);
        Redraw();
        // The downgrade option's parent is shown only while CanReceivedWithDowngrade has at least
        // one entry. After that, the window recomputes its panel size.
        Controller.CraftWindow.DowngradeEnabled.transform.parent.gameObject.SetActive((building.CanReceivedWithDowngrade.Count > 0));
        Controller.CraftWindow.PanelSizeRecal();
    }

    /// <summary>
    /// Binds a service recipe. Visibility is driven by the service building's SReceipts list. No
    /// input buttons are cloned here.
    /// </summary>
    public void SetData(CraftBuilding building, ServiceReceipt receipt)
    {
        if (building == null)
        {
            return;
        }
        this.building = building;
        this.receipt = receipt;
        Redraw();
        ServiceBuilding sb = building as ServiceBuilding;
        // The reorder and pause controls only make sense when the building has more than one
        // recipe.
        UpDown.gameObject.SetActive(sb.SReceipts.Count > 1);
        Enabled.gameObject.SetActive(sb.SReceipts.Count > 1);

        int ind = sb.SReceipts.FindIndex(i => i.Id == receipt.Id);
        // With 3 recipes and this one at index 2, Up is shown and Down is hidden; at index 0 only
        // Down is shown.
        Up.gameObject.SetActive(ind > 0);
        Down.gameObject.SetActive(ind < sb.SReceipts.Count - 1);

        // The listener is removed while isOn is assigned so that the assignment does not run
        // PausedChanged, then it is re-added.
        Enabled.onValueChanged.RemoveAllListeners();
        Enabled.isOn = !receipt.Paused;
        Enabled.onValueChanged.AddListener(PausedChanged);
        Blocker.gameObject.SetActive(receipt.Paused);
        Cat.gameObject.SetActive(true);
    }
    
    /// <summary>
    /// Binds an ordinary recipe, adds input slots for it and subscribes Redraw to pocket changes.
    /// </summary>
    public void SetData(CraftBuilding building, Receipt receipt)
    {
        if (building == null)
        {
            return;
        }
        Cat.gameObject.SetActive(false);
        prevTime = -1;
        // A recipe with a fake craft source and no inputs still needs one slot for that source.
        // Because the prototype is already present, this gives two slots.
        if (!string.IsNullOrEmpty(receipt.FakeCraftSource)&& receipt.Input.Count==0)
        {
            GameObject prototype = UnityUtils.CloneUIElement(_buttonPrototype.gameObject);
            ItemButton nib = prototype.GetComponent<ItemButton>();
            nib.gameObject.transform.SetAsFirstSibling();
            sourceButtons.Add(nib);
        }
        // Adds Input.Count - 1 clones. For example, 3 inputs add 2 clones, so together with the
        // prototype there are 3 slots; with 0 or 1 inputs the loop does not run. Each clone is
        // moved to the front of the sibling order, so slots filled later in Redraw come earlier
        // among the siblings, matching the reversed key order of the ProdRate text.
        for (int i = 0; i < receipt.Input.Count-1; i++)
        {
            GameObject prototype = UnityUtils.CloneUIElement(_buttonPrototype.gameObject);
            ItemButton nib = prototype.GetComponent<ItemButton>();
            nib.gameObject.transform.SetAsFirstSibling();
            sourceButtons.Add(nib);
        }
        foreach (var item in sourceButtons)
        {
            item.Init();
        }
        this.building = building;
        this.receipt = receipt;
        Redraw();
        // Redraws whenever the pocket contents change; Clear removes this listener.
        if (building.PocketRef != null)
        {
            building.PocketRef.OnPocketUpdated.AddListener(Redraw);
        }
        if (receipt == null)
        {
            UpDown.gameObject.SetActive(false);
            Enabled.gameObject.SetActive(false);
            Blocker.gameObject.SetActive(false);
            return;
        }
        UpDown.gameObject.SetActive(building.Receipts.Count > 1);
        Enabled.gameObject.SetActive(building.Receipts.Count > 1);

        // Up is hidden for the first recipe and Down for the last, which keeps Swap's neighbour
        // index inside the list.
        int ind = building.Receipts.FindIndex(i => i.Id == receipt.Id);
        Up.gameObject.SetActive(ind > 0);
        Down.gameObject.SetActive(ind < building.Receipts.Count - 1);
        
        Enabled.isOn = !receipt.Paused;
        Blocker.gameObject.SetActive(receipt.Paused);
    }
    /// <summary>
    /// Exchanges this recipe with the one at ind + next in building.Receipts. It then rebuilds the
    /// whole craft window from the building, so every row is rebound to its new position.
    /// </summary>
    void Swap(int next = 1)
    {
        Sound.Play(SoundList.DEFAULT_SOUND, SoundGroup.UI);
        int ind = building.Receipts.FindIndex(i => i.Id == receipt.Id);
        int nextInd = ind + next;
        Receipt oldReceipt = building.Receipts[ind];
        building.Receipts[ind] = building.Receipts[nextInd];
        building.Receipts[nextInd] = oldReceipt;
        Controller.CraftWindow.SetData(building);
    }

    public void Clear()
    {
        if (building.PocketRef != null)
        {
            building.PocketRef.OnPocketUpdated.RemoveListener(Redraw);
        }
    }

    /// <summary>
    /// Public entry point to the protected Redraw.
    /// </summary>
    public void ForceRedraw()
    {
        Redraw();
    }

    /// <summary>
    /// Animates the slider every frame between simulation ticks, while this row is visible and the
    /// model is not paused.
    /// </summary>
    void Update()
    {
        if (Model.DestroyingScene)
        {
            return;
        }
        if (gameObject.activeInHierarchy && !Model.Paused)
        {
            CraftBuilding b = building;
            if (b == null)
            {
                return;
            }
            // A craft finished this tick, so the floor is dropped and the next craft can start
            // low.
            if (b.FinishedWorkingThisTick)
            {
                prevTime = -1;
            }
            if (b.CraftInProgress)
            {
                // Only the row of the recipe currently being crafted moves.
                if (b.GetCurrentReciept().Id == receipt.Id)
                {
                    // Adds the tick's elapsed share, capped at one tick. For example, with
                    // progress 0.4, SimulationTimeScale 1, 0.5 s since the tick started and
                    // WorkTime 5, the result is 0.4 + 0.5 / 1 / 5 = 0.5. The cap keeps the bar at
                    // most 1/WorkTime ahead of the stored progress.
                    float nextValue = building.GetProgress() + Mathf.Min(Time.time - Model.TickVisualisationStartTime, Model.SimulationTimeScale) / Model.SimulationTimeScale / b.WorkTime;
                    // Never lower than the value already shown. A prevTime of -1 lets any value
                    // through.
                    nextValue = Mathf.Max(nextValue, prevTime);
                    prevTime = nextValue;
                    _progress.value = nextValue;
                }
            }
            else
            {
                // A service building that is idle with a customer present shows a full bar.
                if (building.IsServiceBuilding&& !building.CraftInProgress)
                {
                    if ((building as ServiceBuilding).CurrentCustomer != null)
                    {
                        _progress.value = 1;
                        return;
                    }
                }
                prevTime = -1;
                _progress.value=0;
            }
        }
    }
    /// <summary>
    /// Rebuilds the whole row in this order: the slider and counter, the customer icon for service
    /// buildings, the ProdRate formula, the result button, and each input slot. Unused slots are
    /// hidden at the end.
    /// </summary>
    protected override void Redraw()
    {
        if (_resultItem != null)
        {
            _resultItem.gameObject.SetActive(true);
        }
        _progress.maxValue = 1;
        _progress.minValue = 0;

        int time = 0;
        CraftBuilding b = building;
        // time stays 0 unless this recipe is the one in progress, so other rows show "0/total".
        if (b.CraftInProgress && b.GetCurrentReciept().Id == receipt.Id)
        {
            time = building.Time;
            float nextValue = building.GetProgress() + Mathf.Min(Time.time - Model.TickVisualisationStartTime, Model.SimulationTimeScale) / Model.SimulationTimeScale / b.WorkTime;
            nextValue = Mathf.Max(nextValue, prevTime);
            prevTime = nextValue;
            _progress.value = nextValue;
            _progress.value = nextValue;
        }
        else
        {
            prevTime = -1;
            _progress.value = 0;
        }

        if (b.IsServiceBuilding)
        {
            ServiceBuilding sb = (building as ServiceBuilding);
            if (sb.CurrentCustomer == null)
            {
                CatIcon.sprite = Logic.GetItemSprite("ANY_CAT");
                CatIconTooltip.Key = "EMPTY_CAT";
            }
            else
            {
                CatIcon.sprite = Logic.GenerateCatSprite(sb.CurrentCustomer);
                // The tooltip key is the customer's base cat type followed by "_NAME".
                CatIconTooltip.Key = sb.CurrentCustomer.BaseCat.BaseCatType + "_NAME";
            }
            resultBack.sprite = Logic.GetSprite("UI/EMPTY_SERVICE");
        }
        else
        {
            resultBack.sprite = Logic.GetSprite("UI/EMPTY");
        }
        // Builds text of the form "a + b -> n". For example, Input {A:2, B:1} with output 3 and
        // BonusQuantity 1 becomes "1 + 2 -> 4", because the keys are reversed. Biome,
        // collect-biome and VEIN inputs show as "*" instead of a count.
        ProdRate.text = string.Empty;
        if (receipt.Input != null)
        {
            List<string> keys = new List<string>(receipt.Input.Keys);
            keys.Reverse();
            if (!string.IsNullOrEmpty(receipt.FakeCraftSource) && receipt.Input.Count == 0)
            {
                ProdRate.text = "*";
            }
            foreach (string k in keys)
            {
                string temp = receipt.Input[k].ToString();
                if ( Logic.IsBiom(k) ||
                     Logic.IsCollectBiom(k) ||
                    k.Contains("VEIN"))
                {
                    temp = "*";
                }
                if (ProdRate.text.Length==0)
                {
                    ProdRate.text = temp;
                }
                else
                {
                    ProdRate.text += " + " + temp;
                }
            }
        }
        // Only the first output key's quantity appears in the formula.
        List<string> shortKeys = new List<string>(receipt.Output.Keys);
        ProdRate.text += " -> " + (receipt.Output[shortKeys[0]] + b.BonusQuantity);
        string prog = "CRAFTING_PROGRESS";
        // Service buildings replace the formula entirely with one localized line.
        if (building.IsServiceBuilding)
        {
            prog = "CAT_TEST_ITEM_PROGRESS";
            ProdRate.text = TextResources.GetString("CAT_SERVICE_PRODUCTION_PROGRESS");
        }
        // For input-limited buildings, the total time comes from the input tiles. A result of
        // int.MaxValue means no tile qualifies, so a warning is shown instead of "time/total".
        if (building is InputLimitedCraftBulding)
        {
            int left = Logic.GetResultTimeForReceipt(building.inputs, receipt);
            if (left != int.MaxValue)
            {
                left += b.BonusWorkTime;
                progressText.text = TextResources.GetString(prog) + " " + time + "/" + left;
            }
            else
            {
                progressText.text = Logic.ColorTransform("WARNING_TEXT",TextResources.GetString("NO_VALID_TILES_AVAILABLE"));
            }
        }
        else if(!building.IsServiceBuilding)
        {
            progressText.text = TextResources.GetString(prog) + " " + time + "/" + (receipt.Time + b.BonusWorkTime);
        }
        else
        {
            // A service building that is idle with a customer shows the counter as full, for
            // example "10/10", and a full bar.
            if (time == 0 && !building.CraftInProgress)
            {
                if ((building as ServiceBuilding).CurrentCustomer != null)
                {
                    progressText.text = TextResources.GetString(prog) + " "
                        + (receipt.Time + b.BonusWorkTime) + "/" + (receipt.Time + b.BonusWorkTime);
                    _progress.value = 1;
                }
                else
                {
                    progressText.text = TextResources.GetString(prog) + " " + time + "/" + (receipt.Time + b.BonusWorkTime);
                }
            }
            else
            {
                progressText.text = TextResources.GetString(prog) + " " + time + "/" + (receipt.Time + b.BonusWorkTime);
            }
        }
        
        // For each output, got is the pocket count at the output's quality, and limit is the
        // pocket size plus ExtraPocketSize. Research outputs instead count the global
        // CraftedBuildings entry against MaxCraft + ExtraPocketSize. Reaching that limit replaces
        // the counter text with the overflow message.
        foreach (var i in receipt.Output)
        {
            bool overproduction = false;
            int overproductionQuality = receipt.OutputQuality[i.Key];
            int got = building.PocketRef.Count(i.Key, overproductionQuality);
            _resultItem.Receipt = receipt;
            bool research = Logic.GetAllResearches().Find(j => j.Id == i.Key) != null;
            int limit = building.Data.PocketSize + building.ExtraPocketSize;
            if (research)
            {
                limit = receipt.MaxCraft + building.ExtraPocketSize;
                got = 0;
                if (Model.CurrentData.CraftedBuildings.ContainsKey(i.Key))
                {
                    got = Model.CurrentData.CraftedBuildings[i.Key];
                }
                if (got >= limit)
                {
                    overproduction = true;
                }
            }
                
            // A paused recipe shows zero held.
            if (receipt.Paused)
            {
                got = 0;
            }
            // The result is highlighted when something is held, or when it is an unpaused research
            // output.
            _resultItem.SetData(i.Key, got, got > 0 || (research && !receipt.Paused), building.PocketRef, limit, overproductionQuality);
            
            // Service results show a fixed "+(1-3)" label instead of a count.
            if (building.IsServiceBuilding)
            {
                _resultItem.Icon.color = Color.white;
                _resultItem.CountText.text = "+(1-3)";
                _resultItem.CountText.gameObject.SetActive(true);
                _resultItem.CountText.enabled = true;
            }
            if (overproduction == true)
            {
                progressText.text = TextResources.GetString("BUILDINGS_OUTPUT_OVERFLOW");
            }
        }

        // Index of the next free input slot.
        int item = 0;

        // The fake source fills the first slot, with count 0 and marked available.
        if (!string.IsNullOrEmpty(receipt.FakeCraftSource))
        {
            if (receipt.Input == null || receipt.Input.Count == 0)
            {
                sourceButtons[item].SetData(receipt.FakeCraftSource, 0, true, null, 0, 0);
                sourceButtons[item].gameObject.SetActive(true);
                item++;
            }
        }
        // craftBx stays null for service buildings and non-crafting buildings, which leaves
        // forResearch false.
        CraftBuilding craftBx = null;
        if (building.IsCraftingBuilding() && !building.IsServiceBuilding)
        {
            craftBx = building;
        }
        // Item inputs take the first branch and end with continue; every other input id is treated
        // as tile-based.
        if ((receipt != null && receipt.Input != null))
        {
            foreach (var pair in receipt.Input)
            {
                var jperry = pair.Key;
                Vector3Int[] coll_array = building.inputs;
                ItemData iData = ActiveComponent.StaticData.Items.Find(it => it.Id == jperry);

                if (iData != null)
                {
                    // Counts only items of the quality the recipe requires.
                    int ctx = building.PocketRef.Count(jperry, receipt.InputQuality[jperry]);

                    // When PrevSceneId is "Planet" and the recipe is paused, the count shows 0.
                    if (Model.PrevSceneId == "Planet" && receipt.Paused)
                    {
                        ctx = 0;
                    }

                    // forResearch is true only when receiptRequirements has the key "id_quality"
                    // and the pocket holds at least that many. For example, a requirement of 5
                    // with 7 held gives true.
                    bool forResearch = false;
                    if (craftBx != null)
                    {
                        if (craftBx.CPocket.receiptRequirements.ContainsKey(jperry + "_" + receipt.InputQuality[jperry]))
                        {
                            forResearch = true;
                            forResearch =
                                craftBx.CPocket.receiptRequirements[
                                    jperry + "_" + receipt.InputQuality[jperry]] <=
                                craftBx.PocketRef.Count(jperry, receipt.InputQuality[jperry]);
                        }
                    }

                    // An input counts as available when the held count meets the recipe amount and
                    // the recipe is not paused. The limit shown is the same pocket size used for
                    // outputs.
                    sourceButtons[item].SetData(jperry, ctx,
                        (ctx >= pair.Value && !receipt.Paused), building.PocketRef, building.Data.PocketSize + building.ExtraPocketSize, receipt.InputQuality[jperry], forResearch);
                    sourceButtons[item].gameObject.SetActive(true);
                    item += 1;
                    continue;
                }

                // Under the same Planet-and-paused condition, non-item inputs get no slot at all.
                if (Model.PrevSceneId == "Planet" && receipt.Paused)
                {
                    continue;
                }

                // Tile-based inputs are shown only when the building has input tiles.
                if (building.inputs != null && building.inputs.Length > 0)
                {
                    int cneg = 0;
                    CollectBiom collb = ActiveComponent.StaticData.CollectBioms.Find(it => it.Id == pair.Key);
                    if (collb == null)
                    {
                        // Counts the input tiles that are on the map and hold a building with this
                        // id. A resource building counts only when its Tier is above 0. If
                        // PerfectBiom is set, the tile's biome must equal it; otherwise, if
                        // NotPerfectBiom is set, the biome must differ from it; otherwise any
                        // matching tile counts.
                        foreach (var tt in coll_array)
                        {
                            if (Logic.IsOnMap(tt))
                            {
                                Building bTarget = Map.MapLayers[tt.z].Buildings[tt.x, tt.y];
                                if (bTarget != null && bTarget.Data.Id == pair.Key)
                                {
                                    ResourceBuilding rTarget = bTarget as ResourceBuilding;
                                    if (rTarget == null || rTarget.Tier > 0)
                                    {
                                        if (receipt.PerfectBiom.Length > 0)
                                        {
                                            if (receipt.PerfectBiom == Model.CurrentData.Bioms[tt.z][tt.x, tt.y])
                                            {
                                                ++cneg;
                                            }
                                        }
                                        else if (receipt.NotPerfectBiom.Length > 0)
                                        {
                                            if (receipt.NotPerfectBiom != Model.CurrentData.Bioms[tt.z][tt.x, tt.y])
                                            {
                                                ++cneg;
                                            }
                                        }
                                        else
                                        {
                                            ++cneg;
                                        }
                                    }
                                }
                            }
                        }
                        // The icon id gets the "_" + PerfectBiom suffix when a perfect biome is
                        // required.
                        string toDraw = jperry;
                        if (receipt.PerfectBiom.Length > 0)
                        {
                            toDraw += "_" + receipt.PerfectBiom;
                        }
                        // Shows the matching tile count against the number of input tiles, marked
                        // available when it meets the recipe amount.
                        sourceButtons[item].SetData(toDraw, cneg, cneg >= pair.Value, null, building.inputs.Length, receipt.InputQuality[jperry]);
                    }
                    else
                    {
                        // For a collect biome, one tile whose biome appears in Weights is enough,
                        // so cneg ends as 0 or 1.
                        foreach (var tt in coll_array)
                        {
                            if (Logic.IsOnMap(tt))
                            {
                                if (collb.Weights.ContainsKey(Model.CurrentData.Bioms[tt.z][tt.x, tt.y]))
                                {
                                    ++cneg;
                                    break;
                                }
                            }
                        }
                        sourceButtons[item].SetData(jperry, 0, cneg > 0, null,0, receipt.InputQuality[jperry]);
                    }
                    sourceButtons[item].gameObject.SetActive(true);
                    item += 1;
                }
            }

        }
        // Hides the slots left over from a recipe with fewer inputs.
        for (int i = item; i < sourceButtons.Count; i++)
        {
            sourceButtons[i].gameObject.SetActive(false);
        }
    }
}
