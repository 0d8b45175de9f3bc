/*
 * Window listing the receipts of the selected crafting or service building. SetData rebuilds one
 * CraftProgress row per receipt from a hidden prototype, picks the info panel and downgrade
 * toggle, and resizes the window. Rows are redrawn every simulation tick while the window is
 * enabled, and Redraw runs when researched items change or the building's pocket updates. Opening
 * the window loads the model's selected building; closing it destroys the rows and removes the
 * pocket listener.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

#pragma warning disable 0618
public class CraftWindowController : ActiveComponent
{
    [SceneBind("Panel/Crafting")]
    RectTransform _craftingPanel;
    
    [SceneBind("Panel/InfoMining")] 
    RectTransform InfoMining;
    
    [SceneBind("Panel/InfoServicing")]
    RectTransform InfoServicing;
    
    [SceneBind("Panel/InfoCrafting")]
    RectTransform InfoCrafting;
    
    [SceneBind("Panel/GroupBack")]
    RectTransform GroupBack;
    
    [SceneBind("Panel/Crafting/Downgrade")]
    RectTransform Downgrade;

    [SceneBind("Panel/Crafting/Downgrade/DowngradeEnabled")]
    public Toggle DowngradeEnabled;

    /// <summary>
    /// Template row given a CraftProgress in OnInit; it stays inactive except while SetData clones
    /// it.
    /// </summary>
    [SceneBind("Panel/Crafting/CraftPrototype")]
    RectTransform craftPrototype;
    
    [SceneBind("Panel/Crafting/CraftPrototype/Receipt/Item")]
    RectTransform craftPrototypeItem;

    [SceneBind("Panel/WarningText", true)]
    protected TMP_Text _warningText;

    [SceneBind("Exit")]
    protected Button exitBtn;

    [SceneBind("Panel/Header/Title")]
    protected TMP_Text title;
    [SceneBind("Panel/Header/Wiki")]
    protected WikiHelper wiki;

    public CraftBuilding CraftBuilding;

    /// <summary>
    /// Rows currently shown, one per receipt and service receipt, destroyed and rebuilt on each
    /// SetData.
    /// </summary>
    List<CraftProgress> crafts = new List<CraftProgress>();
    
    /// <summary>
    /// Captured in OnInit as the one-row base sizes for PanelSizeRecal.
    /// </summary>
    Vector2 defaultSize = Vector2.zero;
    Vector2 prototypeSize = Vector2.zero;

    protected override void OnInit()
    {
        SceneBindContainer.BindObjects(this, transform);

        this.exitBtn.onClick.AddListener(() =>
        {
            ActiveComponent.Sound.Play("WINDOW_CLOSE_SOUND");
            Disable();
        });

        craftPrototype.gameObject.AddComponent<CraftProgress>();
        craftPrototype.gameObject.SetActive(false);
        
        // Per-tick row refresh, skipped while the window is disabled.
        Model.OnSimulationTick.AddListener(() =>
        {
            if (acEnabled)
                foreach (var item in crafts)
                {
                    item.ForceRedraw();
                }
        });
        
        prototypeSize = craftPrototype.sizeDelta;
        defaultSize = gameObject.GetComponent<RectTransform>().sizeDelta;
        
        Model.OnResearchedItemsUpdated.AddListener((a) => {Redraw();});

        DowngradeEnabled.onValueChanged.AddListener(DowngradeChanged);
    }

    private void DowngradeChanged(bool value)
    {
        ActiveComponent.Sound.Play("DEFAULT_SOUND");
        this.CraftBuilding.ItemDowngrade = value;
    }

    /// <summary>
    /// Rebuilds everything through SetData, but only while the window's GameObject is active.
    /// </summary>
    public void ForceRedraw()
    {
        if(!gameObject.activeSelf) { return; }
        SetData(CraftBuilding);
    }

    /// <summary>
    /// Widens the window and every row by 1.55 item widths when a receipt needs four or more
    /// inputs. Height grows by one prototype row per row beyond the first, plus the downgrade strip
    /// when shown. For example, three rows needing four inputs add 1.55 item widths and two row
    /// heights.
    /// </summary>
    public void PanelSizeRecal()
    {
        Vector2 newDefSize = defaultSize;
        int cost = 0;
        if(CraftBuilding.Receipts != null){
            foreach(var receipt in CraftBuilding.Receipts) {
                cost = Mathf.Max(cost, receipt.Input.Count);
            }
        }
        if(CraftBuilding.IsServiceBuilding) {
            var serviceCB = CraftBuilding as ServiceBuilding;
            if(serviceCB.SReceipts != null){
                foreach(var receipt in serviceCB.SReceipts) {
                    cost = Mathf.Max(cost, receipt.Input.Count);
                }
            }
            // The extra slot means a service building whose receipts take three inputs already
            // counts as four.
            cost += 1;
        }
        if (cost >= 4) newDefSize.x += craftPrototypeItem.sizeDelta.x * 1.55f;
        foreach(CraftProgress cp in crafts) {
            Component craftProgress = cp as Component;
            Vector2 newSize = craftProgress.GetComponent<RectTransform>().sizeDelta;
            newSize.x = prototypeSize.x;
            newSize.y = prototypeSize.y;
            if (cost >= 4) newSize.x += craftPrototypeItem.sizeDelta.x * 1.55f;
            craftProgress.GetComponent<RectTransform>().sizeDelta = newSize;
        }
        newDefSize.y += (prototypeSize.y) * (crafts.Count - 1);
        if (((Component)Downgrade).transform.gameObject.activeSelf)
        {
            newDefSize.y += Downgrade.sizeDelta.y;
            ((Component)Downgrade).transform.SetAsLastSibling();
        }
        gameObject.GetComponent<RectTransform>().sizeDelta = newDefSize;
    }

    /// <summary>
    /// Stores the building and calls Redraw first, stopping there when it is null. Otherwise it
    /// rebuilds panels, header, pocket listener and rows, and computes the size last from the new
    /// rows.
    /// </summary>
    public void SetData(CraftBuilding building)
    {
        CraftBuilding = building;
        Redraw();

        if(CraftBuilding == null) { return; }

        InfoCrafting.gameObject.SetActive(false);
        InfoServicing.gameObject.SetActive(false);
        InfoMining.gameObject.SetActive(false);
        if (CraftBuilding.IsServiceBuilding)
        {
            InfoServicing.gameObject.SetActive(true);
        }
        else
        {
            // A non-service building shows the crafting info if any receipt input is an item, and
            // the mining info otherwise.
            bool isItemCrafting = false;
            foreach(var item in CraftBuilding.Receipts){
                foreach(var input in item.Input) {
                    if(Logic.IsItem(input.Key)){
                        isItemCrafting = true;
                        break;
                    }
                }
                if(isItemCrafting) { break; }
            }
            InfoCrafting.gameObject.SetActive(isItemCrafting);
            InfoMining.gameObject.SetActive(!isItemCrafting);
        }

        Downgrade.gameObject.SetActive(building.CanReceivedWithDowngrade.Count > 0);
        DowngradeEnabled.isOn = building.ItemDowngrade;

        if(title != null) { title.text = Localization.TextResources.GetString(building.Data.Id + "_NAME"); }
        if(wiki != null) { wiki.Key = building.Data.Id; }
        
        // OnACDisabled removes this listener again.
        if (CraftBuilding.PocketRef != null)
        {
            CraftBuilding.PocketRef.OnPocketUpdated.AddListener(Redraw);
        }

        foreach(var craft in crafts) { 
            craft.Clear(); 
            DestroyImmediate(craft.gameObject); 
        }
        crafts.Clear();

        // The prototype is active only during cloning, so clones are made from an active template.
        craftPrototype.gameObject.SetActive(true);
        if(building.Receipts != null){
            foreach(var receipt in building.Receipts) {
                var craft = UnityUtils.CloneUIElement(craftPrototype.gameObject).GetComponent<CraftProgress>();
                craft.Init();
                craft.SetData(building, receipt);
                craft.gameObject.name = receipt.Id;
                crafts.Add(craft);
            }
        }
        if(building is ServiceBuilding) {
            var serviceBuilding = building as ServiceBuilding;
            if(serviceBuilding.SReceipts != null){
                foreach(var receipt in serviceBuilding.SReceipts) {
                    var craft = UnityUtils.CloneUIElement(craftPrototype.gameObject).GetComponent<CraftProgress>();
                    craft.Init();
                    craft.SetData(building, receipt);
                    craft.gameObject.name = receipt.Id;
                    crafts.Add(craft);
                }
            }
        }
        craftPrototype.gameObject.SetActive(false);

        PanelSizeRecal();
    }

    /// <summary>
    /// Disables the tooltip, flags and announces the open window, and loads the selected building.
    /// The building is null when the selection is not a CraftBuilding, and SetData then stops after
    /// Redraw.
    /// </summary>
    protected override void OnACEnabled()
    {
        ActiveComponent.Controller.Tooltip.Disable();
        ActiveComponent.Model.WindowOpened = true;
        ActiveComponent.Model.OnWindowOpened.Invoke("CRAFTING_BUILDING");
        SetData(ActiveComponent.Model.SelectedBuilding as CraftBuilding);
        gameObject.SetActive(true);
    }

    protected override void OnACDisabled()
    {
        // The window-open flag stays true while the pocket window is still enabled.
        ActiveComponent.Model.WindowOpened = ActiveComponent.Controller.PocketWindow.acEnabled;
        foreach(var craft in crafts) { 
            craft.Clear(); 
            DestroyImmediate(craft.gameObject); 
        }
        crafts.Clear();
        gameObject.SetActive(false);
        if (CraftBuilding != null && CraftBuilding.PocketRef != null)
            CraftBuilding.PocketRef.OnPocketUpdated.RemoveListener(Redraw);
    }
}
#pragma warning restore 0618
