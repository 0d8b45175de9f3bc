/*
 * Runs the character appearance editor window. It keeps a working outfit, which maps each layer id
 * to an option id, and previews it as stacked animated images. OnInit must run first: it builds
 * the category buttons, the default choices and the per-layer images that the other methods index.
 * On enable, the saved outfit is copied into the working outfit and the remembered category is
 * shown. Category clicks rebuild the item buttons. Item clicks, scrolling and randomizing change
 * the working outfit and then call ChooseVisualInCurrentCategory, which redraws the preview,
 * purchase or unlock widgets, animations and the Accept button. Accepting, or closing the window,
 * writes the owned choices back to the saved character.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class CharacterEditViewController : ActiveComponent
{

    /// <summary>
    /// One image per character layer, keyed by layer id and filled in OnInit. ResetAnimation uses
    /// the same keys to index currentAnimations, so every key must exist there.
    /// </summary>
    public Dictionary<string, AnimatedUIImage> HeroImages = new Dictionary<string, AnimatedUIImage>();

    /// <summary>
    /// Category button objects keyed by layer id, created only for layers that are neither OnlyMenu
    /// nor Hidden. OnACEnabled indexes "HOVERBOARD" and "JETPACK" directly, so those ids must be
    /// among them.
    /// </summary>
    Dictionary<string, GameObject> Categories = new Dictionary<string, GameObject>();

    [SceneBind("Panel/CharacterPreview")]
    public RectTransform CharacterPreview;

    [SceneBind("Panel/Buttons/Randomize")]
    public Button Randomize;

    [SceneBind("Panel/Buttons/RandomizeUnlcoked")]
    public Button RandomizeUnlcoked;

    [SceneBind("Panel/Buttons/AcceptBtn")]
    public Button AcceptBtn;

    [SceneBind("Panel/Buttons/Money/GlobalMoney")]
    public TMP_Text Money;

    [SceneBind("Panel/Buttons/Cancel")]
    public Button Cancel;

    [SceneBind("Panel/CharacterPreview/Rotation/Left")]
    public Button RotationLeft;

    [SceneBind("Panel/CharacterPreview/Rotation/Right")]
    public Button RotationRight;

    [SceneBind("Panel/CharacterPreview/PositionAction/Idle")]
    public Button Idle;

    [SceneBind("Panel/CharacterPreview/PositionAction/Walk")]
    public Button Walk;

    [SceneBind("Panel/CharacterPreview/PositionAction/Hoverboard")]
    public Button Hoverboard;

    [SceneBind("Panel/CharacterPreview/PositionAction/JetPack")]
    public Button JetPack;

    [SceneBind("Panel/CharacterPreview/PositionAction/HoverboardLocked")]
    public RectTransform HoverboardLocked;

    [SceneBind("Panel/CharacterPreview/PositionAction/JetPackLocked")]
    public RectTransform JetPackLocked;

    [SceneBind("Panel/CharacterPreview/PositionAction/Fishing")]
    public Button Fishing;

    [SceneBind("Panel/ObjectPreview/Image")]
    public Image PreviewImage;

    [SceneBind("Panel/ObjectPreview/DevUnlock")]
    public Button DevUnlock;

    [SceneBind("Panel/ObjectPreview/Descr")]
    public TMP_Text PreviewDescr;

    [SceneBind("Panel/ObjectPreview/Purchase")]
    public RectTransform PreviewPurchase;

    [SceneBind("Panel/ObjectPreview/Purchase/UnlockHeader")]
    public TMP_Text UnlockHeader;

    [SceneBind("Panel/ObjectPreview/Purchase/UnlockProgress")]
    public Slider UnlockProgress;

    [SceneBind("Panel/ObjectPreview/Purchase/UnlockReqBackground/UnlockReq")]
    public TMP_Text UnlockReq;
    [SceneBind("Panel/ObjectPreview/Purchase/UnlockProgress/Fill Area/ProgressText")]
    public TMP_Text UnlockProgressProgressText;

    [SceneBind("Panel/ObjectPreview/Name")]
    public TMP_Text Name;

    [SceneBind("Panel/ObjectPreview/Purchase/Buy")]
    public RectTransform PreviewPurchaseBuyRect;

    [SceneBind("Panel/ObjectPreview/Purchase/Buy/BuyBtn")]
    public Button PreviewPurchaseBuy;


    [SceneBind("Panel/ObjectPreview/Purchase/Buy/Cost")]
    public TMP_Text PreviewPurchaseBuyCost;

    [SceneBind("Panel/ObjectPreview/BoughtText")]
    public TMP_Text PreviewPurchaseBoughtText;
    [SceneBind("Panel/ObjectPreview/ScrollLeft")]
    public Button ScrollLeft;
    [SceneBind("Panel/ObjectPreview/ScrollRight")]
    public Button ScrollRight;

    [SceneBind("Panel/Settings/Categories/CategoryPrototype")]
    public Button CategoryPrototype;

    [SceneBind("Panel/Settings/Items/ItemPrototype")]
    public Button ItemsPrototype;

    [SceneBind("Panel/Exit")]
    public Button Exit;

    /// <summary>
    /// Direction index kept in 0..7 by ChangeDirection. It indexes both
    /// StaticData.AnimationDirections and each layer's per-direction sprite list.
    /// </summary>
    private int curDirection = 2;
    /// <summary>
    /// Key into currentAnimations, set by the pose buttons to IDLE, RUN, HOVERING, GLIDING or
    /// FISHING.
    /// </summary>
    private string curAnimation = "IDLE";
    /// <summary>
    /// Layer whose options are listed, set only by ChooseCategory. The randomizers and scrolling
    /// read its Id and Options, so a category must have been chosen first.
    /// </summary>
    private CharacterLayer curLayer;

    /// <summary>
    /// Working outfit (layer id to option id). It is not saved until AcceptCurrentVisual copies
    /// owned entries into CurrentCharacter.
    /// </summary>
    private Dictionary<string, string> chosenVisualInCategories = new Dictionary<string, string>();
    /// <summary>
    /// Animation name, then layer id, then a list of frame arrays indexed by direction. Rebuilt
    /// from the whole working outfit whenever an item is shown.
    /// </summary>
    private Dictionary<string, Dictionary<string, List<Sprite[]>>> currentAnimations = new Dictionary<string, Dictionary<string, List<Sprite[]>>>();

    public CharacterVisualOption currentItem;
    public List<Button> Buttons = new List<Button>();

    void Update()
    {
        // If the right-rotate key is pressed while the left-rotate group is held, the left
        // button's handler runs instead.
        if (Helper.CheckGroupPressedDown("KEYS_ROTATE_RIGHT"))
        {
            if (Helper.CheckGroupPressed("KEYS_ROTATE_LEFT"))
            {
                RotationLeft.onClick.Invoke();
            }
            else
            {
                RotationRight.onClick.Invoke();
            }
        }
    }

    /// <summary>
    /// Picks a random option for every visible layer, ignoring ownership, so the result can include
    /// unowned items. CheckAcceptButton then hides Accept. Only the current layer is redrawn, but
    /// that redraw rebuilds the animation for the whole outfit.
    /// </summary>
    void RandomizeArt()
    {
        Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
        foreach (var layer in StaticData.CharacterLayers)
        {
            if (!layer.OnlyMenu && !layer.Hidden)
            {
                List<string> opts = new List<string>();
                foreach (var opt in layer.Options)
                {
                    CharacterVisualOption characterVisualOption = StaticData.CharacterVisualOptions.Find(j => j.Id == opt);
                    // An option is eligible when it is not hidden, or when it is a hidden promo
                    // option whose code is unlocked and which is already obtained.
                    if ((characterVisualOption.Promo && Model.GlobalData.UnlockedPromoCodes.Contains(characterVisualOption.Id) && Model.CurrentData.ObtainedCharacterVisual.Contains(characterVisualOption.Id)) || !characterVisualOption.Hidden)
                    {
                        opts.Add(opt);
                    }
                }

                chosenVisualInCategories[layer.Id] = opts.GetRandomItem();
            }
        }
        // Reads curLayer, so a category must already be chosen.
        ChooseVisualInCurrentCategory(chosenVisualInCategories[curLayer.Id]);
    }
    /// <summary>
    /// Same filter as RandomizeArt plus an ownership check, so every pick is already obtained and
    /// Accept stays visible.
    /// </summary>
    void RandomizeUnlockedArt()
    {
        Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
        foreach (var layer in StaticData.CharacterLayers)
        {
            if (!layer.OnlyMenu && !layer.Hidden)
            {
                List<string> opts = new List<string>();
                foreach (var opt in layer.Options)
                {
                    CharacterVisualOption characterVisualOption = StaticData.CharacterVisualOptions.Find(j => j.Id == opt);
                    if ((characterVisualOption.Promo && Model.GlobalData.UnlockedPromoCodes.Contains(characterVisualOption.Id) && Model.CurrentData.ObtainedCharacterVisual.Contains(characterVisualOption.Id)) || !characterVisualOption.Hidden)
                    {
                        // Ownership is checked after the visibility filter, so an obtained option
                        // that is hidden and not an unlocked promo is still skipped.
                        if (Model.CurrentData.ObtainedCharacterVisual.Contains(characterVisualOption.Id))
                        {
                            opts.Add(opt);
                        }

                    }
                }

                chosenVisualInCategories[layer.Id] = opts.GetRandomItem();
            }
        }
        ChooseVisualInCurrentCategory(chosenVisualInCategories[curLayer.Id]);
    }

    /// <summary>
    /// Finds the current option by the button whose "Selected" child is active. It then steps inc
    /// positions through curLayer.Options with wrap-around, skipping hidden options unless they are
    /// unlocked, obtained promo options.
    /// </summary>
    void NextItemInCurrentCategory(int inc = 1)
    {
        Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
        string cur = string.Empty;
        foreach (var button in Buttons)
        {
            if (button.transform.Find("Selected").gameObject.activeSelf)
            {
                cur = button.gameObject.name;
            }
        }
        // If no button is selected, FindIndex gives -1; with inc 1 that becomes (-1+1+5)%5 = 0 for
        // five options, the first option.
        int id = curLayer.Options.FindIndex(i => i == cur);
        // Adding Count keeps the value non-negative before %, because C# % keeps the sign of the
        // dividend. Example with 5 options: index 0 and inc -1 gives 0-1+5 = 4, and 4%5 = 4, the
        // last option.
        id += inc + curLayer.Options.Count;
        id %= curLayer.Options.Count;
        CharacterVisualOption visualOption = StaticData.CharacterVisualOptions.Find(o => o.Id == curLayer.Options[id]);
        // Stops at the first option that is not hidden, or at a hidden promo option whose code is
        // unlocked and which the player owns.
        while (visualOption.Hidden)
        {
            if (visualOption.Promo && Model.GlobalData.UnlockedPromoCodes.Contains(visualOption.Id) && Model.CurrentData.ObtainedCharacterVisual.Contains(visualOption.Id))
            {
                break;
            }
            id += inc + curLayer.Options.Count;
            id %= curLayer.Options.Count;
            visualOption = StaticData.CharacterVisualOptions.Find(o => o.Id == curLayer.Options[id]);
        }

        chosenVisualInCategories[curLayer.Id] = curLayer.Options[id];
        ChooseVisualInCurrentCategory(curLayer.Options[id]);
    }

    /// <summary>
    /// Closing applies the working outfit before the window is marked closed and deactivated. This
    /// also happens when closing through the Exit button.
    /// </summary>
    protected override void OnACDisabled()
    {
        AcceptCurrentVisual();
        base.OnACDisabled();
        Model.WindowOpened = false;
        gameObject.SetActive(false);
    }

    /// <summary>
    /// Refreshes money and the hoverboard and jetpack lock state from research, reloads the working
    /// outfit from the saved character, then re-shows the remembered category.
    /// </summary>
    protected override void OnACEnabled()
    {
        base.OnACEnabled();
        Model.WindowOpened = true;
        // After the CAPITALISM_INVENTED progression point, the display shows "Money /
        // StaticMoney"; before it, only FullMoney.
        if (Model.CurrentData.UnlockedGlobalProgressionPoints.Contains("CAPITALISM_INVENTED"))
        {
            Money.text = Model.CurrentData.Money + " / " + Model.CurrentData.StaticMoney;
        }
        else
        {
            Money.text = Model.CurrentData.FullMoney.ToString();
        }

        // Assumes the research list has entries with these ids.
        bool hoverboardIsResearched = Model.CurrentData.Researches.Find(r => r.Id == "HOVERBOARD").IsResearched();
        bool jetpackIsResearched = Model.CurrentData.Researches.Find(r => r.Id == "JETPACK").IsResearched();

        // Locked categories show a "Locked" overlay and a hidden-variant icon, and their pose
        // buttons are swapped for locked placeholders.
        Categories["HOVERBOARD"].transform.Find("Locked").gameObject.SetActive(!hoverboardIsResearched);
        Categories["JETPACK"].transform.Find("Locked").gameObject.SetActive(!jetpackIsResearched);

        Categories["HOVERBOARD"].transform.Find("Category").GetComponent<Image>().sprite = hoverboardIsResearched ? Logic.GetCharacterSkinIcon("HOVERBOARD") : Logic.GetCharacterSkinIcon("HOVERBOARD_HIDDEN");
        Categories["JETPACK"].transform.Find("Category").GetComponent<Image>().sprite = jetpackIsResearched ? Logic.GetCharacterSkinIcon("JETPACK") : Logic.GetCharacterSkinIcon("JETPACK_HIDDEN");

        Hoverboard.gameObject.SetActive(hoverboardIsResearched);
        JetPack.gameObject.SetActive(jetpackIsResearched);

        JetPackLocked.gameObject.SetActive(!jetpackIsResearched);
        HoverboardLocked.gameObject.SetActive(!hoverboardIsResearched);
        gameObject.SetActive(true);

        // Overwrites every layer, including OnlyMenu and Hidden ones, so CurrentCharacter is
        // expected to hold an entry for each layer id.
        foreach (var layer in StaticData.CharacterLayers)
        {
            chosenVisualInCategories[layer.Id] = Model.CurrentData.CurrentCharacter[layer.Id];
        }

        // If the remembered category is a locked hoverboard or jetpack layer, ChooseCategory
        // returns early and nothing is redrawn.
        ChooseCategory(Model.CharacterVisualChosenCategory);
    }

    /// <summary>
    /// Refuses hoverboard and jetpack categories until researched. Otherwise it remembers the
    /// category in the model, marks its button, sets curLayer, rebuilds the item buttons and shows
    /// the working choice for that layer.
    /// </summary>
    public void ChooseCategory(string id)
    {
        if (id == "HOVERBOARD")
        {
            if (!Model.CurrentData.Researches.Find(r => r.Id == "HOVERBOARD").IsResearched())
            {
                return;
            }
        }
        if (id == "JETPACK")
        {
            if (!Model.CurrentData.Researches.Find(r => r.Id == "JETPACK").IsResearched())
            {
                return;
            }
        }

        Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
        Model.CharacterVisualChosenCategory = id;

        foreach (var cat in Categories)
        {
            cat.Value.transform.Find("Selected").gameObject.SetActive(cat.Key == id);
        }

        // Find gives null for an id that is not a layer; the next call reads curLayer.Options.
        curLayer = StaticData.CharacterLayers.Find(i => i.Id == id);

        // The buttons must be rebuilt and renamed first, because ChooseVisualInCurrentCategory
        // marks the selection by button name.
        RedrawLayerOptions();
        ChooseVisualInCurrentCategory(chosenVisualInCategories[id]);
    }

    /// <summary>
    /// Shows one option. It sets currentItem, marks its button, fills the name, description and
    /// icon from localized keys, sets the purchase and unlock widgets, rebuilds the outfit
    /// animation and updates Accept. It does not write the working outfit; callers do that first.
    /// </summary>
    public void ChooseVisualInCurrentCategory(string id)
    {
        Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
        currentItem = StaticData.CharacterVisualOptions.Find(i => i.Id == id);

        foreach (var button in Buttons)
        {
            button.transform.Find("Selected").gameObject.SetActive(button.name == id);
        }

        PreviewDescr.text = Localization.TextResources.GetString(id + "_DESCR");
        Name.text = Localization.TextResources.GetString(id + "_NAME");
        PreviewImage.sprite = Logic.GetCharacterSkinIcon(id);
        CharacterVisualOption option = StaticData.CharacterVisualOptions.Find(opt => opt.Id == id);

        PreviewPurchaseBuyCost.text = option.Cost.ToString();
        // Priced options show the Buy area only while unowned. Options costing 0 or less show the
        // progress bar instead, since they unlock through a trigger.
        PreviewPurchaseBuyRect.gameObject.SetActive(option.Cost > 0 && !Model.CurrentData.ObtainedCharacterVisual.Contains(option.Id));
        UnlockProgress.gameObject.SetActive(option.Cost <= 0);
        UnlockHeader.gameObject.SetActive(!Model.CurrentData.ObtainedCharacterVisual.Contains(option.Id));
        if (option.Cost > 0)
        {
            UnlockReq.transform.parent.gameObject.SetActive(false);
        }

        // Three cases: an unlocked option hides all unlock widgets; a legendary-cat option shows
        // requirement text; any other option shows progress toward its trigger.
        if (option.IsUnlocked())
        {
            UnlockReq.transform.parent.gameObject.SetActive(false);
            UnlockProgress.gameObject.SetActive(false);
            PreviewPurchaseBuyRect.gameObject.SetActive(false);
        }
        else if (!string.IsNullOrEmpty(option.UnlockedWithLegendaryCat))
        {
            UnlockProgress.gameObject.SetActive(false);
            UnlockReq.transform.parent.gameObject.SetActive(true);
            string str = Localization.TextResources.GetString("SATISFY_LEGENDARY_CAT");
            string textResource = Localization.TextResources.GetString(option.GetUnlockTriggerKey() + "_NAME");
            // The localized template's "#VALUE" marker is replaced by the trigger's localized
            // name.
            UnlockReq.text = str.Replace("#VALUE", textResource);
        }
        else
        {

            Pair<float, float> progress = option.GetUnlockProgress();
            UnlockReq.transform.parent.gameObject.SetActive(false);
            // A target of 0 would divide by zero, so the bar keeps its previous value. Example:
            // progress (3, 10) sets the value to 0.3 and appends " 3 / 10" to the text.
            if (progress.Second != 0f)
            {
                UnlockProgress.value = progress.First / progress.Second;
            }

            string str = Localization.TextResources.GetString(id + "_UNLOCK_PROGRESS");
            string textResource = Localization.TextResources.GetString(option.GetUnlockTriggerKey() + "_NAME");
            UnlockProgressProgressText.text = str.Replace("#VALUE", textResource);
            UnlockProgressProgressText.text += " " + progress.First + " / " + progress.Second;
        }
        // Money must be strictly greater than the cost: FullMoney 100 with cost 100 hides the Buy
        // button.
        PreviewPurchaseBuy.gameObject.SetActive(Model.CurrentData.FullMoney > option.Cost);
        currentAnimations = Logic.BuildCharacterAnimation(chosenVisualInCategories);
        ResetAnimation();
        CheckAcceptButton();
        // Runs last, so for promo options it overrides every visibility set above and hides the
        // whole purchase panel.
        if (currentItem.Promo)
        {
            UnlockReq.transform.parent.gameObject.SetActive(false);
            UnlockProgress.gameObject.SetActive(false);
            PreviewPurchaseBuyRect.gameObject.SetActive(false);
            PreviewPurchase.gameObject.SetActive(false);
        }
        else
        {
            PreviewPurchase.gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// Called on every simulation tick (registered in OnInit). It keeps money and unlock progress
    /// current while the window is open. For promo options it returns before refreshing money.
    /// </summary>
    public void RedrawIfVisualUpdated()
    {
        if (currentItem == null)
        {
            return;
        }

        if (currentItem.Promo)
        {
            UnlockReq.transform.parent.gameObject.SetActive(false);
            UnlockProgress.gameObject.SetActive(false);
            PreviewPurchaseBuyRect.gameObject.SetActive(false);
            return;
        }
        else
        {
            PreviewPurchase.gameObject.SetActive(true);
        }

        if (Model.CurrentData.UnlockedGlobalProgressionPoints.Contains("CAPITALISM_INVENTED"))
        {
            Money.text = Model.CurrentData.Money + " / " + Model.CurrentData.StaticMoney;
        }
        else
        {
            Money.text = Model.CurrentData.FullMoney.ToString();
        }

        if (currentItem.IsUnlocked())
        {
            UnlockReq.transform.parent.gameObject.SetActive(false);
            UnlockProgress.gameObject.SetActive(false);
            PreviewPurchaseBuyRect.gameObject.SetActive(false);
            return;
        }

        // Legendary-cat requirement text is left as ChooseVisualInCurrentCategory set it; only
        // progress-based options are refreshed here.
        if (string.IsNullOrEmpty(currentItem.UnlockedWithLegendaryCat))
        {
            Pair<float, float> progress = currentItem.GetUnlockProgress();
            if (progress.Second != 0f)
            {
                UnlockProgress.value = progress.First / progress.Second;
            }

            string str = Localization.TextResources.GetString(currentItem.Id + "_UNLOCK_PROGRESS");
            string textResource = Localization.TextResources.GetString(currentItem.GetUnlockTriggerKey() + "_NAME");
            UnlockProgressProgressText.text = str.Replace("#VALUE", textResource);
            UnlockProgressProgressText.text += " " + progress.First + " / " + progress.Second;
        }
    }

    /// <summary>
    /// Marks currentItem obtained, subtracts its cost from FullMoney, redraws via ChooseCategory
    /// and logs an analytics event. Affordability is decided by the Buy button's visibility; the
    /// DevUnlock button, deactivated in OnInit, calls the same method.
    /// </summary>
    void BuyCurrentVisual()
    {
        Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
        Model.CurrentData.ObtainedCharacterVisual.Add(currentItem.Id);
        Model.CurrentData.FullMoney -= currentItem.Cost;
        // Re-running ChooseCategory rebuilds the buttons and reshows the working choice, so the
        // newly owned state appears at once.
        ChooseCategory(Model.CharacterVisualChosenCategory);
        Program.Amp.Event("visualItemBought", new Dictionary<string, object>() {
            { "id", currentItem.Id},
            { "gameType", Model.CurrentData.GameType},
            { "tick", Model.CurrentData.Tick},
            { "cost", currentItem.Cost}
        });
        CheckAcceptButton();
    }

    /// <summary>
    /// Commits each working choice the player owns; unowned choices are skipped and the saved value
    /// stays. It then grants fashion achievements, rebuilds the in-world character and closes the
    /// window.
    /// </summary>
    void AcceptCurrentVisual()
    {
        if (Model == null)
        {
            return;
        }

        if (Model.CurrentData == null)
        {
            return;
        }

        Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
        // all counts committed choices whose id lacks "DEFAULT", across every entry in the working
        // outfit. count is the number of visible layers. Example: six visible layers all set to
        // owned non-default options give 6 == 6 and unlock FASHION_FACTORY.
        int all = 0;
        int count = 0;
        foreach (var item in chosenVisualInCategories)
        {
            if (Model.CurrentData.ObtainedCharacterVisual.Contains(item.Value))
            {
                if (Model.CurrentData.CurrentCharacter[item.Key] != item.Value)
                {
                    // Logged only when the choice differs from the saved one.
                    Program.Amp.Event("visualItemUsed", new Dictionary<string, object>() { { "id", item.Value } });
                }
                Model.CurrentData.CurrentCharacter[item.Key] = item.Value;
                if (!item.Value.Contains("DEFAULT"))
                {
                    Logic.UnlockAchievement("FASHION_BEGINS", false);
                    all++;
                }
            }
        }

        foreach (CharacterLayer layer in StaticData.CharacterLayers)
        {
            if (!layer.OnlyMenu && !layer.Hidden)
            {
                count++;
            }
        }

        if (all == count)
        {
            Logic.UnlockAchievement("FASHION_FACTORY", false);
        }

        // CurrentCharacter is already updated here, so the player's renderer rebuilds from the new
        // outfit.
        Controller.Player.IsoRenderer.RemakeCharacter();
        Disable();
    }

    /// <summary>
    /// Discards unsaved choices by copying the saved outfit back, then redraws the remembered
    /// category's item.
    /// </summary>
    void CancelVisual()
    {
        Sound.Play("CANCEL_SOUND", SoundGroup.UI);
        foreach (var visual in Model.CurrentData.CurrentCharacter)
        {
            chosenVisualInCategories[visual.Key] = visual.Value;
        }
        ChooseVisualInCurrentCategory(chosenVisualInCategories[Model.CharacterVisualChosenCategory]);

        CheckAcceptButton();
    }

    /// <summary>
    /// Adding 8 before % keeps the result in 0..7. Examples: 0 with -1 gives 7%8 = 7; 7 with +1
    /// gives 16%8 = 0.
    /// </summary>
    void ChangeDirection(int add = 1)
    {
        Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
        curDirection += add + 8;
        curDirection %= 8;

        ResetAnimation();
    }

    /// <summary>
    /// Changes only the pose; the outfit and direction stay as they are.
    /// </summary>
    void SetCurrentAniamtion(string anim = "IDLE")
    {
        Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
        curAnimation = anim;
        ResetAnimation();
    }

    /// <summary>
    /// Swaps each layer image to the frames for the current pose and direction, keeping the frame
    /// index and time so the cycle does not restart. The index and time come from the last active
    /// image in enumeration order. Layers with no frames for this direction are hidden. Draw order
    /// is then set per direction.
    /// </summary>
    void ResetAnimation()
    {
        int index = 0;
        float time = 0;
        foreach (var heroImage in HeroImages)
        {
            HeroImages[heroImage.Key].enabled = true;
            if (heroImage.Value.gameObject.activeSelf)
            {
                index = heroImage.Value.FrameIndex;
                time = heroImage.Value._time;
            }
            // Requires currentAnimations to hold curAnimation and every HeroImages key, with at
            // least curDirection+1 entries per layer.
            if (currentAnimations[curAnimation][heroImage.Key][curDirection].Length == 0)
            {
                heroImage.Value.gameObject.SetActive(false);
                continue;
            }
            heroImage.Value.gameObject.SetActive(true);
            heroImage.Value.SetSprites(currentAnimations[curAnimation][heroImage.Key][curDirection]);
        }

        foreach (var heroImage in HeroImages)
        {
            if (heroImage.Value.gameObject.activeSelf)
            {
                heroImage.Value.SetFrame(index);
                heroImage.Value.SetFrameTime(time);
            }
        }

        // LayerOrder is a semicolon-separated list of layer ids. Moving each to last in turn
        // leaves the final id drawn on top.
        foreach (var layerName in StaticData.AnimationDirections[curDirection].LayerOrder.Split(';'))
        {
            HeroImages[layerName].transform.SetAsLastSibling();
        }
    }

    /// <summary>
    /// Lists the current layer's options that are not hidden, or hidden promo options already
    /// obtained. It reuses pooled buttons, cloning the prototype when more are needed and
    /// deactivating extras.
    /// </summary>
    void RedrawLayerOptions()
    {
        int count = Buttons.Count;
        List<string> opts = new List<string>();
        foreach (var opt in curLayer.Options)
        {
            CharacterVisualOption characterVisualOption = StaticData.CharacterVisualOptions.Find(j => j.Id == opt);
            if (characterVisualOption != null)
            {

                if (!characterVisualOption.Hidden || (characterVisualOption.Promo && Model.CurrentData.ObtainedCharacterVisual.Contains(characterVisualOption.Id)))
                {
                    opts.Add(opt);
                }
            }
        }
        int newObjectCount = opts.Count;

        // The prototype is activated while cloning, so clones start active; it is hidden again at
        // the end.
        ItemsPrototype.gameObject.SetActive(true);
        if (count < newObjectCount)
        {
            for (int i = 0; i < newObjectCount - count; i++)
            {
                var obj = UnityUtils.CloneUIElement(ItemsPrototype.gameObject);
                Button btn = obj.GetComponent<Button>();
                btn.gameObject.AddComponent<CharacterVisualOptionButton>().Init();
                Buttons.Add(btn);
            }
        }
        else
        {
            for (int i = newObjectCount; i < count; i++)
            {
                Buttons[i].gameObject.SetActive(false);
            }
        }

        for (int i = 0; i < newObjectCount; i++)
        {
            // Pooled buttons keep handlers from earlier categories, so they are cleared before the
            // new one is added.
            Buttons[i].onClick.RemoveAllListeners();
            Buttons[i].gameObject.SetActive(true);

            string type = curLayer.Id;
            string id = opts[i];
            CharacterVisualOptionButton visualButton = Buttons[i].GetComponent<CharacterVisualOptionButton>();
            Buttons[i].GetComponent<TooltipHelper>().Key = id + "_NAME";
            CharacterVisualOption characterVisualOption = StaticData.CharacterVisualOptions.Find(opt => opt.Id == id);
            visualButton.SetData(characterVisualOption);
            // The button name is the option id; selection marking and scrolling find the selected
            // option by this name.
            Buttons[i].name = id;

            // type and id are fresh locals each iteration, so each closure keeps its own option.
            Buttons[i].onClick.AddListener(() => ChoseItemInCategoryClick(type, id));
        }

        ItemsPrototype.gameObject.SetActive(false);
    }

    void SetPreviewObject(string layerType, string id)
    {

    }

    /// <summary>
    /// Writes the clicked option into the working outfit before showing it, since
    /// ChooseVisualInCurrentCategory does not.
    /// </summary>
    public void ChoseItemInCategoryClick(string type, string id)
    {
        Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
        chosenVisualInCategories[type] = id;
        ChooseVisualInCurrentCategory(id);
    }

    /// <summary>
    /// Binds the scene fields, creates a category button and default choice per visible layer,
    /// wires all button handlers, maps preview images per layer and subscribes to simulation ticks.
    /// </summary>
    protected override void OnInit()
    {
        SceneBindContainer.BindObjects(this, transform);

        Exit.onClick.AddListener(() =>
        {
            Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
            Disable();
        });


        DevUnlock.onClick.AddListener(BuyCurrentVisual);
        DevUnlock.gameObject.SetActive(false);

        foreach (var layer in StaticData.CharacterLayers)
        {
            if (!layer.OnlyMenu && !layer.Hidden)
            {
                var obj = UnityUtils.CloneUIElement(CategoryPrototype.gameObject);
                Button btn = obj.GetComponent<Button>();
                // Each foreach iteration has its own layer variable, so each button selects its
                // own category.
                btn.onClick.AddListener(() => ChooseCategory(layer.Id));
                obj.name = layer.Id;
                btn.GetComponent<TooltipHelper>().Key = "CHARACTER_VISUAL_CATEGORY_" + layer.Id;
                btn.transform.Find("Category").GetComponent<Image>().sprite = Logic.GetCharacterSkinIcon(layer.Id);
                Categories.Add(layer.Id, obj);
                btn.transform.Find("Locked").gameObject.SetActive(false);

                // The first entry of the layer's semicolon-separated option string is the default;
                // OnACEnabled later overwrites it from the saved character.
                chosenVisualInCategories.Add(layer.Id, layer.options.Split(';')[0]);
            }
        }
        CategoryPrototype.gameObject.SetActive(false);

        AcceptBtn.onClick.AddListener(AcceptCurrentVisual);
        Cancel.onClick.AddListener(CancelVisual);
        ScrollLeft.onClick.AddListener(() => NextItemInCurrentCategory(-1));
        ScrollRight.onClick.AddListener(() => NextItemInCurrentCategory());
        // The left button passes +1 and the right button -1 to ChangeDirection.
        RotationLeft.onClick.AddListener(() => ChangeDirection());
        RotationRight.onClick.AddListener(() => ChangeDirection(-1));
        Idle.onClick.AddListener(() => SetCurrentAniamtion("IDLE"));
        Walk.onClick.AddListener(() => SetCurrentAniamtion("RUN"));
        Hoverboard.onClick.AddListener(() => SetCurrentAniamtion("HOVERING"));
        JetPack.onClick.AddListener(() => SetCurrentAniamtion("GLIDING"));
        Fishing.onClick.AddListener(() => SetCurrentAniamtion("FISHING"));

        PreviewPurchaseBuy.onClick.AddListener(BuyCurrentVisual);
        Randomize.onClick.AddListener(RandomizeArt);
        RandomizeUnlcoked.onClick.AddListener(RandomizeUnlockedArt);

        foreach (var layer in StaticData.CharacterLayers)
        {
            // Every layer, including OnlyMenu and Hidden ones, needs a child of CharacterPreview
            // named by its id. Each image plays at 16 frames per second.
            HeroImages.Add(layer.Id, CharacterPreview.gameObject.transform.Find(layer.Id).GetComponent<AnimatedUIImage>());
            HeroImages[layer.Id].Fps = 16;
        }

        // Ticks also arrive while the window is closed; RedrawIfVisualUpdated returns at once
        // until an item has been shown.
        Model.OnSimulationTick.AddListener(RedrawIfVisualUpdated);
    }

    /// <summary>
    /// Accept stays visible unless a visible layer's working choice is not yet obtained. OnlyMenu
    /// and Hidden layers are ignored.
    /// </summary>
    void CheckAcceptButton()
    {
        AcceptBtn.gameObject.SetActive(true);
        foreach (var visual in chosenVisualInCategories)
        {
            CharacterLayer layer = StaticData.CharacterLayers.Find(l => l.Id == visual.Key);
            if (layer.OnlyMenu || layer.Hidden)
            {
                continue;
            }

            if (!Model.CurrentData.ObtainedCharacterVisual.Contains(visual.Value))
            {
                AcceptBtn.gameObject.SetActive(false);
            }
        }
    }
}
