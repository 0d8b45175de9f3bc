/*
 * SideShopPriceButton turns a left click into ClickEvent(+1) and a right click into
 * ClickEvent(-1), leaving the change to its subscribers. GridPriceButton is one cell of the price
 * grid for a category and item pair, stored under the key "category_item". Left clicks raise the
 * price and right clicks lower it, within the item's MinCost..MaxCost range. The new value is
 * written to ShopPrices or MLPrices depending on NormalPricingMode, and PrevSaveValid is cleared.
 * SetData must run before any click, since it caches the item data, the shop and the Button
 * component.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using Unity.Components.Events;

public class SideShopPriceButton : ActiveComponent, IPointerClickHandler
{
    public WeakEvent<int> ClickEvent = new WeakEvent<int>();
    
    public void OnPointerClick(PointerEventData pointerEventData)
    {
        if (pointerEventData.button == PointerEventData.InputButton.Right)
        {
            ClickEvent.Invoke(-1);
        }

        if (pointerEventData.button == PointerEventData.InputButton.Left)
        {
            ClickEvent.Invoke(1);
        }
    }
}

public class GridPriceButton : ActiveComponent, IPointerClickHandler
{
    [SceneBind("Price")] private TMPro.TMP_Text _price;
    [SceneBind("Min")] private UnityEngine.UI.Image min;
    [SceneBind("Max")] private UnityEngine.UI.Image max;

    private UnityEngine.UI.Button selfbtn; 
    
    private int value;
    private Shop shop;
    private ItemData data;
    private string key;
    private string cat;
    private string item;

    public void OnPointerClick(PointerEventData pointerEventData)
    {
        // Cells that SetData blanked out are non-interactable, so clicks on them do nothing.
        if (!selfbtn.interactable)
        {
            return;
        }
        
        if (pointerEventData.button == PointerEventData.InputButton.Right)
        {
            // At a bound the click plays the fail sound and nothing is saved.
            if (value == data.MinCost)
            {
                Sound.Play("FAIL_SOUND", SoundGroup.UI);
                return;
            }
            value--;
        }
        if (pointerEventData.button == PointerEventData.InputButton.Left)
        {
            if (value == data.MaxCost)
            {
                Sound.Play("FAIL_SOUND", SoundGroup.UI);
                return;
            }
            value++;
        }

        // limit value
        if (value < data.MinCost)
            value = data.MinCost;
        if (value > data.MaxCost)
            value = data.MaxCost;

        min.gameObject.SetActive(value == data.MinCost);
        max.gameObject.SetActive(value == data.MaxCost);
        
        // save
        if (shop.NormalPricingMode)
            shop.ShopPrices[key] = value;
        else
            shop.MLPrices[key] = value;
        // Marks the shop's previous save as no longer matching the prices.
        shop.PrevSaveValid = false;

        Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
        Redraw();
    }

    protected override void OnInit()
    {
        SceneBindContainer.BindObjects(this, this.transform);
    }

    public void SetData(Shop shop, string catType, string itemId)
    {
        key = catType + "_" + itemId;
        cat = catType;
        item = itemId;
        this.shop = shop;
        this.data = StaticData.Items.Find(i => i.Id == itemId);
        this.selfbtn = this.transform.GetComponent<UnityEngine.UI.Button>();
        bool requested = false;
        
		// The item counts as requested if any tier request for this category names it, or if it
		// appears in the category's mass requests.
		if (Model.CurrentData.ObservedCatsAndRequestsByTier.ContainsKey(catType))
		{
			foreach (var request in Model.CurrentData.ObservedCatsAndRequestsByTier[catType])
				if (request.Second == itemId)
				{
					requested = true;
					break;
				}
		}
		
		if (Model.CurrentData.ObservedCatsMassRequests.ContainsKey(catType))
			foreach(var item in Model.CurrentData.ObservedCatsMassRequests[catType])
				if(item == itemId)
				{
					requested = true;
					break;
				}
        
        // The cell is blank and inert unless the item is requested and the shop has both a request
        // and a normal price for the key. All colours are set to white so the disabled button is
        // not tinted.
        if (!requested || !shop.Requests.ContainsKey(key) || !shop.ShopPrices.ContainsKey(key))
        {
            selfbtn.interactable = false;
            var block = new UnityEngine.UI.ColorBlock
            {
                normalColor = Color.white,
                highlightedColor = Color.white,
                pressedColor = Color.white,
                selectedColor = Color.white,
                disabledColor = Color.white,
                colorMultiplier = 1
            };
            selfbtn.colors = block;
            
            selfbtn.image.sprite = Logic.GetSprite("UI/EMPTY");
            _price.text = "";
            min.gameObject.SetActive(false);
            max.gameObject.SetActive(false);
            return;
        }
        
        if (shop.NormalPricingMode && !shop.ShopPrices.ContainsKey(key))
        {
            value = -1;
            Debug.LogError("WTF");
            Redraw();
            _price.text = "ERROR";
            return;
        }
        // In ML mode a missing MLPrices entry leaves value at -1 and labels the cell "ERROR".
        if (!shop.NormalPricingMode && !shop.MLPrices.ContainsKey(key))
        {
            value = -1;
            Debug.LogError("WTF");
            Redraw();
            _price.text = "ERROR";
            return;
        }

        value = shop.NormalPricingMode ? shop.ShopPrices[key] : shop.MLPrices[key];
		
        Redraw();
    }

    protected override void Redraw()
    {
	    // Stays -1 when there are no sales, so the tint below would then need a price under -1.
	    float avarage = -1;
	    bool key1exist = false;
	    if (shop.NormalPricingMode)
		    key1exist = shop.ShopPrices.ContainsKey(key);
	    else
		    key1exist = shop.MLPrices.ContainsKey(key);

	    if (key1exist)
        {
            min.gameObject.SetActive(value == data.MinCost);
            max.gameObject.SetActive(value == data.MaxCost);
            int forprice = shop.NormalPricingMode ? shop.ShopPrices[key] : shop.MLPrices[key];
            _price.text = forprice.ToString();
            
            if (shop.SoldItemsPriceStat.ContainsKey(cat)
                && shop.SoldItemsPriceStat[cat].ContainsKey(item)
                && shop.SoldItemsPriceStat[cat][item].Count > 0)
            {
	            // The average sold price is the mean of the Second field of each sale, for example
	            // 10, 12 and 14 give 12. A smart shop priced below that average gets the FREE_AREA
	            // colour.
	            var arr = new int[shop.SoldItemsPriceStat[cat][item].Count];
	            int idx = 0;
	            foreach (var i in shop.SoldItemsPriceStat[cat][item])
	            {
		            arr[idx] = i.Second;
		            idx++;
	            }
            
	            var p = (NumSharp.NDArray)arr;
	            avarage = (float)NumSharp.np.sum(p).ToArray<int>()[0] / (float)arr.Length;
            }
            
            // paint if under average
            if (shop != null && shop.data != null && shop.IsSmartShop && forprice < avarage)
            {
                selfbtn.image.color = Logic.GetUIColor("FREE_AREA").AsNormalizedFloat();
                return;
            }
            selfbtn.image.color = Color.white;
        }
        else
        {
            // Without a price entry the min and max markers are hidden and the button colours are
            // reset to white.
            min.gameObject.SetActive(false);
            max.gameObject.SetActive(false);
            var block = new UnityEngine.UI.ColorBlock
            {
                normalColor = Color.white,
                highlightedColor = Color.white,
                pressedColor = Color.white,
                selectedColor = Color.white,
                disabledColor = Color.white,
                colorMultiplier = 1
            };
            selfbtn.colors = block;
        }
    }
}
