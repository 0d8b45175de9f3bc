/*
 * Edits one item's scenario settings: a toggle for whether the item is allowed in the scenario,
 * and three number fields for its pocket count at quality indices 0 to 2. OnInit binds the scene
 * children and orders the fields by quality. SetData fills them from Model.CurrentData and hooks
 * listeners that write each edit straight back into that same data.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine.UI;

public class ItemObject : ActiveComponent
{
    /// <summary>
    /// Filled in OnInit in quality order 0, 1, 2, so index i here is the quality that SetData and
    /// FieldChanged use.
    /// </summary>
    private List<TMP_InputField> ItemQuantities = new List<TMP_InputField>();
    private string curKey = string.Empty;
    [SceneBind("Icon", true)] private Image Icon;
    [SceneBind("Title", true)] private TMP_Text Title;
    [SceneBind("ItemActivate", true)] private Toggle ItemActivate;
    [SceneBind("ItemQuantity", true)] private TMP_InputField ItemQuantity;
    [SceneBind("ItemQuantity_1", true)] private TMP_InputField ItemQuantity_1;
    [SceneBind("ItemQuantity_2", true)] private TMP_InputField ItemQuantity_2;

    protected override void OnInit()
    {
        SceneBindContainer.BindObjects(this, transform);
        ItemQuantities.Add(ItemQuantity);
        ItemQuantities.Add(ItemQuantity_1);
        ItemQuantities.Add(ItemQuantity_2);
    }

    public void SetData(string itemKey)
    {
        gameObject.name = itemKey;
        curKey = itemKey;
        Icon.sprite = Logic.GetItemSprite(itemKey);
        Title.text = Localization.TextResources.GetString(itemKey + "_NAME");
        ItemActivate.isOn = Model.CurrentData.AllowedItemsInScenario.Contains(itemKey);
        for (var i = 0; i < 3; i++)
        {
            // Reads ItemsDict[itemKey] at indices 0 to 2, so the dictionary must hold the key with
            // at least three entries.
            ItemQuantities[i].text = Model.CurrentData.PlayerPocket.ItemsDict[itemKey][i].ToString();
            ItemActivate.onValueChanged.AddListener(ValueChanged);
            // Copies the loop index so each lambda keeps its own quality rather than the final
            // value of i.
            var bufQuality = i;
            ItemQuantities[i].onValueChanged.AddListener((a) => { FieldChanged(bufQuality); });
        }
    }

    private void ValueChanged(bool value)
    {
        if (!Model.CurrentData.AllowedItemsInScenario.Contains(curKey))
            Model.CurrentData.AllowedItemsInScenario.Add(curKey);
        else
            Model.CurrentData.AllowedItemsInScenario.Remove(curKey);
    }

    private void FieldChanged(int quality)
    {
        int curValue;
        // Non-numeric text is ignored. A parsed value replaces the count by removing everything at
        // that quality and then adding curValue; for example, a count of 4 and the text "7"
        // removes 4 and adds 7.
        if (int.TryParse(ItemQuantities[quality].text, out curValue))
        {
            Model.CurrentData.PlayerPocket.RemoveItems(curKey, quality,
                Model.CurrentData.PlayerPocket.Count(curKey, quality));
            Model.CurrentData.PlayerPocket.AddItems(curKey, quality, curValue);
        }
    }
}
