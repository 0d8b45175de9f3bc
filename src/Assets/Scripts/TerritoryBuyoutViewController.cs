/*
 * Runs the window for buying one map territory. It shows the price in money and items, a generated
 * seller face, name and offer text, and counts of the biomes, resource buildings, other objects
 * and veins found in the territory's grid cells. On purchase it charges that price, applies the
 * territory's bonuses and sets its cells to 0. SetTerritory stores the id in CurTerritoryBuyoutId
 * and redraws, and the buy button and wishlist toggle act on that stored id. Item amounts come
 * from a System.Random seeded by the map key hash plus the id, rebuilt wherever they are needed,
 * so the shown and the charged amounts draw the same sequence.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class TerritoryBuyoutViewController : ActiveComponent
{
	
	


#region UI
	[SceneBind("Panel/Exit")]
	protected Button exitBtn;

	[SceneBind("Panel/WarningText")]
	protected RectTransform WarningText;

	[SceneBind("Panel/Seller/CatFace")]
	protected Image CatFace;
	[SceneBind("Panel/SellerDossier/Name")]
	protected TMP_Text Name;
	[SceneBind("Panel/AddToWishlist")]
	protected Toggle AddToWishlist;
	[SceneBind("Panel/SellerDossier/OfferText")]
	protected TMP_Text OfferText;
	[SceneBind("Panel/Header/Name")]
	protected TMP_Text TerritoryName;
	[SceneBind("Panel/BuyCost/Money/Cou")]
	protected TMP_Text moneyCou;
	[SceneBind("Panel/BuyCost/Money")]
	protected RectTransform Money;
	[SceneBind("Panel/BuyCost/ItemPrototype")]
	protected RectTransform ItemPrototype;
	[SceneBind("Panel/BuyBtn")]
	protected Button BuyBtn;

	[SceneBind("Panel/NotAdjacent")]
	protected Image NotAdjacent;


	


	[SceneBind("Panel/TerritoryView/Viewport/TerritoryInfo")]
	protected RectTransform TerritoryInfoContent;



	[SceneBind("Panel/TerritoryView/Viewport/TerritoryInfo/Biomes/MapObjectPrototype")]
	protected RectTransform MapObjectPrototype;


	[SceneBind("Panel/TerritoryView/Viewport/TerritoryInfo/Biomes")]
	protected RectTransform Biomes;
	[SceneBind("Panel/TerritoryView/Viewport/TerritoryInfo/BiomesHeader")]
	protected RectTransform BiomesHeader;


	[SceneBind("Panel/TerritoryView/Viewport/TerritoryInfo/Resources")]
	protected RectTransform Resources;

	[SceneBind("Panel/TerritoryView/Viewport/TerritoryInfo/ResourcesHeader")]
	protected RectTransform ResourcesHeader;


	[SceneBind("Panel/TerritoryView/Viewport/TerritoryInfo/Other")]
	protected RectTransform Other;
	[SceneBind("Panel/TerritoryView/Viewport/TerritoryInfo/OtherHeader")]
	protected RectTransform OtherHeader;


	[SceneBind("Panel/TerritoryView/Viewport/TerritoryInfo/Veins")]
	protected RectTransform Veins;
	[SceneBind("Panel/TerritoryView/Viewport/TerritoryInfo/VeinsHeader")]
	protected RectTransform VeinsHeader;

	[SceneBind("Panel/TerritoryView/Viewport/TerritoryInfo/ExtraBonus")]
	protected RectTransform ExtraBonus;
	[SceneBind("Panel/TerritoryView/Viewport/TerritoryInfo/ExtraBonus/Bonus")]
	protected TMP_Text Bonus;

	[SceneBind("Panel/ReceiveEvent")]
	protected Toggle ReceiveEvent;
	#endregion


	/// <summary>
	/// mapItems holds the MapObjectPrototype clones of all four info sections. resourcesBuy holds
	/// the ItemPrototype clones of the item-cost row. Redraw destroys both sets before rebuilding,
	/// so repeated redraws don't stack rows.
	/// </summary>
	List<GameObject> mapItems = new List<GameObject>();
	List<GameObject> resourcesBuy = new List<GameObject>();

	/// <summary>
	/// Fields are bound from their SceneBind paths before any listener is attached, because the
	/// listeners use those fields.
	/// </summary>
	protected override void OnInit()
	{
		SceneBindContainer.BindObjects(this, this.transform);

		exitBtn.onClick.AddListener(() =>
		{
			Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
			Disable();
		});


		BuyBtn.onClick.AddListener(() =>
		{
			Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
			// Redraw hides this button when the money or any item amount is short. The adjacency
			// check only toggles the warning widgets.
			UnlockTerritory(CurTerritoryBuyoutId);
		});
		AddToWishlist.onValueChanged.AddListener(MarkedAsFavoriteChanged);


		ReceiveEvent.onValueChanged.AddListener(RecieveEventsCnaged);

    }

	void RecieveEventsCnaged(bool value)
	{
		Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
		Model.CurrentData.RecieveTerritoryEvents = value;
	}

	void MarkedAsFavoriteChanged(bool value)
	{
		Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
		// Both the saved flag and the map marker are keyed by the current id, so this needs a
		// valid id set by SetTerritory.
		Model.CurrentData.TerriotoryTemplates[CurTerritoryBuyoutId].MarkedAsFavorite = value;
		Controller.MapAndControls.SwitchTerritoryFavoriteState(CurTerritoryBuyoutId, value);
    }



    /// <summary>
    /// Closing resets the id to -1 and redraws the territory hover, so no territory stays marked as
    /// selected.
    /// </summary>
    protected override void OnACDisabled()
	{
		Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
		Model.WindowOpened = false;
		gameObject.SetActive(false);
		this.CurTerritoryBuyoutId = -1;
		Controller.MapAndControls.RedrawTerritoriesHover();
    }

	protected override void OnACEnabled()
	{
		Controller.Tooltip.Disable();
		Model.WindowOpened = true;
		gameObject.SetActive(true);
	}

	/// <summary>
	/// -1 means no territory is open. SetTerritory treats 0 as a request to close.
	/// </summary>
	public int CurTerritoryBuyoutId = -1;

	/// <summary>
	/// Rebuilds every widget for CurTerritoryBuyoutId. The seeded random draws must keep their
	/// order, because UnlockTerritory repeats the same draws when it charges.
	/// </summary>
	protected override void Redraw()
	{
		ReceiveEvent.isOn = Model.CurrentData.RecieveTerritoryEvents;


		bool free = false;
		List<Vector2Int> sides = new List<Vector2Int>();
		sides.Add(new Vector2Int(-1, 0));
		sides.Add(new Vector2Int(+1, 0));
		sides.Add(new Vector2Int(0, -1));
		sides.Add(new Vector2Int(0, +1));
		// The scan skips the outer row and column, so the x±1 and y±1 neighbour reads stay inside
		// the grid. free becomes true when any cell of this territory touches a cell holding 0,
		// the value UnlockTerritory writes into bought cells. The break leaves only the sides
		// loop, and the x loop stops after the y loop finishes.
		for (int x = 1; x < Model.CurrentData.MapWidth - 1; x++)
		{
			for (int y = 1; y < Model.CurrentData.MapHeight - 1; y++)
			{
				if (Model.CurrentData.Territories[x, y] == CurTerritoryBuyoutId)
				{
					foreach(Vector2Int side in sides)
					{
						Vector2Int t = side;
						t.x += (x);
						t.y += (y);
						if(Model.CurrentData.Territories[t.x,t.y] == 0)
						{
							free = true;
							break;
						}
					}
				}
			}
			if(free)
			{
				break;
			}
		}

		NotAdjacent.gameObject.SetActive(!free);
		WarningText.gameObject.SetActive(!free);
		BuyBtn.gameObject.SetActive(true);





		// Seeding with the map key hash plus the id gives the same item amounts every time this
		// territory is shown on this map. UnlockTerritory uses the same seed to charge those exact
		// amounts.
		System.Random rand = new System.Random(Model.CurrentData.MapKey.GetStableHashCode() + CurTerritoryBuyoutId);
		TerritoryBuyTemplate t_template = Model.CurrentData.TerriotoryTemplates[CurTerritoryBuyoutId];


		AddToWishlist.isOn = t_template.MarkedAsFavorite;


		MapObjectPrototype.gameObject.SetActive(true);

		foreach(var obj in mapItems)
		{
			DestroyImmediate(obj.gameObject);
        }
		mapItems.Clear();

        // For example, a territory value of 200 and a MoneyCoef of 1.5 gives a price of 300. The
        // text is white only when the price is below FullMoney, while the button is hidden only
        // when the price exceeds FullMoney.
        int money = Mathf.RoundToInt(Model.CurrentData.TerriotoryValues[CurTerritoryBuyoutId] *t_template.MoneyCoef);
		moneyCou.text = "x" + (money).ToString();
		moneyCou.color = money < Model.CurrentData.FullMoney ? Color.white : Logic.GetUIColorAsNormalizaedFloat("NO_HIRE_BUY_RESOURCES");
		Money.gameObject.SetActive(money > 0);
		if ((money > Model.CurrentData.FullMoney))
		{
			BuyBtn.gameObject.SetActive(false);
        }

        foreach (KeyValuePair<string, int> res in t_template.Resources)
		{
			// The base amount is the value times the resource percent: 200 and 25 give 50. It is
			// then scaled by a random factor in [0.8, 1.2). A draw of 0.5 gives 50*0.8 +
			// 50*0.5*0.4 = 50, and a draw of 0 gives 40.
			int cou = Mathf.RoundToInt(Model.CurrentData.TerriotoryValues[CurTerritoryBuyoutId] * res.Value / 100f);
			cou = Mathf.RoundToInt(cou * 0.8f + cou * (float)rand.NextDouble() * 0.4f);
			if (Model.CurrentData.PlayerPocket.CountAtLeastQuality(res.Key, 0) < cou)
			{
				BuyBtn.gameObject.SetActive(false);
				// The loop stops at the first item the pocket can't cover. That leaves rand at a
				// varying position, which is why it is reseeded below.
				break;
			}
		}


		// The prototype is activated while it is cloned so the clones come out active, then hidden
		// again once the row is built.
		ItemPrototype.gameObject.SetActive(true);



		foreach (var obj in resourcesBuy)
		{
			DestroyImmediate(obj.gameObject);
		}
		resourcesBuy.Clear();
		// The generator is reseeded so this loop draws the same amounts that the affordability
		// check just tested.
		rand = new System.Random(Model.CurrentData.MapKey.GetStableHashCode() + CurTerritoryBuyoutId);
		foreach (KeyValuePair<string, int> pair in t_template.Resources)
		{
			int cou = Mathf.RoundToInt(Model.CurrentData.TerriotoryValues[CurTerritoryBuyoutId] * pair.Value / 100f);
			cou = Mathf.RoundToInt(cou * 0.8f + cou * (float)rand.NextDouble() * 0.4f);


			GameObject obj = UnityUtils.CloneUIElement(ItemPrototype.gameObject);
			resourcesBuy.Add(obj);

			obj.GetComponent<TooltipHelper>().Key = pair.Key + "_NAME";

			obj.transform.Find("Icon").GetComponent<Image>().sprite = Logic.GetItemSprite(pair.Key, 0);
			TMP_Text t = obj.transform.Find("Cou").GetComponent<TMP_Text>();
			t.text = "x"+cou.ToString();
			// The amount turns red when the pocket holds fewer items of that key at quality 0 or
			// above.
			t.color = cou <= Model.CurrentData.PlayerPocket.CountAtLeastQuality(pair.Key, 0) ? Color.white : Logic.GetUIColorAsNormalizaedFloat("NO_HIRE_BUY_RESOURCES");

		}
		ItemPrototype.gameObject.SetActive(false);


		// Each feature list is split on ';' and picked by id modulo its length. A given territory
		// always gets the same face, and ids larger than a list wrap around to its start.
		string[] types = t_template.BaseCatType.Split(';');
		string[] fbodys = t_template.MainFeature.Split(';');
		string[] fheads = t_template.HeadFeature.Split(';');
		string[] fextra = t_template.ExtraFeature.Split(';');

		CatFace.sprite = Logic.GenerateResearcherSprite(
				types[CurTerritoryBuyoutId % types.Length],
				fbodys[CurTerritoryBuyoutId % fbodys.Length],
				fheads[CurTerritoryBuyoutId % fheads.Length],
				fextra[CurTerritoryBuyoutId % fextra.Length]
			);


		//Name
		string[] names = t_template.TerritoryNameKey.Split(';');
		// The seller's name is picked with the same generator after the cost draws, so it also
		// stays fixed for a given map and id.
		string[] sellerNames =
			Localization.TextResources.GetString(
			names[rand.Next() % names.Length]).Split(';');
		Name.text = Localization.TextResources.GetString("SELLERS_NAME_TITLE") + ": " + sellerNames[rand.Next() % sellerNames.Length];



		//Description
		names = t_template.TerritoryInfo.Split(';');
		string[] descriptions =
			Localization.TextResources.GetString(
			names[rand.Next() % names.Length]).Split(';');
		// Empty entries, such as those left by a trailing ';', are dropped so they can't be picked
		// as the offer text.
		List<string> possibleCommentsCur = new List<string>();
		foreach (string c in descriptions)
		{
			if (string.IsNullOrEmpty(c))
			{
				continue;
			}

			possibleCommentsCur.Add(c);
		}
		if (possibleCommentsCur.Count > 0)
		{
			OfferText.text = Localization.TextResources.GetString("SELLERS_ADD_INFO_TITLE") + possibleCommentsCur[rand.Next() % possibleCommentsCur.Count];
		}
		else
		{
			OfferText.text = Localization.TextResources.GetString("SELLERS_ADD_INFO_TITLE");
		}


		// The header title uses TerritoryNameId rather than the generator, picked modulo the
		// number of ';'-separated localized names.
		names = Localization.TextResources.GetString(t_template.TerritoryNameKey).Split(';');
		if (names.Length == 0)
		{
			TerritoryName.text = Localization.TextResources.GetString("SELLERS_OFFER");
		}
		else
		{
			TerritoryName.text = names[t_template.TerritoryNameId % names.Length];
		}


		Dictionary<string, int> biomes = new Dictionary<string, int>();
		Dictionary<string, int> resources = new Dictionary<string, int>();
		Dictionary<string, int> other = new Dictionary<string, int>();



		// Every cell of the territory adds one count per biome layer. In layer 0, names containing
		// WOOD_OCEAN go to other, while IMPASSABLE names without it are counted nowhere. In layer
		// 1, only names containing WOOD_OCEAN_LAVA go to other.
		for (int x = 0; x < Model.CurrentData.MapWidth; x++)
		{
			for(int y = 0; y < Model.CurrentData.MapHeight; y++)
			{
				if (Model.CurrentData.Territories[x, y] == CurTerritoryBuyoutId)
				{
					string name = Model.CurrentData.Bioms[0][x, y];
					if (!name.Contains("IMPASSABLE") && !name.Contains("WOOD_OCEAN"))
					{
						if (!biomes.ContainsKey(name))
						{
							biomes.Add(name, 0);
						}
						++biomes[name];
					}
					else if(name.Contains("WOOD_OCEAN"))
					{
						if (!other.ContainsKey(name))
						{
							other.Add(name, 0);
						}
						++other[name];
					}
					name = Model.CurrentData.Bioms[1][x, y];
					if (!name.Contains("IMPASSABLE") && !name.Contains("WOOD_OCEAN_LAVA"))
					{
						if (!biomes.ContainsKey(name))
						{
							biomes.Add(name, 0);
						}
						++biomes[name];
					}
					else if (name.Contains("WOOD_OCEAN_LAVA"))
					{
						if (!other.ContainsKey(name))
						{
							other.Add(name, 0);
						}
						++other[name];
					}
				}
			}
		}



		//Resources
		Dictionary<string, int> veins = new Dictionary<string, int>();
		// Each list is sorted into a section by its first building only. Resources are resource or
		// Turing-tree buildings whose id lacks VEIN.
		foreach (KeyValuePair<string, List<Building>> pair in Model.CurrentData.BuildingsDict)
		{
			if (pair.Value.Count == 0 || (!pair.Value[0].IsResource && !pair.Value[0].IsTuringTree())
				|| pair.Value[0].Data.Id.Contains("VEIN"))
			{
				continue;
			}


			foreach (Building curBuilding in pair.Value)
			{
				// Each building counts once, for the territory that owns its Coordinate cell.
				var coord = curBuilding.Coordinate;
				if (Model.CurrentData.Territories[coord.x, coord.y] != CurTerritoryBuyoutId)
				{
					continue;
				}

				string bname = curBuilding.Data.Id;
				if (!resources.ContainsKey(bname))
				{
					resources.Add(bname, 0);
				}
				++resources[bname];
			}



		}


		



		// Other takes buildings that are neither resources nor Turing trees and whose id lacks
		// VEIN.
		foreach (KeyValuePair<string, List<Building>> pair in Model.CurrentData.BuildingsDict)
		{
			if (pair.Value.Count == 0 || pair.Value[0].IsResource || pair.Value[0].IsTuringTree()
				|| pair.Value[0].Data.Id.Contains("VEIN"))
			{
				continue;
			}




			foreach (Building curBuilding in pair.Value)
			{
				var coord = curBuilding.Coordinate;
				if (Model.CurrentData.Territories[coord.x, coord.y] != CurTerritoryBuyoutId)
				{
					continue;
				}

				string bname = curBuilding.Data.Id;
				if (!other.ContainsKey(bname))
				{
					other.Add(bname, 0);
				}
				++other[bname];
			}

		}



		// Veins take resource buildings that are not Turing trees and whose id contains VEIN.
		foreach (KeyValuePair<string, List<Building>> pair in Model.CurrentData.BuildingsDict)
		{
			if (pair.Value.Count == 0 || (!pair.Value[0].IsResource || pair.Value[0].IsTuringTree())
				|| !pair.Value[0].Data.Id.Contains("VEIN"))
			{
				continue;
			}
			

			foreach (Building curBuilding in pair.Value)
			{
				var coord = curBuilding.Coordinate;
				if(Model.CurrentData.Territories[coord.x, coord.y] != CurTerritoryBuyoutId)
				{
					continue;
				}

				string bname = curBuilding.Data.Id;
				if (!veins.ContainsKey(bname))
				{
					veins.Add(bname, 0);
				}
				++veins[bname];
            }

		}


		// Only zeppelins flagged SpawnedInTerritory and standing on this territory are added to
		// other.
		foreach(Zeppelin z in Model.CurrentData.Zeppelins)
		{
			if(z.SpawnedInTerritory && Model.CurrentData.Territories[z.Coordinate.x, z.Coordinate.y] == CurTerritoryBuyoutId)
			{
				string bname = z.Data.Id;
				if (!other.ContainsKey(bname))
				{
					other.Add(bname, 0);
				}
				++other[bname];
			}
		}



		// h adds up the content height section by section. Each section holds four items per row,
		// so rows are count/4 rounded up with a minimum of 1. For example, 9 biomes gives 9/4 = 2
		// plus 1 for the remainder, so 3 rows.
		float h = 0;
		int cou2 = biomes.Count;
		cou2 /= 4;
		if (biomes.Count % 4 != 0)
		{
			++cou2;
		}
		cou2 = Mathf.Max(1, cou2);
		Biomes.sizeDelta = new Vector2(Biomes.sizeDelta.x, MapObjectPrototype.sizeDelta.y * cou2);
		// The biome section and its header are always counted, even when no biome was found.
		h += Biomes.sizeDelta.y + BiomesHeader.sizeDelta.y;


		foreach (KeyValuePair<string, int> pair in biomes)
		{
			GameObject clone = UnityUtils.CloneUIElement(MapObjectPrototype.gameObject);
			mapItems.Add(clone);

			clone.transform.Find("Icon").GetComponent<Image>().sprite = Logic.GetBuildingIcon(pair.Key);

			clone.transform.Find("Name").GetComponent<TMP_Text>().text = Localization.TextResources.GetString(pair.Key + "_NAME");
			clone.transform.Find("Count").GetComponent<TMP_Text>().text = "x" + pair.Value;
		}


		cou2 = resources.Count;
		cou2 /= 4;
		if (resources.Count % 4 != 0)
		{
			++cou2;
		}
		cou2 = Mathf.Max(1, cou2);
		Resources.gameObject.SetActive(resources.Count > 0);
		// Every section takes its width from Biomes, so all the grids line up.
		Resources.sizeDelta = new Vector2(Biomes.sizeDelta.x, MapObjectPrototype.sizeDelta.y * cou2);
		ResourcesHeader.gameObject.SetActive(resources.Count > 0);
		if (resources.Count > 0)
		{
			h += Resources.sizeDelta.y + ResourcesHeader.sizeDelta.y;
		}




		foreach (var pair in resources)
		{
			GameObject clone = UnityUtils.CloneUIElement(MapObjectPrototype.gameObject);
			mapItems.Add(clone);

			clone.transform.Find("Icon").GetComponent<Image>().sprite = Logic.GetBuildingIcon(pair.Key);

			clone.transform.Find("Name").GetComponent<TMP_Text>().text = Localization.TextResources.GetString(pair.Key + "_NAME");
			clone.transform.Find("Count").GetComponent<TMP_Text>().text = "x" + pair.Value;
			clone.transform.SetParent(Resources.transform);
		}




		cou2 = other.Count;
		cou2 /= 4;
		if (other.Count % 4 != 0)
		{
			++cou2;
		}
		cou2 = Mathf.Max(1, cou2);
		Other.gameObject.SetActive(other.Count > 0);
		Other.sizeDelta = new Vector2(Biomes.sizeDelta.x, MapObjectPrototype.sizeDelta.y * cou2);
		OtherHeader.gameObject.SetActive(other.Count > 0);
		if (other.Count > 0)
		{
			h += Other.sizeDelta.y + OtherHeader.sizeDelta.y;
		}
		foreach (var pair in other)
		{
			GameObject clone = UnityUtils.CloneUIElement(MapObjectPrototype.gameObject);
			mapItems.Add(clone);


			bool moveToTop = false;

			clone.transform.Find("Icon").GetComponent<Image>().sprite = Logic.GetBuildingIcon(pair.Key);

			// Trade ports, trade spots and archives are labelled with the tooltip name of the
			// first such building found in this territory. They are moved to the front of the
			// section with their background Image enabled.
			if (pair.Key == "TRADE_PORT" || pair.Key == "TRADE_SPOT")
			{
				moveToTop = true;
				Building bbb = Model.CurrentData.BuildingsDict[pair.Key].Find(j => Model.CurrentData.Territories[j.Coordinate.x, j.Coordinate.y] == CurTerritoryBuyoutId);
				clone.transform.Find("Name").GetComponent<TMP_Text>().text = bbb.GetTooltipName();
			}
			else if (pair.Key == "CAT_ARCHIVE")
			{
				moveToTop = true;
				Building bbb = Model.CurrentData.BuildingsDict[pair.Key].Find(j => Model.CurrentData.Territories[j.Coordinate.x, j.Coordinate.y] == CurTerritoryBuyoutId);
				clone.transform.Find("Name").GetComponent<TMP_Text>().text = bbb.GetTooltipName();
			}
			else
			{
				clone.transform.Find("Name").GetComponent<TMP_Text>().text = Localization.TextResources.GetString(pair.Key + "_NAME");
			}
			
			clone.transform.Find("Count").GetComponent<TMP_Text>().text = "x" + pair.Value;

			clone.transform.SetParent(Other.transform);
			if (moveToTop)
			{
				clone.transform.SetAsFirstSibling();
				clone.GetComponent<Image>().enabled = true;
			}
		}




		cou2 = veins.Count;
		cou2 /= 4;
		if (veins.Count % 4 != 0)
		{
			++cou2;
		}
		cou2 = Mathf.Max(1, cou2);
		Veins.gameObject.SetActive(veins.Count > 0);
		Veins.sizeDelta = new Vector2(Biomes.sizeDelta.x, MapObjectPrototype.sizeDelta.y * cou2);
		VeinsHeader.gameObject.SetActive(veins.Count > 0);
		if (veins.Count > 0)
		{
			h += Veins.sizeDelta.y + VeinsHeader.sizeDelta.y;
		}
		foreach (var pair in veins)
		{
			GameObject clone = UnityUtils.CloneUIElement(MapObjectPrototype.gameObject);
			mapItems.Add(clone);

			clone.transform.Find("Icon").GetComponent<Image>().sprite = Logic.GetBuildingIcon(pair.Key);

			clone.transform.Find("Name").GetComponent<TMP_Text>().text = Localization.TextResources.GetString(pair.Key + "_NAME");
			clone.transform.Find("Count").GetComponent<TMP_Text>().text = "x" + pair.Value;



			bool moveToTop = false;

			// Veins whose craftable AllowedDepth contains "1" are moved first and highlighted like
			// the special entries in other.
			if (Logic.GetCraftableObject(pair.Key).AllowedDepth.Contains("1"))
			{
				moveToTop = true;
			}
			clone.transform.SetParent(Veins.transform);
			if (moveToTop)
			{
				clone.transform.SetAsFirstSibling();
				clone.GetComponent<Image>().enabled = true;
			}
		}






		// The bonus panel appears when either bonus is positive, but the text shows only one of
		// them. Dormitory slots take precedence over ML capacity.
		ExtraBonus.gameObject.SetActive((t_template.ExtraDormitorySlot > 0 || t_template.AddMaxMLCapacity > 0));
		if (t_template.ExtraDormitorySlot > 0 || t_template.AddMaxMLCapacity > 0)
		{
			h += ExtraBonus.sizeDelta.y;
		}

		if (t_template.ExtraDormitorySlot > 0)
		{
			Bonus.text = 
				Localization.TextResources.GetString("EXTRA_DORMITORY_SLOTS") + ": "+
				t_template.ExtraDormitorySlot;
        }
		else if(t_template.AddMaxMLCapacity > 0)
		{
            Bonus.text =
                Localization.TextResources.GetString("MAX_ML_CAPACITY") + ": " +
                t_template.AddMaxMLCapacity;
        }





        // Resizing the scroll content to the summed height lets the viewport scroll exactly over
        // the visible sections.
        TerritoryInfoContent.sizeDelta = new Vector2(TerritoryInfoContent.sizeDelta.x, h);



		MapObjectPrototype.gameObject.SetActive(false);
	}
	
	/// <summary>
	/// An id of 0 closes the window. Any other id refreshes the map hover and redraws the panel for
	/// that territory.
	/// </summary>
	public void SetTerritory(int id)
	{
		CurTerritoryBuyoutId = id;
		if (id == 0)
		{
			Disable();

		}
		else
		{
			Controller.MapAndControls.RedrawTerritoriesHover();
			Redraw();
		}
	}






	/// <summary>
	/// The tier is added only when the id falls inside TerriotoryTiers. The value and tier are read
	/// through CurTerritoryBuyoutId, which equals territoryId when this is called from
	/// UnlockTerritory.
	/// </summary>
	private void SendTerritoryBuyanalytics(int territoryId)
	{
		Dictionary<string, object> p = new Dictionary<string, object>();
		p.Add("id", territoryId);
		p.Add("gameType", Model.CurrentData.GameType);
		p.Add("tick", Model.CurrentData.Tick);
		p.Add("value", Model.CurrentData.TerriotoryValues[CurTerritoryBuyoutId]);
		if (CurTerritoryBuyoutId < Model.CurrentData.TerriotoryTiers.Count)
		{
			p.Add("tier", Model.CurrentData.TerriotoryTiers[CurTerritoryBuyoutId]);
		}
		Program.Amp.Event("territoryBought", p);

    }



	/// <summary>
	/// Every step reads CurTerritoryBuyoutId, so the order matters. The bonuses, the charge and the
	/// cell clearing all happen before Disable at the end.
	/// </summary>
	private void UnlockTerritory(int territoryId)
	{

		// Only the first event of either territory-purchase type is removed. The break stops the
		// loop right after RemoveAt, so the shifted indices are never read.
		for (int i = 0; i < Model.CurrentData.Events.Count; i++)
		{
			if (Model.CurrentData.Events[i] is TerritoryCanBeBoughtEvent)
			{
				Model.CurrentData.Events.RemoveAt(i);
				Controller.EventsView.ForceRedraw();
				break;
			}
			else if (Model.CurrentData.Events[i] is FavTerritoryCanBeBoughtEvent)
			{
				Model.CurrentData.Events.RemoveAt(i);
				Controller.EventsView.ForceRedraw();
				break;
			}
		}

        foreach (var quest in Model.CurrentData.Quests)
        {
			if(quest is BuyTerritoriesQuest)
			{
				quest.Inc();
			}
        }

		SendTerritoryBuyanalytics(territoryId);

        Logic.UnlockAchievement("TERRITORY_EXPANSION");
        Controller.MapAndControls.SwitchTerritoryFavoriteState(territoryId, false);





        TerritoryBuyTemplate t_template = Model.CurrentData.TerriotoryTemplates[CurTerritoryBuyoutId];
        Model.CurrentData.DormintoryTier += t_template.ExtraDormitorySlot;
        Model.CurrentData.MaxMLCapacity += t_template.AddMaxMLCapacity;


        // The achievement checks the tier after this territory's dormitory slots have been added.
        if (Model.CurrentData.DormintoryTier >= 10)
        {
            Logic.UnlockAchievement("UP_DORMITORY_10");
        }


		t_template.Obtained = true;

		Model.CurrentData.FullMoney -= Mathf.RoundToInt(Model.CurrentData.TerriotoryValues[CurTerritoryBuyoutId] * t_template.MoneyCoef);
		// This is the same seed and the same draw order as in Redraw, so the items removed match
		// the amounts the window showed, for example 40 to 59 for a base of 50.
		System.Random rand = new System.Random(Model.CurrentData.MapKey.GetStableHashCode() + CurTerritoryBuyoutId);
		foreach (var res in t_template.Resources)
		{
			int cou = Mathf.RoundToInt(Model.CurrentData.TerriotoryValues[CurTerritoryBuyoutId] * res.Value / 100f);
			cou = Mathf.RoundToInt(cou * 0.8f + cou * (float)rand.NextDouble() * 0.4f);

			Model.CurrentData.PlayerPocket.RemoveLowestItems(res.Key, 0, cou);

		}
		Model.CurrentData.PlayerPocket.PocketUpdated = true;



		// Resource buildings recheck territory ownership after the template has been marked
		// Obtained.
		foreach (string key in Model.ResourcesIds)
		{
			foreach (Building b in Model.CurrentData.BuildingsDict[key])
			{
				b.RecheckObtainedTerritory();
			}
		}




		Model.CurrentData.RecalcStartPointsAfterTerritoryChange = true;

		// any records whether any cell outside this territory still holds a non-zero id. When none
		// remain, the full-territories achievement unlocks. Otherwise there is a 5% chance of
		// adding a new territory quest.
		bool any = false;

		for (int x = 0; x < Model.CurrentData.MapWidth; x++)
		{
			for (int y = 0; y < Model.CurrentData.MapHeight; y++)
			{
				if (Model.CurrentData.Territories[x, y] == territoryId)
				{
					Model.CurrentData.Territories[x, y] = 0;
				}
				else if(Model.CurrentData.Territories[x,y] != 0)
				{
					any = true;
				}
			}
		}


		if(!any)
		{
			Logic.UnlockAchievement("FULL_TERRITORIES");
		}
		else if(Logic.Random(0, 1f) < 0.05f)
		{
			Logic.AddQuest(new BuyTerritoriesQuest(2, 1, true), true);
		}






		// The territory's fill and border sprites are destroyed on every map layer, and their
		// entries are removed so later lookups don't find dead objects.
		foreach (MapLayer m in Map.MapLayers)
		{
			if (m.TerriorySprites.ContainsKey(territoryId))
			{
				foreach (var item in m.TerriorySprites[territoryId])
				{
					if (item != null)
					{
						DestroyImmediate(item.gameObject);

					}
				}
				foreach (var item in m.TerrioryBordersSprites[territoryId])
				{
					if (item != null)
					{
						DestroyImmediate(item.gameObject);

					}
				}
				m.TerriorySprites.Remove(territoryId);
				m.TerrioryBordersSprites.Remove(territoryId);
			}
		}







		// Territory-sensitive buildings recalculate only after the cells have been set to 0, so
		// they see the new ownership.
		foreach (KeyValuePair<string, List<Building>> pair in Model.CurrentData.BuildingsDict)
		{
			foreach (Building curBuilding in pair.Value)
			{
				if (curBuilding.TerritorySensitive())
				{
					curBuilding.RecalcTerraformChange();
				}
			}
		}


		// Closing comes after the last read of CurTerritoryBuyoutId, which OnACDisabled resets to
		// -1. The territories are then redrawn without the bought one.
		Disable();
		Controller.MapAndControls.RedrawTerritories(true);
		Controller.MapController.InterractedWithTuringTree();


	}


}
