/*
 * ShopTradeData draws one logged ML record as a row, reading string values from the Second field
 * of RawData entries. The row shows the cat, the trade outcome, the change in friends and the
 * items involved with their counts. RequestedItemStat summarises one item: total quantity
 * requested, total quantity sold, and the price range, average and median of its sales. Both
 * components bind their scene objects inside SetData.
 */
using System.Collections.Generic;
using UnityEngine;

public class ShopTradeData : ActiveComponent
{
    [SceneBind("ItemCount")] public TMPro.TMP_Text count;
    [SceneBind("SumMoney")] public TMPro.TMP_Text sumMoney;
    [SceneBind("Transaction")] public RectTransform Transaction;
    [SceneBind("Transaction/SumMoney")] public TMPro.TMP_Text TransactionSumMoney;
    [SceneBind("Friend")] public RectTransform Friend;
    [SceneBind("Friend/Icon/Plus")] public RectTransform PlusFriend;
    [SceneBind("Friend/Icon/Minus")] public RectTransform MinusFriend;
    [SceneBind("CatIcon")] public UnityEngine.UI.Image catIcon;
    [SceneBind("CatIcon")] public TooltipHelper catTooltip;
	[SceneBind("ItemIcons/Icon")] public UnityEngine.UI.Image icon;

    protected override void OnInit()
    {
        SceneBindContainer.BindObjects(this, this.transform);
    }

    public void SetData(MLData mlData)
    {
        OnInit();
        bool catFind = false;
        // Uses the first base cat whose flag is "1". Its sprite comes from the MAIN, HEAD and
        // EXTRA feature entries, which must exist, with LOYALTY defaulting to "0".
        foreach (var baseCat in StaticData.BaseCatTypes)
        {
            if (mlData.RawData.ContainsKey(baseCat.Id) && 
                mlData.RawData[baseCat.Id].Second == "1" )
            {
                 catIcon.sprite = Logic.GenerateCatSprite(baseCat.Id, 
                    mlData.RawData["MAIN_FEATURE"].Second,
                    mlData.RawData["HEAD_FEATURE"].Second,
                    mlData.RawData["EXTRA_FEATURE"].Second,
                    mlData.RawData.ContainsKey("LOYALTY") ? mlData.RawData["LOYALTY"].Second : "0",
                    null, true);
                catFind = true;
                catTooltip.Key = baseCat.Id + "_NAME";
                break;
            }
        }

        // Legendary cats are tried only when no base cat matched; they are found by their base
        // cat's flag.
        if (!catFind)
        {
            foreach (var legend in StaticData.LegendaryCats )
            {
                if (mlData.RawData.ContainsKey(legend.BaseCat.Id) && 
                    mlData.RawData[legend.BaseCat.Id].Second == "1" )
                {
                    catIcon.sprite = Logic.GenerateCatSprite(legend, false);
                    catTooltip.Key = legend.BaseCat.Id + "_NAME";
                    break;
                }
            }
        }

        // A RESULT other than "0" shows the transaction sum. Otherwise the row says OUT_OF_STOCK
        // when that flag is "1", and NOT_TRADED if not.
        if (mlData.RawData["RESULT"].Second != "0")
        {
            Transaction.gameObject.SetActive(true);
            sumMoney.gameObject.SetActive(false);
            TransactionSumMoney.text = mlData.RawData["RESULT"].Second;
        }
        else
        {
            Transaction.gameObject.SetActive(false);
            sumMoney.gameObject.SetActive(true);

            if (mlData.RawData["OUT_OF_STOCK"].Second == "1")
            {
                sumMoney.text = Localization.TextResources.GetString("OUT_OF_STOCK");
            } else
                sumMoney.text = Localization.TextResources.GetString("NOT_TRADED");
        }
        
        // The friend icon appears only for a nonzero change, with plus or minus chosen by its
        // sign.
        Friend.gameObject.SetActive(mlData.FirendsAdded != 0);
        PlusFriend.gameObject.SetActive(mlData.FirendsAdded > 0);
        MinusFriend.gameObject.SetActive(mlData.FirendsAdded < 0);

        int offset = 0;
        count.text = "";
        // Every item with a "_COUNT" entry adds an icon. The first reuses the bound icon and later
        // ones are clones of it. Counts are joined by two spaces in StaticData.Items order, e.g.
        // "2  5".
        foreach (var itemdata in StaticData.Items)
        {
            if (mlData.RawData.ContainsKey(itemdata.Id + "_COUNT"))
            {
	            if (offset == 0)
	            {
		            icon.sprite = Logic.GetItemSprite(itemdata.Id, 0);
		            icon.transform.GetComponent<TooltipHelper>().Key = itemdata.Id + "_NAME";
	            }
	            else
	            {
		            var duplicate = UnityUtils.CloneUIElement(icon.gameObject).GetComponent<UnityEngine.UI.Image>();
		            duplicate.sprite = Logic.GetItemSprite(itemdata.Id, 0);
		            duplicate.transform.GetComponent<TooltipHelper>().Key = itemdata.Id + "_NAME";
	            }
	            offset++;
	            if (count.text.Length > 0)
		            count.text += "  ";
	            count.text += mlData.RawData[itemdata.Id + "_COUNT"].Second;
            }
        }
    }
}

public class RequestedItemStat : ActiveComponent
{
	[SceneBind("ItemBack/ItemName")] public TMPro.TMP_Text itemName;
	[SceneBind("ItemBack/ItemImg")] public UnityEngine.UI.Image itemImg;
	[SceneBind("PriceRange/PriceRangeBack/PriceRangeValue")] public TMPro.TMP_Text price;
	[SceneBind("Average/AverageBack/AverageValue")] public TMPro.TMP_Text average;
	[SceneBind("Median/MedianBack/MedianValue")] public TMPro.TMP_Text median;
	[SceneBind("Quantity/QuantityBack/QuantityValue")] public TMPro.TMP_Text quantity;
	[SceneBind("Percent/PercentBack/PercentValue")] public TMPro.TMP_Text percent;
	
	protected override void OnInit()
	{
		SceneBindContainer.BindObjects(this, this.transform);
	}

	/// <summary>
	/// Only the Second value of each pair is used.
	/// </summary>
	public void SetData(Shop shop, string item, List<Pair<int,int>> quantityReq, List<Pair<int, int>> prices, List<Pair<int, int>> quantitySold)
	{
		OnInit();

		int[] quantityReqArr = new int[quantityReq.Count];
		int offset = 0;
		foreach (var q in quantityReq)
		{
			quantityReqArr[offset] = q.Second;
			offset++;
		}
		
		int[] pricesArr = new int[prices.Count];
		offset = 0;
		foreach (var q in prices)
		{
			pricesArr[offset] = q.Second;
			offset++;
		}
		
		int[] quantitySoldArr = new int[quantitySold.Count];
		offset = 0;
		foreach (var q in quantitySold)
		{
			quantitySoldArr[offset] = q.Second;
			offset++;
		}

		var arr = (NumSharp.NDArray)quantityReqArr;
		itemName.text = Localization.TextResources.GetString(item + "_NAME");
		itemImg.sprite = Logic.GetItemSprite(item, 0);
		
		// An empty list shows "0", otherwise the sum of the requested quantities.
		quantity.text = quantityReqArr.Length == 0 ? "0" : NumSharp.np.sum(arr).ToArray<int>()[0].ToString();

		arr = (NumSharp.NDArray)quantitySoldArr;
		// The percent label shows the summed sold quantity as is.
		percent.text = quantitySoldArr.Length == 0 ? "0" : NumSharp.np.sum(arr).ToArray<int>()[0].ToString();
		
		// With no sale prices, the price, median and average labels read NOT_TRADED and percent is
		// reset to "0".
		if (pricesArr.Length == 0)
		{
			price.text = Localization.TextResources.GetString("NOT_TRADED");
			median.text = Localization.TextResources.GetString("NOT_TRADED");
			average.text = Localization.TextResources.GetString("NOT_TRADED");
			percent.text = "0";
			return;
		}

		arr = (NumSharp.NDArray)pricesArr;
		// Shown as "min-max", e.g. "8-15".
		price.text = NumSharp.np.min(arr).ToArray<int>()[0] + "-" + NumSharp.np.max((NumSharp.NDArray)pricesArr).ToArray<int>()[0];

		arr = (NumSharp.NDArray)pricesArr;
		float avg = (float)NumSharp.np.sum(arr).ToArray<int>()[0] / (float)pricesArr.Length;
		average.text = (Mathf.Round(avg * 100) / 100).ToString();
		
		List<int> prices_sorted = new List<int>();
		foreach (int p in pricesArr)
		{
			prices_sorted.Add(p);
		}
		prices_sorted.Sort();
		
		// Takes index Count/2 of the sorted list. For 3, 5, 7 and 9 that is index 2, so 7; for an
		// odd count it is the middle value.
		median.text = prices_sorted[prices_sorted.Count / 2].ToString();
	}
}
