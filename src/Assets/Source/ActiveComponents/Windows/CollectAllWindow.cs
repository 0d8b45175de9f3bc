/*
 * Confirmation window for clearing everything that stands on tiles whose territory value is 0.
 * Opening it resets the input and hides the Collect button. Update shows the button only while the
 * typed text, upper-cased, equals key. CollectAll then removes zeppelins, eligible buildings and
 * WOOD_OCEAN bioms on those tiles and closes the window.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using TMPro;
using UnityEngine.UI;

public class CollectAllWindow : ActiveComponent
{
    [SceneBind("Panel/Panel/Collect")]
    private Button Collect;
    [SceneBind("Panel/Panel/CancelBtn")]
    private Button CancelBtn;
    [SceneBind("Panel/Panel/ConfirmInput")]
    private TMP_InputField ConfirmInput;
    [SceneBind("Panel/Panel/Text")]
    private TMP_Text Text;
    /// <summary>
    /// The word the player must type; the prompt text puts it in place of #VALUE.
    /// </summary>
    private string key = "COLLECT";

    protected override void OnInit()
    {
        base.OnInit();

        SceneBindContainer.BindObjects(this, transform);

        Collect.onClick.AddListener(CollectAll);
        CancelBtn.onClick.AddListener(() => { Close(); });
    }

    protected override void OnACEnabled()
    {
        ActiveComponent.Sound.Play("WINDOW_CLOSE_SOUND", SoundGroup.UI);
        Controller.Tooltip.Disable();
        // Enabling marks a window as open on the model and announces it under the name
        // COLLECT_ALL.
        Model.WindowOpened = true;
        Model.OnWindowOpened.Invoke("COLLECT_ALL");
        gameObject.SetActive(true);
        // Clearing the field means each opening needs a fresh confirmation.
        ConfirmInput.text = string.Empty;
        Collect.gameObject.SetActive(false);
        Text.text = Localization.TextResources.GetString("ENTER_COLLECT_TEXT").Replace("#VALUE", key);
        Controller.MapController.ClearBrush();
    }

    protected override void OnACDisabled()
    {
        Model.WindowOpened = false;
        gameObject.SetActive(false);
    }

    public void Update()
    {
        if (Model == null)
            return;
        if (ConfirmInput == null)
            return;
        // While the field has focus, Model.InputFieldSelected is set to 2 every frame.
        if (ConfirmInput.isFocused)
            Model.InputFieldSelected = 2;
        // The match ignores case: typing "collect" becomes "COLLECT" and reveals the button.
        Collect.gameObject.SetActive(ConfirmInput.text.ToUpperInvariant() == key);
    }

    private void Close()
    {
        ActiveComponent.Sound.Play("WINDOW_CLOSE_SOUND", SoundGroup.UI);
        Disable();
    }

    private void CollectAll()
    {
        Logic.SetBuildBrush(string.Empty);
        ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
        var tunnel = ActiveComponent.Model.CurrentData.Researches.Find(i => i.Id == "TUNNEL");
        // Second-floor content counts as reachable once TUNNEL's progress reaches its cost. Until
        // then, buildings at z = 1 and biom layer 1 are left alone.
        bool secondFloorResearched = tunnel.CurResearchProgress >= tunnel.ResearchCost;

        for (int i = 0; i < ActiveComponent.Model.CurrentData.Zeppelins.Count; i++)
        {
            var zep = ActiveComponent.Model.CurrentData.Zeppelins[i];
            var c = zep.Coordinate;
            if (ActiveComponent.Model.CurrentData.Territories[c.x, c.y] == 0)
            {
                ActiveComponent.Controller.MapController.RemoveZeppelin(zep, true);
                // i-- re-checks the same index. This matters when the removal takes the zeppelin
                // out of the list and shifts the next one down.
                i--;
            }
        }
        foreach (var keyValuePair in ActiveComponent.Model.CurrentData.BuildingsDict)
        {
            var res = Logic.GetCraftableObject(keyValuePair.Key);


            // Lookups that return null and resources are skipped. Trade spots and ids starting
            // with '!' fall into empty branches and are kept.
            if (res != null && !res.IsResource())
            {
                if (res.Id == "CAT_ARCHIVE")
                {
                    for (int i = 0; i < keyValuePair.Value.Count; i++)
                    {
                        var building = keyValuePair.Value[i];
                        // Buildings locked in play or in the editor are skipped.
                        if (building.Locked || building.LockedInEditor)
                            continue;

                        Vector3Int c = building.Coordinate;
                        if (ActiveComponent.Model.CurrentData.Territories[c.x, c.y] == 0)
                        {
                            CatArchive catArchive = (building as CatArchive);
                            // A cat archive is destroyed only if it has no cube category or its
                            // cube was removed.
                            if (string.IsNullOrEmpty(catArchive.CubeCategory) || catArchive.CubeRemoved)
                            {
                                ActiveComponent.Controller.MapController.TryToDestroyBuilding(building, true, true);
                                i--;
                            }
                        }
                    }

                }
                else if (res.Id == "TRADE_SPOT")
                {

                }
                else if (res.Id == "STOCK")
                {
                    for (int i = 0; i < keyValuePair.Value.Count; i++)
                    {
                        var building = keyValuePair.Value[i];
                        if (building.Locked || building.LockedInEditor)
                            continue;

                        Vector3Int c = building.Coordinate;
                        if (ActiveComponent.Model.CurrentData.Territories[c.x, c.y] == 0)
                        {
                            // Stocks go through DestroyFullStock rather than TryToDestroyBuilding.
                            ActiveComponent.Controller.MapController.DestroyFullStock(building as Stock);
                            i--;
                        }
                    }
                }
                else if (res.Id[0] == '!')
                {
                }
                else
                {
                    for (int i = 0; i < keyValuePair.Value.Count; i++)
                    {
                        var building = keyValuePair.Value[i];
                        if (building.Locked || building.LockedInEditor)
                            continue;

                        Vector3Int c = building.Coordinate;
                        // Only the x and y of a coordinate index Territories, so both floors share
                        // one territory grid.
                        if (!secondFloorResearched && (c.z == 1))
                        {
                            // Skip
                        }
                        else if (ActiveComponent.Model.CurrentData.Territories[c.x, c.y] == 0)
                        {
                            ActiveComponent.Controller.MapController.TryToDestroyBuilding(building, true, true);
                            i--;
                        }
                    }
                }
            }
        }
        // Layer 0 of Bioms is always scanned; layer 1 is scanned only after the tunnel research.
        for (int i = 0; i < 2; i++)
        {
            if (i == 1 && !secondFloorResearched)
                continue;
            for (int x = 0; x < ActiveComponent.Model.CurrentData.Bioms[i].GetLength(0); x++)
            {
                for (int y = 0; y < ActiveComponent.Model.CurrentData.Bioms[i].GetLength(1); y++)
                {
                    if (ActiveComponent.Model.CurrentData.Bioms[i][x,y].Contains("WOOD_OCEAN") && ActiveComponent.Model.CurrentData.Territories[x,y] == 0)
                    {
                        ActiveComponent.Controller.MapController.TryToDestroyBiom(new Vector3Int(x, y, i), true, false);
                    }
                }
            }
        }
        Close();
    }
}
