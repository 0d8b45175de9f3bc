/*
 * Runs the scenario editor panel with three collapsible sections: cats, items and other (the coins
 * field). InitObjects runs on OnSaveReady; outside editor mode it hides the panel. In editor mode
 * it clones one CatObject per base cat type and one ItemObject per item from the hidden
 * prototypes. The section buttons flip show flags, and Redraw applies them. Items are also
 * filtered by the one chosen category. Editing the coins field writes the parsed number into
 * Money.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
public class EditorScenarioViewController : ActiveComponent
{
    List<ItemObject> items = new List<ItemObject>();
    List<CatObject> cats = new List<CatObject>();
    List<GameObject> others = new List<GameObject>();
    bool itemsShow = false;
    bool catShow = false;
    bool othersShow = false;

    [SceneBind("Cats/CatPrototype", true)]
    CatObject catPrototype;
    [SceneBind("Cats/CatsBtn", true)]
    Button CatsBtn;
    [SceneBind("Items/ItemPrototype", true)]
    ItemObject itemPrototype;
    [SceneBind("Items/ItemsBtn", true)]
    Button ItemsBtn;
    [SceneBind("Items/ItemsCategory", true)]
    RectTransform ItemsCategory;
    [SceneBind("Items/ItemsCategory/CategoryFood", true)]
    Button CategoryFood;
    [SceneBind("Items/ItemsCategory/CategoryMaterials", true)]
    Button CategoryMaterials;
    [SceneBind("Items/ItemsCategory/CategoryEssential", true)]
    Button CategoryEssential;
    [SceneBind("Items/ItemsCategory/CategoryLuxury", true)]
    Button CategoryLuxury;
    [SceneBind("Items/ItemsCategory/CategoryTech", true)]
    Button CategoryTech;
    [SceneBind("Other/Coins", true)]
    RectTransform Coins;
    [SceneBind("Other/Coins/CoinsQuantity", true)]
    TMP_InputField CoinsQuantity;
    [SceneBind("Other/OtherBtn", true)]
    Button OtherBtn;

    /// <summary>
    /// Starts with FOOD, which matches CategoryFood being disabled in OnInit.
    /// </summary>
    List<string> ChosenItemCategories = new List<string> { "FOOD" };
    /// <summary>
    /// Holds every category button, so AddOrRemoveItemsCategory can re-enable all of them.
    /// </summary>
    List<Button> CategoryItemButtons = new List<Button>();

    protected override void Redraw()
    {
        foreach (CatObject obj in cats)
        {
            obj.gameObject.SetActive(catShow);
        }
        foreach (ItemObject obj in items)
        {
            bool needActive = false;
            foreach (ItemCategory cat in ActiveComponent.StaticData.ItemCategories)
            {
                // cat.Items is a semicolon-separated list of ids. Wrapping both strings in ";"
                // makes only whole tokens match: ";A;AB;" contains ";AB;" but not ";B;". Items are
                // matched by their GameObject name.
                if ((";" + cat.Items + ";").Contains(";" + obj.gameObject.name + ";") && ChosenItemCategories.Contains(cat.Id))
                {
                    needActive = true;
                    break;
                }
            }
            obj.gameObject.SetActive(itemsShow && needActive);
        }
        foreach (GameObject obj in others)
        {
            obj.gameObject.SetActive(othersShow);
        }
        ItemsCategory.gameObject.SetActive(itemsShow);
    }

    void CatsClick()
    {
        catShow = !catShow;
        Redraw();
    }

    void ItemsClick()
    {
        itemsShow = !itemsShow;
        Redraw();
    }

    void OthersClick()
    {
        othersShow = !othersShow;
        Redraw();
    }

    /// <summary>
    /// The list is cleared first, so the Contains check is always false and cat is always added. As
    /// a result only one category is chosen at a time. All buttons are re-enabled here, and the
    /// calling lambda then disables the one that was clicked.
    /// </summary>
    void AddOrRemoveItemsCategory(string cat)
    {
        ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
        ChosenItemCategories.Clear();
        foreach (Button btn in CategoryItemButtons)
        {
            btn.interactable = true;
        }
        if (ChosenItemCategories.Contains(cat))
        {
            ChosenItemCategories.Remove(cat);
        }
        else
        {
            ChosenItemCategories.Add(cat);
        }
        Redraw();
    }

    void InitObjects()
    {
        if (!ActiveComponent.Model.IsEditor)
        {
            gameObject.SetActive(false);
            return;
        }

        foreach (BaseCatData cat in ActiveComponent.StaticData.BaseCatTypes)
        {

            var clone = UnityUtils.CloneUIElement(catPrototype.gameObject).GetComponent<CatObject>();
            clone.Init();
            clone.SetData(cat.Id);
            cats.Add(clone);
        }
        foreach (ItemData item in ActiveComponent.StaticData.Items)
        {

            var clone = UnityUtils.CloneUIElement(itemPrototype.gameObject).GetComponent<ItemObject>();
            clone.Init();
            clone.SetData(item.Id);
            items.Add(clone);
        }

        others.Add(Coins.gameObject);

        // The field starts at FullMoney, while CoinsFieldChanged writes to Money.
        CoinsQuantity.text = ActiveComponent.Model.CurrentData.FullMoney.ToString();


        Redraw();
    }

    protected override void OnInit()
    {
        SceneBindContainer.BindObjects(this, transform);

        // The prototypes are hidden so they are used only as clone templates.
        catPrototype.gameObject.SetActive(false);
        itemPrototype.gameObject.SetActive(false);

        CatsBtn.onClick.AddListener(CatsClick);
        ItemsBtn.onClick.AddListener(ItemsClick);
        OtherBtn.onClick.AddListener(OthersClick);
        ActiveComponent.Model.OnSaveReady.AddListener(InitObjects);

        // Each lambda disables its own button after AddOrRemoveItemsCategory has re-enabled all
        // buttons. In the other order, the button would be enabled again.
        CategoryEssential.onClick.AddListener(() => { AddOrRemoveItemsCategory("ESSENTIAL"); CategoryEssential.interactable = false; });
        CategoryFood.onClick.AddListener(() => { AddOrRemoveItemsCategory("FOOD"); CategoryFood.interactable = false; });
        CategoryLuxury.onClick.AddListener(() => { AddOrRemoveItemsCategory("LUXURY"); CategoryLuxury.interactable = false; });
        CategoryTech.onClick.AddListener(() => { AddOrRemoveItemsCategory("TECH"); CategoryTech.interactable = false; });
        CategoryMaterials.onClick.AddListener(() => { AddOrRemoveItemsCategory("MATERIALS"); CategoryMaterials.interactable = false; });

        CategoryItemButtons.Add(CategoryEssential);
        CategoryItemButtons.Add(CategoryFood);
        CategoryItemButtons.Add(CategoryLuxury);
        CategoryItemButtons.Add(CategoryTech);
        CategoryItemButtons.Add(CategoryMaterials);

        CategoryFood.interactable = false;

        CoinsQuantity.onValueChanged.AddListener(CoinsFieldChanged);
    }

    /// <summary>
    /// Text that does not parse, such as "" or "-", is ignored, so Money keeps its last valid
    /// value.
    /// </summary>
    void CoinsFieldChanged(string newStr)
    {
        int newVal;
        if (Int32.TryParse(newStr, out newVal))
        {
            ActiveComponent.Model.CurrentData.Money = newVal;
        }
    }
}
