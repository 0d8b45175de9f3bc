/*
 * Item entry with a sprite and a text, bound through SceneBind.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class TradeItemPlustCost : ActiveComponent
{
    [SceneBind("Image")] private Image productImage;
    [SceneBind("CountText")] private TMP_Text productCount;

    protected override void OnInit()
    {
        SceneBindContainer.BindObjects(this, transform);
    }

    public void SetData(string itemId, string text)
    {
        // The sprite comes from Logic.GetItemSprite with argument 0.
        productImage.sprite = Logic.GetItemSprite(itemId, 0);
        productCount.text = text;
    }
}
