/*
 * Drives the research lab window. OnInit fills the SceneBind fields from the window's hierarchy.
 * OnACEnabled reads the selected building as a ResearchLab and draws its researcher dossier,
 * category stats, current research or upgrade, article cost and expected research value. Redraw
 * only raises dirtyRedraw; the real rebuild is DirtyRedraw, run at once on enable and then from
 * Update and LateUpdate while the flag is up, and Redraw is hooked to every simulation tick while
 * the window is open. A second panel, Researchers, lists the player's researchers from pooled
 * ResearcherView objects; RedrawResearchers fills it and ApplyOrRemoveCat moves a researcher into
 * or out of this lab.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using TMPro;
using System.Linq;

/// <summary>
/// OnInit, OnACEnabled, OnACDisabled and Redraw override ActiveComponent hooks, and nothing below
/// works until OnInit has bound the fields in this region.
/// </summary>
public class ResearchLabWindow : ActiveComponent
{
    #region BINDINGS

    /// <summary>
    /// Set from building.Time / Data.WorkTime on enable and on each rebuild, and moved smoothly
    /// between ticks by Update.
    /// </summary>
    [SceneBind("Panel/ValuePanel/CraftPanel/Panel/Progress")]
    protected Slider progress;
    [SceneBind("Panel/ValuePanel/CraftPanel/Panel/Progress/Fill Area/Text")]
    protected TMP_Text progressText;

    [SceneBind("Panel/ValuePanel/CraftPanel/Panel/ResultItem/Image")]
    protected Image resultItemImg; //голубая штука с итоговыми кол-вом очков исследований
    [SceneBind("Panel/ValuePanel/CraftPanel/Panel/ResultItem/Text")]
    protected TMP_Text resultItemText;
    /// <summary>
    /// Hidden at the start of every DirtyRedraw and shown again only on the paths that write a
    /// final value into resultItemText.
    /// </summary>
    [SceneBind("Panel/ValuePanel/CraftPanel/Panel/ResultItem/Back")]
    protected Image resultItemBack;
    [SceneBind("Panel/ValuePanel/CraftPanel/Panel/DataFeature/Image")]
    protected Image dataFeatureImg;
    [SceneBind("Panel/ValuePanel/CraftPanel/Panel/Panel/Research/Image")]
    protected Image researchImg;

    /// <summary>
    /// Shown only when the current research or upgrade has an ItemPerArticle; its image turns gray
    /// when the player's pocket holds none of that item.
    /// </summary>
    [SceneBind("Panel/ValuePanel/CraftPanel/Panel/ItemRequred")]
    protected RectTransform ItemRequred;
    [SceneBind("Panel/ValuePanel/CraftPanel/Panel/ItemRequred/Image")]
    protected Image ItemRequredImage;
    [SceneBind("Panel/ValuePanel/CraftPanel/Panel/ItemRequred/Back")]
    protected RectTransform ItemRequredBack;

    [SceneBind("Panel/ValuePanel/CraftPanel/Panel/CoinForArticle/Text")]
    protected TMP_Text coinCost; //цена в монетах, которая потребуется, чтобы произвести публикацию в научном журнале
    /// <summary>
    /// Hidden when the player's Money is below the article cost computed in DirtyRedraw and the lab
    /// is idle.
    /// </summary>
    [SceneBind("Panel/ValuePanel/CraftPanel/Panel/CoinForArticle/Image")]
    protected RectTransform CoinImage;

    [SceneBind("Panel/ValuePanel/Money/GlobalMoney")]
    protected TMP_Text playerMoney;

    [SceneBind("Panel/ValuePanel/ValueCalc")]
    protected RectTransform valueCalc; //объект, который отвечает за расчёт очков исследований
    /// <summary>
    /// The same object is bound three times, as RectTransform, Button and VerticalLayoutGroup:
    /// clicking it toggles fullCalcOpened, and its spacing is set from the number of categories in
    /// play.
    /// </summary>
    [SceneBind("Panel/ValuePanel/ValueCalc")]
    protected Button valueCalcBtn;
    [SceneBind("Panel/ValuePanel/ValueCalc")]
    protected VerticalLayoutGroup valueCalcGroup;
    /// <summary>
    /// Template for the per-category rows of the value breakdown; it is kept inactive and cloned by
    /// SpawnCategoriesForArticle.
    /// </summary>
    [SceneBind("Panel/ValuePanel/ValueCalc/CategoryPrototype")]
    protected RectTransform ValueCategoryPrototype;
    [SceneBind("Panel/ValuePanel/ValueCalc/BaseValue/BaseValue")]
    protected TMP_Text baseValue;   //базовое количество очков, которые генерируются работой учёного
    [SceneBind("Panel/ValuePanel/ValueCalc/DataQuality/DataQualityMultiplier")]
    protected TMP_Text dataQualityMuliplier;  //множитель качества данных
    [SceneBind("Panel/ValuePanel/ValueCalc/DataQuality")]
    protected RectTransform dataQuality;
    [SceneBind("Panel/ValuePanel/ValueCalc/ResultValue/ResultValue")]
    protected TMP_Text resultValue; //итоговое значение
    [SceneBind("Panel/ValuePanel/ValueCalc/ResultValueSmall/ResultValue")]
    protected TMP_Text resultValueSmall; //итоговое значение
    /// <summary>
    /// The small result is shown while the full calculation is collapsed, and clicking it expands
    /// the calculation.
    /// </summary>
    [SceneBind("Panel/ValuePanel/ValueCalc/ResultValueSmall")]
    protected Button resultValueSmallBtn;

    /// <summary>
    /// warningText is emptied on every rebuild and then given the message of whichever state
    /// DirtyRedraw stops at.
    /// </summary>
    [SceneBind("Panel/ValuePanel/WarningText")]
    protected TMP_Text warningText;
    /// <summary>
    /// Shown only when a stat is too low for the current research, bad researchers are not allowed
    /// and the lab is idle.
    /// </summary>
    [SceneBind("Panel/ValuePanel/IncompetentWarningText")]
    protected TMP_Text IncompetentWarningText;


    /// <summary>
    /// Shown when the assigned researcher's TwitchCat flag is set.
    /// </summary>
    [SceneBind("Panel/ScientistArea/Researcher/TwitchBack")]
    protected RectTransform TwitchBack;
    [SceneBind("Panel/ScientistArea/Researcher/CatFace")]
    protected Image CatFace; //img для случайно сгенерированного лица
    [SceneBind("Panel/ScientistArea/NoResearcher")]
    protected RectTransform NoResearcher;   //объект, который виден, если лаборатория ещё не получила учёного
    /// <summary>
    /// Shown together with ResearchLabFirstBack only while no researcher is assigned and the
    /// RESEARCH_LAB research is not yet researched.
    /// </summary>
    [SceneBind("Panel/ScientistArea/NoChooseResearcher")]
    protected RectTransform NoChooseResearcher;
    [SceneBind("Panel/ScientistArea/NoResearcher/ResearchLabFirstBack")]
    protected RectTransform ResearchLabFirstBack;

    [SceneBind("Panel/ScientistArea/ChooseResearcher")]
    protected Button ChooseResearcher;
    [SceneBind("Panel/ScientistArea/ChooseResearcher/Text")]
    protected TMP_Text ChooseResearcherText;

    [SceneBind("Panel/ScientistArea/ResearcherDossier/Name")]
    protected TMP_Text Name;                        //имя учёного
    /// <summary>
    /// The editable name field is shown for every researcher except DRKATZ, and the read-only Name
    /// label is shown in its place for that one.
    /// </summary>
    [SceneBind("Panel/ScientistArea/ResearcherDossier/NameNoKatz")]
    protected RectTransform NameNoKatz;
    [SceneBind("Panel/ScientistArea/ResearcherDossier/NameNoKatz/CatName")]
    protected TMP_InputField NameNoKatzCatName;
    [SceneBind("Panel/ScientistArea/ResearcherDossier/Origin")]
    protected TMP_Text Origin;                      //происхождение учёного
    [SceneBind("Panel/ScientistArea/ResearcherDossier/Education")]
    protected TMP_Text Education;                   //образование учёного
    [SceneBind("Panel/ScientistArea/ResearcherDossier/Positions")]
    protected TMP_Text Positions;                   //должности учёного
    [SceneBind("Panel/ScientistArea/ResearcherDossier/SalaryRow/Salary")]
    protected TMP_Text Salary;                      //зарплата учёного (плата за написание статьи)
    [SceneBind("Panel/ScientistArea/ResearcherDossier/BaseTimeWriting")]
    protected TMP_Text BaseTimeWriting;

    /// <summary>
    /// Template for perk icons, cloned once per perk into PerkObjects and kept inactive otherwise.
    /// </summary>
    [SceneBind("Panel/ScientistArea/Skills/PerkContainer/PerkPrototype")]
    protected RectTransform PerkPrototype; //перки
    [SceneBind("Panel/ScientistArea/Skills/PerkContainer/NoPerksText")]
    protected TMP_Text NoPerksText;

    [SceneBind("Panel/Exit")]
    protected Button exitBtn;

    [SceneBind("Panel/ValuePanel/CraftPanel/OpenMonumentBtn")]
    protected Button OpenMonumentBtn;
    /// <summary>
    /// Shown when the lab is not crafting and Logic reports no monument on the map.
    /// </summary>
    [SceneBind("Panel/ValuePanel/CraftPanel/NoMonumentDetected")]
    protected RectTransform NoMonumentDetected;

    [SceneBind("Panel/ValuePanel/CraftPanel/Panel/CurrentResearch")]
    protected RectTransform CurrentResearch;
    [SceneBind("Panel/ValuePanel/CraftPanel/Panel/CurrentResearch/BuildingGreyImage")]
    protected Image BuildingGreyImage; //img здания, над которым ведётся работа в данный момент
    /// <summary>
    /// The same object as BuildingGreyImage, also bound as a Button whose click listener
    /// DirtyRedraw replaces each time, and as a TooltipHelper naming the current research.
    /// </summary>
    [SceneBind("Panel/ValuePanel/CraftPanel/Panel/CurrentResearch/BuildingGreyImage")]
    protected Button BuildingGreyBtn;
    [SceneBind("Panel/ValuePanel/CraftPanel/Panel/CurrentResearch/BuildingGreyImage")]
    protected TooltipHelper BuildingGreyTooltip;
    /// <summary>
    /// Shown when no research is selected; clicking it opens the research view.
    /// </summary>
    [SceneBind("Panel/ValuePanel/CraftPanel/Panel/CurrentResearch/NoResearchImage")]
    protected Button NoResearchImage;
    [SceneBind("Panel/ValuePanel/CraftPanel/Panel/CurrentResearch/BuildingImage")]
    protected Image BuildingImage; //img здания, над которым ведётся работа в данный момент с фоном "тень"
    [SceneBind("Panel/ValuePanel/CraftPanel/Panel/CurrentResearch/Upgrade")]
    protected Image Upgrade; //img улучшения, над которым ведётся работа в данный момент

    [SceneBind("Panel/ValuePanel/CraftPanel")]
    protected RectTransform CraftPanel;

    /// <summary>
    /// Cloned once per research tag into tags and kept inactive.
    /// </summary>
    [SceneBind("Panel/ResearchStats/Categories/LabCategoryPrototype")]
    protected RectTransform categoryPrototype;      //тэг
    [SceneBind("Panel/ResearchStats")]
    protected RectTransform ResearchStats;          //объект с тэгами

    /// <summary>
    /// Hidden on enable and disable; ChooseResearcher shows it and ResearchersExit hides it again.
    /// </summary>
    [SceneBind("Researchers")]
    protected RectTransform Researchers;
    [SceneBind("Researchers/Exit")]
    protected Button ResearchersExit;
    /// <summary>
    /// Its rect height sets the band that Update uses to decide which list entries stay active.
    /// </summary>
    [SceneBind("Researchers/Panel/Viewport")]
    protected RectTransform catViewport;
    /// <summary>
    /// Template for the pooled list entries; it is active only while RedrawResearchers clones it.
    /// </summary>
    [SceneBind("Researchers/Panel/Viewport/Content/CatPrototype")]
    protected RectTransform catPrototype;
    /// <summary>
    /// Its parent row is placed last in the list and its height is added to the content height.
    /// </summary>
    [SceneBind("Researchers/Panel/Viewport/Content/HireResearcher/HireResearcherBtn")]
    protected Button HireResearcherBtnInList; //кнопка, вызывающая окно таверны
    [SceneBind("Researchers/Panel/Scrollbar Vertical")]
    protected Scrollbar researchersSlider; //слайдер, вызвывающий скроллинг вверх и вниз и возвращающий содержимое окна в свою начальную позицию
    [SceneBind("Researchers/Panel/Viewport/Content")]
    protected RectTransform CatContent;
    /// <summary>
    /// Enabled by RedrawResearchers so entries get laid out, and disabled again by Update after
    /// dirtyTimer runs out.
    /// </summary>
    [SceneBind("Researchers/Panel/Viewport/Content")]
    protected VerticalLayoutGroup CatContentGroup;
    /// <summary>
    /// Shown when this lab has no researcher and a monument exists on the map.
    /// </summary>
    [SceneBind("Researchers/Panel/Viewport/NoResearcher/HireResearcherBtn")]
    protected Button HireResearcherBtn;

    [SceneBind("Panel/Header/TitleText")]
    protected TMP_Text TitleText;
    /// <summary>
    /// Its Key is set to the selected building's data id on enable.
    /// </summary>
    [SceneBind("Panel/Header/ToLab")]
    protected WikiHelper ToLab;

    #endregion BINDINGS

    /// <summary>
    /// Set only by SetData, called from OnACEnabled; every drawing method reads the lab from here,
    /// and it is null until the window is first enabled.
    /// </summary>
    protected ResearchLab building; //текущее редактируемое здание

    /// <summary>
    /// Tag objects in the same order as Logic.GetAllResearchTags(); DirtyRedraw builds them once,
    /// when the list is empty, and then reads tags[i] for each tag index, so the number of tags
    /// must not grow afterwards.
    /// </summary>
    private List<GameObject> tags = new List<GameObject>();

    /// <summary>
    /// Its GameObject is destroyed at each rebuild whenever it is set.
    /// </summary>
    private DataFeature currentData;
    /// <summary>
    /// True shows the full breakdown (base value, category rows, data quality, large result); false
    /// shows only the small result button.
    /// </summary>
    private bool fullCalcOpened;

    /// <summary>
    /// Rows cloned by SpawnCategoriesForArticle; they are destroyed before every rebuild and
    /// whenever the breakdown is collapsed.
    /// </summary>
    private List<GameObject> categoriesValue = new List<GameObject>();

    /// <summary>
    /// The panel is activated before RedrawResearchers runs, because that method returns at once
    /// while the panel is inactive.
    /// </summary>
    private void OpenChooseResearcher()
    {
        Sound.Play("WINDOW_OPEN_SOUND");
        Researchers.gameObject.SetActive(true);
        RedrawResearchers();
    }

    /// <summary>
    /// Handler for the name field; DirtyRedraw removes and re-adds it around writing the field's
    /// text.
    /// </summary>
    private void OnNameInputFieldChanged(string val)
    {
        building.Researcher.Name = val; //если игрок сам ввёл имя, бонусы кота не применяются
        // TwitchCat is reset on every edit and set again only when the typed name is a key of
        // Model.TwitchAllUsers, so it always follows the current text.
        building.Researcher.TwitchCat = false;
        var model = Model;
        if (model.TwitchAllUsers.ContainsKey(val))
        {
            building.Researcher.TwitchCat = true;
        }

        building.Researcher.NameId = -1;
        // Empty text skips the lookup. The text is upper-cased with the invariant culture and
        // compared to Id and PromoName as stored, so typing "abc" compares "ABC"; only entries
        // marked Unique count, and the first match wins.
        if (val.Length > 0)
        {
            foreach (var fancyCat in StaticData.Researchers)
            {
                if (fancyCat.Unique && (fancyCat.Id == val.ToUpperInvariant() || fancyCat.PromoName == val.ToUpperInvariant()))
                {
                    // Only a match redraws at once; other edits change the researcher's fields and
                    // appear at the next Redraw, such as the next simulation tick.
                    building.Researcher.UpdateFromCat(fancyCat);
                    Redraw();
                    return;
                }
            }
        }
    }

    private void RedrawResearchers() //обновить список персонала
    {
        // Nothing is drawn while the panel is hidden; OpenChooseResearcher shows it before calling
        // this method.
        if (!Researchers.gameObject.activeSelf)
        {
            return;
        }

        HireResearcherBtn.gameObject.SetActive(!building.HasResearcher() && Logic.HasMonumentOnMap());

        // The layout group is switched on to place the entries, and Update switches it off once
        // dirtyTimer (0.2 s here) runs out; until then Update also skips its visibility culling.
        CatContentGroup.enabled = true;
        dirtyGroup = true;
        dirtyTimer = 0.2f;

        // The prototype is active while it is cloned so that clones start active, and it is
        // deactivated again after the content size is set.
        catPrototype.gameObject.SetActive(true);
        // Entry 0 of Model.CurrentData.Researchers gets no view: view k shows researcher k+1, so
        // the pool needs Count-1 views. With 5 researchers and 2 pooled views, views 2 and 3 are
        // created; with 5 researchers and 6 views, the next loop hides views 4 and 5.
        for (int i = CatResearchers.Count; i < Model.CurrentData.Researchers.Count - 1; i++)
        {
            var cat = UnityUtils.CloneUIElement(catPrototype.gameObject).transform.GetComponent<ResearcherView>();
            cat.Init();
            CatResearchers.Add(cat);
        }
        for (int i = Model.CurrentData.Researchers.Count - 1; i < CatResearchers.Count; i++)
        {
            CatResearchers[i].gameObject.SetActive(false);
        }
        Transform skip = null;
        for (int i = 1; i < Model.CurrentData.Researchers.Count; i++)
        {
            var cat = CatResearchers[i - 1];
            cat.gameObject.SetActive(true);
            var researcher = Model.CurrentData.Researchers[i];
            // Views are reused across calls, so old listeners are removed first; otherwise each
            // redraw would add another ApplyOrRemoveCat call to every click.
            var remBtn = cat.RemoveFromLab;
            var selfBtn = cat.SelfBtn;
            selfBtn.enabled = true;
            selfBtn.onClick.RemoveAllListeners();

            remBtn.onClick.RemoveAllListeners();
            // The lambda captures the loop-local researcher, so each button acts on its own entry.
            remBtn.onClick.AddListener(() =>
            {
                ApplyOrRemoveCat(researcher);
            });
            // The researcher assigned to this lab gets a visible remove button and no self-click
            // listener; every other entry gets a self-click listener that assigns it here, and its
            // remove button is hidden.
            if (researcher.Id == building.ResearcherId)
            {
                skip = cat.transform;
                selfBtn.enabled = true;
            }
            else
            {
                remBtn.gameObject.SetActive(false);
                selfBtn.onClick.AddListener(() =>
                {
                    ApplyOrRemoveCat(researcher);
                });
            }
            cat.Selected.gameObject.SetActive(researcher.Id == building.ResearcherId);
            remBtn.gameObject.SetActive(researcher.Id == building.ResearcherId);

            // Scans every lab of every id in Model.ReseachLabsIds for one whose ResearcherId
            // equals this researcher's Id; the break ends only the scan of the current id's list.
            bool isWorking = false;
            ResearchLab owner = null;
            foreach (var item in Model.ReseachLabsIds)
            {
                foreach (var lab in Model.CurrentData.BuildingsDict[item])
                {
                    var researchLab = lab as ResearchLab;
                    if (researchLab.ResearcherId == researcher.Id)
                    {
                        isWorking = true;
                        owner = researchLab;
                        break;
                    }
                }
            }

            // Idle researchers are moved to the front one by one, so the last idle one processed
            // ends up first; researchers working somewhere keep their place and show that lab's
            // icon.
            if (!isWorking)
            {
                cat.Laboratory.gameObject.SetActive(false);
                cat.transform.SetAsFirstSibling();
            }
            else
            {
                cat.Laboratory.gameObject.SetActive(true);
                cat.LaboratoryIcon.sprite = Logic.GetBuildingIcon(owner.Data.Id);
            }
            cat.transform.GetComponent<ResearcherView>().SetData(researcher, false);
        }
        // Done after the loop so this lab's own researcher ends above all the idle ones.
        if (skip != null)
        {
            skip.SetAsFirstSibling();
        }
        
        CraftPanel.gameObject.SetActive(building.HasResearcher());
        ResearchStats.gameObject.SetActive(building.HasResearcher());

        // Content height is view count × prototype height + hire row height, and width is the
        // prototype width; 4 views of height 100 and an 80-high hire row give 480. Hidden views in
        // the pool still count.
        CatContent.sizeDelta = new Vector2(catPrototype.GetComponent<RectTransform>().sizeDelta.x, (CatResearchers.Count) * catPrototype.GetComponent<RectTransform>().sizeDelta.y + HireResearcherBtnInList.transform.parent.GetComponent<RectTransform>().sizeDelta.y);
        catPrototype.gameObject.SetActive(false);

        // Resets the list's scrollbar to value 1 each time the list is redrawn.
        researchersSlider.value = 1f;

        // A Count of 1 means no views at all, so the hire row is hidden; otherwise the row is
        // shown last, with its button active only when a monument exists.
        if (Model.CurrentData.Researchers.Count == 1)
        {
            HireResearcherBtnInList.transform.parent.gameObject.SetActive(false);
        }
        else
        {
            HireResearcherBtnInList.transform.parent.gameObject.SetActive(true);
            HireResearcherBtnInList.transform.gameObject.SetActive(Logic.HasMonumentOnMap());
            HireResearcherBtnInList.transform.parent.SetAsLastSibling();
        }

        // Among the map views for this building's data id, the one holding this building is
        // redrawn, so a changed researcher shows on the map too.
        var buildingView = Model.BuildingsViews[building.Data.Id].Find((b) => b.Building == building);
        if (buildingView != null)
        {
            buildingView.ForceRedraw();
        }
    }

    /// <summary>
    /// Clicking this lab's own researcher unassigns it through building.Clear(). Clicking any other
    /// researcher first clears the lab that holds it, then calls SetResearcher, so a researcher
    /// does not stay in two labs; both the window and the list are redrawn.
    /// </summary>
    private void ApplyOrRemoveCat(Researcher c)
    {
        if (c.Id == building.ResearcherId)
        {
            Sound.Play("CANCEL_SOUND");
            building.Clear();
            Redraw();
            RedrawResearchers();
            return;
        }
        // Labs are matched here by Researcher object reference, while RedrawResearchers matches
        // them by ResearcherId.
        foreach (var item in Model.ReseachLabsIds)
        {
            foreach (var lab in Model.CurrentData.BuildingsDict[item])
            {
                var researchLab = lab as ResearchLab;
                if (researchLab.Researcher == c)
                {
                    researchLab.Clear();
                    break;
                }
            }
        }
        building.SetResearcher(c);
        Redraw();
        RedrawResearchers();
        Sound.Play("SELECT_SOUND");
    }

    /// <summary>
    /// Wired to both the large calculation and the small result button, so either one flips the
    /// breakdown.
    /// </summary>
    private void ChangeFullCalcOpened()
    {
        Sound.Play("DEFAULT_SOUND");
        fullCalcOpened = !fullCalcOpened;
        Redraw();
    }

    /// <summary>
    /// Binding must come first, because every listener below uses fields that BindObjects fills.
    /// </summary>
    protected override void OnInit()
    {
        SceneBindContainer.BindObjects(this, transform);
        exitBtn.onClick.AddListener(Disable);
        // Closes this window if its building is destroyed; see MaybeCloseWindow.
        Model.OnDestroyed.AddListener(MaybeCloseWindow);

        ChooseResearcher.onClick.AddListener(OpenChooseResearcher);
        resultValueSmallBtn.onClick.AddListener(ChangeFullCalcOpened);
        valueCalcBtn.onClick.AddListener(ChangeFullCalcOpened);

        categoryPrototype.gameObject.SetActive(false);

        // This button and NoResearchImage do the same thing: close all windows and open the
        // research view.
        OpenMonumentBtn.onClick.AddListener(() =>
        {
            Sound.Play("WINDOW_OPEN_SOUND");
            
            Controller.CloseWindows();
            Controller.OpenResearch();
            Controller.ResearchView.OpenResearch();
            
        });

        NoResearchImage.onClick.AddListener(() =>
        {
            Sound.Play("WINDOW_OPEN_SOUND");

            Controller.CloseWindows();
            Controller.OpenResearch();
            Controller.ResearchView.OpenResearch();

        });

        ResearchersExit.onClick.AddListener(() =>
        {
            Sound.Play("WINDOW_CLOSE_SOUND");
            Researchers.gameObject.SetActive(false);
        });

        HireResearcherBtn.onClick.AddListener(() =>
        {
            Sound.Play("WINDOW_OPEN_SOUND");
            Controller.CloseWindows();

            Controller.OpenTavern();
        });

        // Unlike HireResearcherBtn, this checks for a monument when clicked and does nothing
        // without one.
        HireResearcherBtnInList.onClick.AddListener(() =>
        {
            if (!Logic.HasMonumentOnMap())
            {
                return;
            }

            Sound.Play("WINDOW_OPEN_SOUND");
            Controller.CloseWindows();

            Controller.OpenTavern();
        });

        // The required-item marker starts hidden; DirtyRedraw shows it only for work that needs an
        // item.
        ItemRequred.gameObject.SetActive(false);
    }

    void MaybeCloseWindow(Building b)
    {
        // Calls OnACDisabled directly, which hides the window and removes the tick listener.
        if (b == building)
        {
            OnACDisabled();
        }
    }

    protected void SetData(ResearchLab building)
    {
        this.building = building;
        Redraw();
        // The choose button is hidden for KATZ_RESEARCH_LAB, so its researcher can't be changed
        // from this window.
        ChooseResearcher.gameObject.SetActive(building.Data.Id != "KATZ_RESEARCH_LAB");
    }

    protected override void OnACEnabled()
    {
        Controller.Tooltip.Disable();

        // prevTime is reset to -1 so that progress smoothing in Update starts again from the
        // current tick value.
        prevTime = -1f;

        Model.WindowOpened = true;
        Model.OnWindowOpened.Invoke("RESEARCH_LAB");
        // The selected building is read as a ResearchLab; everything below uses it as one.
        SetData(Model.SelectedBuilding as ResearchLab);
        gameObject.SetActive(true);
        CraftPanel.gameObject.SetActive(building.HasResearcher());
        // Negative times are clamped to 0, so Time -2 with WorkTime 10 shows an empty bar.
        progress.value = Mathf.Max(0, building.Time) / (float)building.Data.WorkTime;
        ToLab.Key = Model.SelectedBuilding.Data.Id;
        HireResearcherBtn.gameObject.SetActive(!building.HasResearcher() && Logic.HasMonumentOnMap());

        TitleText.text = Localization.TextResources.GetString(Model.SelectedBuilding.Data.Id + "_NAME");
        progressText.text = Mathf.Max(0, building.Time) + " / " + building.Data.WorkTime;

        // The flag is set and DirtyRedraw is called directly so the window is filled before its
        // first Update; DirtyRedraw still returns early while acEnabled is false.
        dirtyRedraw = true;
        DirtyRedraw();

        // Paired with the RemoveListener in OnACDisabled; without that, ticks would keep flagging
        // a closed window.
        Model.OnSimulationTick.AddListener(Redraw);

        Researchers.gameObject.SetActive(false);
    }

    protected override void OnACDisabled()
    {
        Sound.Play("WINDOW_CLOSE_SOUND");
        Model.WindowOpened = false;
        gameObject.SetActive(false);
        Researchers.gameObject.SetActive(false);
        Model.OnSimulationTick.RemoveListener(Redraw);
    }

    /// <summary>
    /// Rebuilds one breakdown row per category, showing the researcher's stat rounded and divided
    /// by 10 as a multiplier: 47.6 → 48 → "x4.8", and with 3 categories "x4.8 / 3". BadSkill is
    /// shown when the rounded stat is below Complexity.
    /// </summary>
    private void SpawnCategoriesForArticle(List<string> Categories, int Complexity)
    {
        foreach (var item in categoriesValue)
        {
            DestroyImmediate(item);
        }
        categoriesValue.Clear();

        ValueCategoryPrototype.gameObject.SetActive(true);
        foreach (var category in Categories)
        {
            var obj = UnityUtils.CloneUIElement(ValueCategoryPrototype.gameObject);
            var Icon = obj.transform.Find("Icon");
            Icon.GetComponent<Image>().sprite = Logic.GetSprite("UI/Categories/" + category);
            Icon.GetComponent<TooltipHelper>().Key = category + "_TAB_NAME";
            var Value = obj.transform.Find("Group").Find("Value");
            // Division binds tighter than +, so the number is divided before it is joined to the
            // "x".
            var ScoreText = "x" + Mathf.RoundToInt(building.Researcher.CategoryStats[category]) / 10f;
            if (Categories.Count > 1)
            {
                ScoreText += " / " + Categories.Count;
            }
            Value.Find("Value").GetComponent<TMP_Text>().text = ScoreText;
            var willBad = Mathf.RoundToInt(building.Researcher.CategoryStats[category]) < Complexity;
            obj.transform.Find("Group").transform.Find("BadSkill").gameObject.SetActive(willBad);

            categoriesValue.Add(obj);
        }
        // The data-quality and result rows are moved to the end after cloning, so they stay below
        // the new category rows.
        dataQuality.transform.parent.SetAsLastSibling();
        ValueCategoryPrototype.gameObject.SetActive(false);
        resultValue.transform.parent.SetAsLastSibling();
    }

    /// <summary>
    /// Only sets the flag; the rebuild waits for DirtyRedraw in Update or LateUpdate, so several
    /// calls in one frame cost one rebuild.
    /// </summary>
    protected override void Redraw()
    {
        dirtyRedraw = true;
    }

    /// <summary>
    /// Resets shared elements, fills the dossier, perks and tags, then stops at the first state
    /// that applies: no researcher, no research chosen, current work complete, research paused, not
    /// enough money, or stats too low. Otherwise it shows the article's value.
    /// </summary>
    private void DirtyRedraw()
    {
        if (!dirtyRedraw)
        {
            return;
        }

        // A flagged rebuild stays pending while the component is not enabled.
        if (!acEnabled)
        {
            return;
        }

        ResearchStats.gameObject.SetActive(building.HasResearcher());

        resultItemText.text = string.Empty;
        resultItemBack.gameObject.SetActive(false);
        IncompetentWarningText.gameObject.SetActive(false);

        NoMonumentDetected.gameObject.SetActive(!building.CraftInProgress && !Logic.HasMonumentOnMap());

        // Cleared here, before the remaining steps, so every early return below still counts as a
        // finished rebuild.
        dirtyRedraw = false;

        if (currentData != null)
        {
            DestroyImmediate(currentData.gameObject);
        }
        
        // The plain per-article salary shown here is replaced further down by
        // building.CurrentMoneyPerArticle once a research is running.
        if (building.Researcher != null)
        {
            coinCost.text = building.Researcher.MoneyPerArticle.ToString();
        }
        else
        {
            coinCost.text = "???";
        }
        
        ChooseResearcherText.text = Localization.TextResources.GetString("CHANGE_RESEARCHER_TEXT");

        NoResearcher.gameObject.SetActive(!building.HasResearcher());
        if (!building.HasResearcher())
        {
            // The first-lab hint is shown only before RESEARCH_LAB has been researched.
            if (!(Model.CurrentData.Researches.Find((i) => i.Id == "RESEARCH_LAB")).IsResearched())
            {
                NoChooseResearcher.gameObject.SetActive(true);
                ResearchLabFirstBack.gameObject.SetActive(true);
            }
            else
            {
                NoChooseResearcher.gameObject.SetActive(false);
                ResearchLabFirstBack.gameObject.SetActive(false);
            }
        }
        else
        {
            NoChooseResearcher.gameObject.SetActive(false);
            ResearchLabFirstBack.gameObject.SetActive(false);
        }

        warningText.text = "";

        // Once CAPITALISM_INVENTED is unlocked, money is shown as Money / StaticMoney; before
        // that, only FullMoney is shown.
        if (Model.CurrentData.UnlockedGlobalProgressionPoints.Contains("CAPITALISM_INVENTED"))
        {
            playerMoney.text = Model.CurrentData.Money + " / " + Model.CurrentData.StaticMoney;
        }
        else
        {
            playerMoney.text = Model.CurrentData.FullMoney.ToString();
        }

        // Overwritten further down with the clamped Time once a researcher is present.
        progressText.text = building.GetProgress() + " / " + building.Data.WorkTime;

        OpenMonumentBtn.gameObject.SetActive(false);
        HireResearcherBtn.gameObject.SetActive(!building.HasResearcher() && Logic.HasMonumentOnMap());

        // Perk icons are destroyed and recreated on every rebuild, one per entry in the
        // researcher's Perks.
        foreach (var item in PerkObjects)
        {
            DestroyImmediate(item);
        }
        PerkObjects.Clear();
        if (building.HasResearcher())
        {
            if (building.Researcher.Perks.Count > 0)
            {
                NoPerksText.gameObject.SetActive(false);
                PerkPrototype.gameObject.SetActive(true);
                foreach (var perk in building.Researcher.Perks)
                {
                    var obj = UnityUtils.CloneUIElement(PerkPrototype.gameObject);
                    obj.GetComponent<TooltipHelper>().Key = perk;
                    obj.transform.Find("Icon").GetComponent<Image>().sprite = Logic.GetSprite("UI/Perks/" + perk);

                    PerkObjects.Add(obj);
                }
                PerkPrototype.gameObject.SetActive(false);
            }
            else
            {
                PerkPrototype.gameObject.SetActive(false);
                NoPerksText.gameObject.SetActive(true);
            }
        }

        foreach (var item in categoriesValue)
        {
            DestroyImmediate(item);
        }
        categoriesValue.Clear();
        if (building.HasResearcher())
        {
            // The listener is removed before the text is set, since setting TMP_InputField.text
            // raises onValueChanged, which would otherwise run OnNameInputFieldChanged with the
            // researcher's own name.
            NameNoKatzCatName.onValueChanged.RemoveAllListeners();
            TwitchBack.gameObject.SetActive(building.Researcher.TwitchCat);
            CatFace.sprite = Logic.GenerateResearcherSprite(building.Researcher);
            // The face is mirrored by the parity of the Id's hash: a remainder of 0 keeps the
            // scale, and any other remainder, including -1 for a negative odd hash, flips it
            // horizontally.
            CatFace.transform.localScale = building.Researcher.Id.GetHashCode() % 2 == 0 ? Vector3.one : new Vector3(-1f, 1f, 1f);
            Name.text = Localization.TextResources.GetString("NAME_IN_LAB") + ": " + building.Researcher.GetActualName();

            NameNoKatz.gameObject.SetActive(building.Researcher.Id != "DRKATZ");
            // The label and the input field are always shown opposite each other.
            Name.gameObject.SetActive(!NameNoKatz.gameObject.activeSelf);


            NameNoKatzCatName.text = building.Researcher.GetActualName();
            NameNoKatzCatName.onValueChanged.AddListener(OnNameInputFieldChanged);

            Origin.text = Localization.TextResources.GetString("ORIGIN_IN_LAB") + ": " + Logic.GetCatText(building.Researcher.Origin, building.Researcher.OriginId);
            Education.text = Localization.TextResources.GetString("EDUCATION_IN_LAB") + ": " + Logic.GetCatText(building.Researcher.Education, building.Researcher.EducationId);
            Positions.text = Localization.TextResources.GetString("POSITIONS_IN_LAB") + ": " + Logic.GetCatText(building.Researcher.Positions, building.Researcher.PositionsId);
            Salary.text = building.Researcher.MoneyPerArticle.ToString();
            // The writing time shown is half the researcher's WorkTime.
            BaseTimeWriting.text = Localization.TextResources.GetString("BASE_TIME_WRITING") + ": " + (building.Researcher.WorkTime/2) + Localization.TextResources.GetString("SEC");
            // Shown as the base row of the full breakdown.
            baseValue.text = building.Researcher.QualityMult + Model.GlobalCurrentStats.BaseAddArticleValue + "";
        }
        else
        {
            // Without a researcher, the hire prompt is shown and the rebuild stops; tags, progress
            // and value are left as they were.
            ChooseResearcherText.text = Localization.TextResources.GetString("CHOOSE_RESEARCHER_TEXT");
            valueCalc.gameObject.SetActive(false);
            dataQuality.gameObject.SetActive(false);
            warningText.text = Localization.TextResources.GetString("HIRE_RESEARCHER");
            return;
        }

        // Tags are built only on the first rebuild that reaches this point, and later rebuilds
        // reuse them.
        if (tags.Count == 0)
        {
            categoryPrototype.gameObject.SetActive(true);

            foreach (var item in Logic.GetAllResearchTags())
            {
                var tag = UnityUtils.CloneUIElement(categoryPrototype.gameObject);
                tag.transform.Find("Icon").GetComponent<Image>().sprite = Logic.GetSprite("UI/Categories/" + item);
                tags.Add(tag);
            }
            categoryPrototype.gameObject.SetActive(false);
        }
        var allCategories = Logic.GetAllResearchTags();
        for (int i = 0; i < allCategories.Count; i++)
        {
            var obj = tags[i];
            var category = allCategories[i]+ "_TAB_NAME";

            // Categories the researcher is proficient in get the _FAVORITE_TEXT tooltip and the
            // Favorite marker; Use markers are hidden here and shown again below for the current
            // work's categories.
            if (building.Researcher.CategoryProficiencies.Contains(allCategories[i]))
            {
                category = allCategories[i] + "_FAVORITE_TEXT";
            }

            obj.GetComponent<TooltipHelper>().Key = category;

            obj.transform.Find("Score").GetComponent<TMP_Text>().text = Mathf.RoundToInt(building.Researcher.CategoryStats[allCategories[i]]) + "";
            obj.transform.Find("Favorite").gameObject.SetActive(building.Researcher.CategoryProficiencies.Contains(allCategories[i]));
            obj.transform.Find("Use").gameObject.SetActive(false);
        }

        // Unlike the text line after it, this ratio does not clamp negative Time.
        progress.value = (float)building.Time / (float)building.Data.WorkTime;
        progressText.text = Mathf.Max(0, building.Time) + " / " + building.Data.WorkTime;

        valueCalc.gameObject.SetActive(true);
        // With no current research id or an empty queue, the window prompts for the next research
        // and stops.
        if (Model.CurrentData.CurrentResearchId.Length == 0 || Model.CurrentData.ResearchQueue.Count == 0)
        {
            valueCalc.gameObject.SetActive(false);
            if (building.HasResearcher())
            {
                warningText.text = Logic.HasMonumentOnMap() ?
                    Logic.ColorTransform("GOOD_INFO", Localization.TextResources.GetString("CHOOSE_NEXT_RESEARCH")) : Localization.TextResources.GetString("LAB_BUILD_MONUMENT");
                OpenMonumentBtn.gameObject.SetActive(Logic.HasMonumentOnMap());
                NoResearchImage.gameObject.SetActive(true);
                Upgrade.gameObject.SetActive(false);
                BuildingGreyImage.gameObject.SetActive(false);
                BuildingImage.gameObject.SetActive(false);
                coinCost.text = building.Researcher.MoneyPerArticle.ToString();
            }

            return;
        }
        // From here on the cost shown is the lab's current cost rather than the researcher's base
        // salary.
        coinCost.text = building.CurrentMoneyPerArticle.ToString();
        BuildingData curRes = null;
        BuildingUpgrade curUp = null;
        BuildingImage.sprite = Logic.GetBuildingIcon(Model.CurrentData.CurrentResearchId);
        BuildingGreyImage.sprite = Logic.GetBuildingIcon(Model.CurrentData.CurrentResearchId + "_HIDDEN");
        BuildingGreyBtn.onClick.RemoveAllListeners();
        // A research whose progress equals its cost counts as complete: the full building image is
        // shown and the rebuild stops. Any other match leaves curRes set and ends the search.
        foreach (var item in Model.CurrentData.Researches)
        {
            if (item.Id == Model.CurrentData.CurrentResearchId)
            {
                curRes = item;
                if (item.CurResearchProgress == item.ResearchCost)
                {
                    valueCalc.gameObject.SetActive(false);
                    if (building.HasResearcher())
                    {
                        warningText.text = Logic.HasMonumentOnMap() ?
                            Logic.ColorTransform("GOOD_INFO", Localization.TextResources.GetString("CHOOSE_NEXT_RESEARCH")) : Localization.TextResources.GetString("LAB_BUILD_MONUMENT");
                        OpenMonumentBtn.gameObject.SetActive(Logic.HasMonumentOnMap());
                        NoResearchImage.gameObject.SetActive(false);
                        BuildingGreyImage.gameObject.SetActive(false);
                        BuildingImage.gameObject.SetActive(true);
                        BuildingImage.fillAmount = 1;
                    }
                    return;
                }
                break;
            }
        }
        Upgrade.gameObject.SetActive(false);
        ItemRequred.gameObject.SetActive(false);
        // When no research matches the current id, upgrades are searched; a matching upgrade
        // replaces curRes with its parent research, found by ParentId, whose complexity and
        // categories are used below.
        if (curRes == null)
        {
            foreach (var item in Model.CurrentData.Upgrades)
            {
                if (item.Id == Model.CurrentData.CurrentResearchId)
                {
                    curUp = item;
                    if (item.CurResearchProgress == item.ResearchCost)
                    {
                        valueCalc.gameObject.SetActive(false);
                        if (building.HasResearcher())
                        {
                            warningText.text = Logic.HasMonumentOnMap() ?
                                Logic.ColorTransform("GOOD_INFO", Localization.TextResources.GetString("CHOOSE_NEXT_RESEARCH")) : Localization.TextResources.GetString("LAB_BUILD_MONUMENT");
                            OpenMonumentBtn.gameObject.SetActive(Logic.HasMonumentOnMap());
                            NoResearchImage.gameObject.SetActive(false);
                            BuildingGreyImage.gameObject.SetActive(false);
                            BuildingImage.gameObject.SetActive(true);
                            Upgrade.gameObject.SetActive(true);
                            Upgrade.sprite = Logic.GetUpgradeIcon(curUp.UpgradeType);
                            BuildingImage.sprite = Logic.GetBuildingIcon(item.ParentId);
                            BuildingImage.fillAmount = 1;
                        }
                        return;
                    }
                    curRes = Model.CurrentData.Researches.Find((r) => r.Id == item.ParentId);
                    // The item icon turns gray when PlayerPocket counts 0 for ItemPerArticle.First
                    // and .Second.
                    ItemRequred.gameObject.SetActive(curUp.ItemPerArticle != null);
                    if (curUp.ItemPerArticle != null)
                    {
                        ItemRequredImage.sprite = Logic.GetItemSprite(curUp.ItemPerArticle.First);
                        ItemRequredImage.color = Model.CurrentData.PlayerPocket.Count(curUp.ItemPerArticle.First, curUp.ItemPerArticle.Second) > 0 ? Color.white : Color.gray;
                    }

                    // This click selects both the parent research and the upgrade in the research
                    // view before opening it.
                    BuildingGreyBtn.onClick.AddListener(() =>
                    {
                        Sound.Play("WINDOW_CLOSE_SOUND");
                        Model.SelectedResearch = curRes;
                        Controller.ResearchView.SelectedGp = null;
                        Controller.ResearchView.SetSelectedUpgrade(curUp);
                        Controller.CloseWindows();

                        Controller.OpenResearch();
                        Controller.ResearchView.OpenResearch();
                    });

                    BuildingGreyImage.sprite = Logic.GetBuildingIcon(curRes.Id + "_HIDDEN");
                    BuildingImage.sprite = Logic.GetBuildingIcon(curRes.Id);
                    BuildingImage.fillAmount = curUp.CurResearchProgress / curUp.ResearchCost;
                    Upgrade.gameObject.SetActive(true);
                    Upgrade.sprite = Logic.GetUpgradeIcon(curUp.UpgradeType);        
                }
            }
        }
        else
        {
            // Same item check as for upgrades, but for a research's own ItemPerArticle.
            ItemRequred.gameObject.SetActive(curRes.ItemPerArticle != null);
            if (curRes.ItemPerArticle != null)
            {
                ItemRequredImage.sprite = Logic.GetItemSprite(curRes.ItemPerArticle.First);
                ItemRequredImage.color = Model.CurrentData.PlayerPocket.Count(curRes.ItemPerArticle.First, curRes.ItemPerArticle.Second) > 0 ? Color.white : Color.gray;
            }
            BuildingGreyBtn.onClick.AddListener(() =>
            {
                Sound.Play("WINDOW_CLOSE_SOUND");
                Controller.ResearchView.SelectedGp = null;
                Model.SelectedResearch = curRes;
                Controller.CloseWindows();

                Controller.OpenResearch();
                Controller.ResearchView.OpenResearch();
            });
        }

        // For an upgrade, the parent's categories are used without UPGRADE, and UPGRADE is added
        // once at the end: [A, UPGRADE, B] becomes [A, B, UPGRADE]. For a research, the list is
        // curRes.Categories itself.
        List<string> currentCategotries = new List<string>();
        if (curUp != null)
        {
            foreach (var item in curRes.Categories)
            {
                if (item != "UPGRADE")
                    currentCategotries.Add(item);
            }
            currentCategotries.Add("UPGRADE");
        }
        else
        {
            currentCategotries = curRes.Categories;
        }

        // Use markers are shown only for the current work's categories. A stat at or above the
        // complexity is colored as enough; below it, the color is "forced" when AddBadResearchers
        // is set and "not enough" otherwise.
        for (int i = 0; i < allCategories.Count; i++)
        {
            var obj = tags[i].transform.Find("Use"); //если активен этот объект, значит можно добавить competence к данной категории для вычисления количества очков исследований
            obj.gameObject.SetActive(currentCategotries.Contains(allCategories[i]));
            if (obj.gameObject.activeSelf)
            {
                var img = obj.GetComponent<Image>();
                if (building.Researcher.CategoryStats[allCategories[i]] >= curRes.ResearchComplexity)
                {
                    img.color = Logic.GetUIColorAsNormalizaedFloat("ENOUGH_RESEARCH_POINTS");
                }
                else
                {
                    if (Model.CurrentData.AddBadResearchers)
                    {
                        img.color = Logic.GetUIColorAsNormalizaedFloat("FORCED_RESEARH_POINTS");
                    }
                    else
                    {
                        img.color = Logic.GetUIColorAsNormalizaedFloat("NOT_ENOUGH_RESEARCH_POINTS");
                    }
                }
            }
        }
        // Two or fewer categories leave room for 5 units of spacing; more categories pack the rows
        // tightly.
        valueCalcGroup.spacing = currentCategotries.Count <= 2 ? 5 : 0;
        // When research is paused and this lab is idle, the calculation is hidden and the message
        // depends on whether ReservedResearch is above 0.
        if (!building.CraftInProgress && Model.CurrentData.ResearchPaused)
        {
            valueCalc.gameObject.SetActive(false);
            if (Model.CurrentData.ResearchPaused)
            {
                warningText.text = Model.CurrentData.ReservedResearch > 0f ? Logic.ColorTransform("WARNING_TEXT", Localization.TextResources.GetString("RESEARCH_WAITING_PAUSE")) : Logic.ColorTransform("WARNING_TEXT", Localization.TextResources.GetString("RESEARCH_PAUSED"));
            }
            return;
        }

        // The base cost is halved once, with integer division, when any current category is a
        // proficiency: 25 becomes 12. The break keeps a second match from halving again.
        int moneyCost = building.Researcher.MoneyPerArticle;
        foreach (var item in currentCategotries)
        {
            if (building.Researcher.CategoryProficiencies.Contains(item))
            {
                moneyCost = moneyCost / 2;
                break;
            }
        }

        // badScore is set when any current category's rounded stat is below the work's complexity.
        bool badScore = false;
        foreach (var item in currentCategotries)
        {
            if (Mathf.RoundToInt(building.Researcher.CategoryStats[item]) < curRes.ResearchComplexity)
            {
                badScore = true;
                break;
            }
        }

        // fullCalcOpened picks the large result and base row or the small result button.
        resultValue.transform.parent.gameObject.SetActive(fullCalcOpened);
        resultValueSmallBtn.gameObject.SetActive(!fullCalcOpened);

        baseValue.transform.parent.gameObject.SetActive(fullCalcOpened);
        ValueCategoryPrototype.gameObject.SetActive(false);

        CoinImage.gameObject.SetActive(true);
        // A lack of money blocks only while the lab is neither crafting nor finishing this tick,
        // so an article already in progress still shows its value.
        if (Model.CurrentData.Money < moneyCost && !building.FinishedWorkingThisTick && !building.CraftInProgress)
        {
            CoinImage.gameObject.SetActive(false);
            warningText.text = Localization.TextResources.GetString("NO_MONEY");
            if (curRes != null)
            {
                dataQuality.gameObject.SetActive(false);

                // If data for the article exists, its value is shown; without data, the estimate
                // below is shown instead.
                valueCalc.gameObject.SetActive(building.dataForArticle != null);
                if (building.dataForArticle != null)
                {
                    dataQuality.gameObject.SetActive(building.dataForArticle.QualityValue > 0f && fullCalcOpened);
                    // Values are rounded to two decimals: 1.2345 → 123.45 → 123 → 1.23.
                    dataQualityMuliplier.text = "x" + Mathf.Round(100 * building.dataForArticle.QualityValue) / 100;
                    var result = Mathf.Round(100 * building.dataForArticle.ResearchValue) / 100;
                    // A RESEARCH_HUB shows its value as half times two: a result of 3.4 reads "1.7
                    // x 2 = 3.4".
                    if (building.Data.Id == "RESEARCH_HUB")
                    {
                        resultValue.text = Logic.ColorTransform("FINAL_RESEARCH_VALUE", result / 2f + " x 2 = " + result);
                    }
                    else
                    {
                        resultValue.text = Logic.ColorTransform("FINAL_RESEARCH_VALUE", result + "");
                    }                    
                }
                else
                {
                    valueCalc.gameObject.SetActive(true);
                    if (fullCalcOpened)
                    {
                        SpawnCategoriesForArticle(currentCategotries, curRes.ResearchComplexity);
                    }
                    else
                    {
                        foreach (var item in categoriesValue)
                        {
                            DestroyImmediate(item);
                        }
                        categoriesValue.Clear();
                    }

                    // Estimate without data is QualityMult × (1 + BaseAddArticleValue); 1.5 and
                    // 0.2 give 1.8.
                    var t = building.Researcher.QualityMult * (1f + Model.GlobalCurrentStats.BaseAddArticleValue);
                    resultValue.text = Logic.ColorTransform("FINAL_RESEARCH_VALUE", t + "");
                }
                resultValueSmall.text = resultValue.text;
                resultItemText.text = resultValue.text;
                resultItemBack.gameObject.SetActive(true);
            }
            return;
        }

        // item1 is the current research, and it is null when the current id belongs to an upgrade,
        // in which case the fill comes from curUp.
        var item1 = Model.CurrentData.Researches.Find((i) => i.Id == Model.CurrentData.CurrentResearchId);
        
        // Too-low stats stop the rebuild here only when bad researchers are not allowed and the
        // lab is neither crafting nor finishing this tick.
        if (badScore && !Model.CurrentData.AddBadResearchers && !building.CraftInProgress && !building.FinishedWorkingThisTick)
        {            
            OpenMonumentBtn.gameObject.SetActive(Logic.HasMonumentOnMap());
            NoResearchImage.gameObject.SetActive(false);
            BuildingGreyImage.gameObject.SetActive(true);
            BuildingGreyTooltip.Text = Localization.TextResources.GetString("CURRENT_RESEARCH") + " " + Localization.TextResources.GetString(Model.CurrentData.CurrentResearchId + "_NAME");
            BuildingImage.gameObject.SetActive(true);
            if (item1 != null)
            {
                BuildingImage.fillAmount = (float)item1.CurResearchProgress / item1.ResearchCost;
            }
            else
            {
                BuildingImage.fillAmount = curUp != null ? (float)curUp.CurResearchProgress / curUp.ResearchCost : 0;
            }
            warningText.gameObject.SetActive(false);
            IncompetentWarningText.gameObject.SetActive(true);
            valueCalc.gameObject.SetActive(false);
            return;
        }
        NoResearchImage.gameObject.SetActive(false);

        BuildingGreyImage.gameObject.SetActive(true);
        BuildingGreyTooltip.Text = Localization.TextResources.GetString("CURRENT_RESEARCH") + " " + Localization.TextResources.GetString(Model.CurrentData.CurrentResearchId + "_NAME");
        BuildingImage.gameObject.SetActive(true);
        if (item1 != null)
        {
            BuildingImage.fillAmount = (float)item1.CurResearchProgress / item1.ResearchCost;
        }
        else
        {
            BuildingImage.fillAmount = curUp != null ? (float)curUp.CurResearchProgress / curUp.ResearchCost : 0;
        }

        // The data-quality row stays hidden unless data exists, its quality is above 0 and the
        // breakdown is open.
        dataQuality.gameObject.SetActive(false);
        if (building.dataForArticle != null)
        {
            // The data is graded by ResearchValue: below 0.99 it is BAD_DATA, 0.99 up to 1.2 is
            // OK_DATA, 1.2 up to 1.5 is FINE_DATA, and 1.5 or more is GOOD_DATA; 1.3 gives
            // FINE_DATA.
            var type = "OK_DATA";
            if (building.dataForArticle.ResearchValue < 1.2f)
            {
                if (building.dataForArticle.ResearchValue < 0.99f)
                {
                    type = "BAD_DATA";
                }
                else
                {
                    type = "OK_DATA";
                }
            }
            else if (building.dataForArticle.ResearchValue < 1.5f)
            {
                type = "FINE_DATA";
            }
            else
            {
                type = "GOOD_DATA";
            }
                    
            valueCalc.gameObject.SetActive(true);
            if (fullCalcOpened)
            {
                SpawnCategoriesForArticle(currentCategotries, curRes.ResearchComplexity);
            }
            else
            {
                foreach (var item in categoriesValue)
                {
                    DestroyImmediate(item);
                }
                categoriesValue.Clear();
            }

            dataQuality.gameObject.SetActive(building.dataForArticle.QualityValue > 0f && fullCalcOpened);
            dataQualityMuliplier.text = Logic.ColorTransform(type, ("x" + Mathf.Round(100 * building.dataForArticle.QualityValue) / 100));
            var result = Mathf.Round(100 * building.dataForArticle.ResearchValue) / 100;
            // For a hub, the breakdown shows the half-times-two formula while the result item
            // shows only the final number.
            if (building.Data.Id == "RESEARCH_HUB")
            {
                resultValue.text = Logic.ColorTransform("FINAL_RESEARCH_VALUE", result / 2f + " x 2 = " + result);
                resultItemText.text = result + "";
            }
            else
            {
                resultValue.text = Logic.ColorTransform("FINAL_RESEARCH_VALUE", result + "");
                resultItemText.text = resultValue.text;
            }            
            resultValueSmall.text = resultValue.text;
        }
        else
        {
            // Without data, the calculation is shown only on the tick the work finishes; otherwise
            // it is hidden and only the estimate fills the result texts.
            if (building.FinishedWorkingThisTick)
            {
                valueCalc.gameObject.SetActive(true);
                if (fullCalcOpened)
                {
                    SpawnCategoriesForArticle(currentCategotries, curRes.ResearchComplexity);
                }
                else
                {
                    foreach (var item in categoriesValue)
                    {
                        DestroyImmediate(item);
                    }
                    categoriesValue.Clear();
                }
                if (building.HasResearcher())
                {
                    warningText.text = "";
                }
            }
            else
            {
                valueCalc.gameObject.SetActive(false);
            }

            // Same estimate as in the no-money path: QualityMult × (1 + BaseAddArticleValue).
            var t = building.Researcher.QualityMult * (1f + Model.GlobalCurrentStats.BaseAddArticleValue);
            resultValue.text = Logic.ColorTransform("FINAL_RESEARCH_VALUE", t + "");
            resultValueSmall.text = resultValue.text;
            resultItemText.text = resultValue.text;
        }
        resultItemBack.gameObject.SetActive(true);
    }

    /// <summary>
    /// Pooled list entries; view k shows researcher k+1. The pool only grows, and extra entries are
    /// hidden.
    /// </summary>
    private List<ResearcherView> CatResearchers = new List<ResearcherView>();
    /// <summary>
    /// dirtyGroup stays true while the list's layout group is on, and dirtyTimer holds the seconds
    /// left before Update switches it off.
    /// </summary>
    private bool dirtyGroup = true;
    private float dirtyTimer = 0.5f;

    /// <summary>
    /// Starts true so that the first enable or Update draws the window.
    /// </summary>
    private bool dirtyRedraw = true;

    //костылями включаем или выключаем объекты с котами
    void Update()
    {
        // Nothing runs while the window is inactive in the hierarchy.
        if (gameObject.activeInHierarchy)
        {
            if (Researchers == null)
            {
                return;
            }
            // Culling waits until the layout group is off. The band is centered on the panel's
            // position with half-height = viewport height / 2 × 1.2 + entry height / 2, so a
            // 600-high viewport and 100-high entries give 410 each way. posUp holds the lower
            // limit and posDown the upper one.
            if (Researchers.gameObject.activeSelf && !dirtyGroup)
            {
                var posUp = Researchers.transform.position;
                var posDown = Researchers.transform.position;

                posUp.y -= catViewport.rect.height / 2 * 1.2f + catPrototype.rect.height / 2;
                posDown.y += catViewport.rect.height / 2 * 1.2f + catPrototype.rect.height / 2;


                var c = 0;
                foreach (var item in CatResearchers)
                {
                    var b = item.transform.position.y > posUp.y && item.transform.position.y < posDown.y;
                    
                    // Entries past Count-1 have no researcher and are always switched off; the
                    // others follow the band, and SetActive is called only when the state changes.
                    if (c < Model.CurrentData.Researchers.Count - 1)
                    {
                        if (item.gameObject.activeSelf != b)
                        {
                            item.gameObject.SetActive(b);
                        }
                    }
                    else
                    {
                        item.gameObject.SetActive(false);
                    }
                    c++;
                }
            }
            if (dirtyGroup)
            {
                // Counts down in real frame time; when it drops below 0, the layout group is
                // switched off for good until the next RedrawResearchers.
                dirtyTimer -= Time.deltaTime;
                if (dirtyTimer < 0)
                {
                    CatContentGroup.enabled = false;
                    dirtyGroup = false;
                }
            }

            if (dirtyRedraw)
            {
                DirtyRedraw();
            }

            var researchLab = building; //если учёный в лаборатории работает
            if (!Model.CurrentData.ResearchPaused && researchLab != null)
            {
                // prevTime is reset when work finishes this tick, so the bar is allowed to fall
                // back for the next article.
                if (researchLab.FinishedWorkingThisTick)
                {
                    prevTime = -1f;
                }

                if (researchLab.CraftInProgress || researchLab.FinishedWorkingThisTick)
                {
                    // The tick fraction is Time / WorkTime plus the elapsed part of the current
                    // tick over WorkTime. With Time 3, WorkTime 10 and half a tick elapsed, it is
                    // 0.3 + 0.5 / 10 = 0.35; the elapsed time is capped at one
                    // SimulationTimeScale.
                    var percent = (float)building.Time / (float)building.Data.WorkTime + Mathf.Min(Time.time - Model.TickVisualisationStartTime, Model.SimulationTimeScale) / Model.SimulationTimeScale / building.Data.WorkTime; //процентный индикатор процесса работы учёного в лаборатории
                    // The max with prevTime keeps the bar from moving backwards between frames
                    // within a tick.
                    percent = Mathf.Max(percent, prevTime);
                    prevTime = percent;
                    progress.value = percent;
                    progressText.text = Mathf.Max(0, building.Time) + " / " + building.Data.WorkTime;
                }
                
                // A crafting lab that finished this tick without data for an article has its bar
                // emptied.
                if (researchLab.CraftInProgress && researchLab.FinishedWorkingThisTick && researchLab.dataForArticle == null)
                {
                    progress.value = 0f;
                    progressText.text = Mathf.Max(0, building.Time) + " / " + building.Data.WorkTime;
                }
            }
            
            if (NameNoKatzCatName.isFocused)
            {
                // Set to 2 on every frame while the name field has focus.
                Model.InputFieldSelected = 2;
            }
        }
    }

    private void LateUpdate()
    {
        // Catches a Redraw raised later in the same frame, after this Update ran, so the window is
        // rebuilt before it renders.
        if (dirtyRedraw)
        {
            DirtyRedraw();
        }
    }

    /// <summary>
    /// Perk icons cloned by DirtyRedraw and destroyed at the start of each rebuild.
    /// </summary>
    private List<GameObject> PerkObjects = new List<GameObject>();

    /// <summary>
    /// The highest bar value shown so far in the current run of work, used by Update to keep the
    /// bar from going back; -1 means it has been reset.
    /// </summary>
    private float prevTime = -1f;
}
