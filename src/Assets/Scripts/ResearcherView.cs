/*
 * Shows one researcher's card: portrait, dossier text, salary, writing time, perks, hire cost in
 * money and items, per-category research scores and a hire button. SetData fills every element
 * from a Researcher, binds the hire click handler and ends by calling Redraw. Redraw runs again on
 * each simulation tick while a Hired marker exists, and Update runs every frame; both can only
 * hide the hire button, never show it. Perk clones are rebuilt on each SetData, while cost-item
 * and category clones are pooled and reused. OnInit must bind the fields before SetData runs.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;

public class ResearcherView : ActiveComponent
{
    /// <summary>
    /// Paths are resolved under this transform by BindObjects in OnInit; most targets are
    /// null-checked before use, but CatFace, Name, BaseTimeWriting, PerkPrototype, NoPerksText and
    /// categoryPrototype are used directly.
    /// </summary>
    [SceneBind("Researcher/CatFace")]
    protected Image CatFace;
    [SceneBind("Researcher/TwitchBack")]
    protected RectTransform TwitchBack;

    [SceneBind("ResearcherDossier/Name")]
    protected TMP_Text Name;
    [SceneBind("ResearcherDossier/Origin")]
    protected TMP_Text Origin;
    [SceneBind("ResearcherDossier/Education")]
    protected TMP_Text Education;
    [SceneBind("ResearcherDossier/Positions")]
    protected TMP_Text Positions;
    [SceneBind("Skills/SalaryRow/Salary")]
    protected TMP_Text Salary;
    [SceneBind("Skills/BaseTimeWriting")]
    protected TMP_Text BaseTimeWriting;
    [SceneBind("Skills/PerkContainer/PerkPrototype")]
    protected RectTransform PerkPrototype;

    [SceneBind("Skills/PerkContainer/NoPerksText")]
    protected TMP_Text NoPerksText;
    [SceneBind("HireBtn")]
    public Button Hire;
    [SceneBind("DormitoryFull")]
    protected Button DormitoryFull;
    [SceneBind("HireBtnNoMoney")]
    protected RectTransform HireBtnNoMoney;
    [SceneBind("Hired")]
    protected RectTransform Hired;
    [SceneBind("InALab")]
    protected RectTransform InALab;
    [SceneBind("HireCost/Money/Cou")]
    protected TMP_Text HireText;
    [SceneBind("HireCost/ItemProtopype")]
    protected RectTransform ItemProtopype;
    [SceneBind("HireCost/Item")]
    protected RectTransform Item;
    [SceneBind("RemoveFromLabBtn")]
    public Button RemoveFromLab;
    [SceneBind("Laboratory")]
    public Image Laboratory;
    [SceneBind("Laboratory/Icon")]
    public Image LaboratoryIcon;

    [SceneBind("Selected")]
    public Image Selected;

    [SceneBind("ResearchStats/Categories/CategoryPrototype")]
    protected RectTransform categoryPrototype;

    /// <summary>
    /// Pool of ItemProtopype clones for hire costs; it only grows, and surplus entries are hidden
    /// rather than destroyed.
    /// </summary>
    List<GameObject> resourcesHire = new List<GameObject>();


    /// <summary>
    /// One categoryPrototype clone per research tag, built once, indexed in the same order as
    /// Logic.GetAllResearchTags.
    /// </summary>
    List<GameObject> tags = new List<GameObject>();

    /// <summary>
    /// Perk icon clones, destroyed and recreated on every SetData.
    /// </summary>
    List<GameObject> PerkObjects = new List<GameObject>();


    [SceneBind("ResearcherDossier/NameNoKatz")]
    protected RectTransform NameNoKatz;

    [SceneBind("ResearcherDossier/NameNoKatz/CatName")]
    public TMP_InputField NameNoKatzCatName;


    public Button SelfBtn;


    protected override void OnInit()
    {
        SceneBindContainer.BindObjects(this, transform);

        SelfBtn = GetComponent<Button>();

        // The static Item is hidden because cost entries come from ItemProtopype clones instead.
        if (Item != null)
            Item.gameObject.SetActive(false);
        if (DormitoryFull != null)
        {
            DormitoryFull.onClick.AddListener(Controller.ResearchView.OpenDormintory);
        }
    }

    /// <summary>
    /// Set by SetData and read later by Update, Redraw, the name field handler and the hire click
    /// handler.
    /// </summary>
    Researcher curResearcher;

    bool curHired;


    /// <summary>
    /// Defers writing the name field to the next Update. SetData removes the field's listeners
    /// first and Update re-adds the handler only after setting the text, so the write does not
    /// trigger OnNameInputFieldChanged.
    /// </summary>
    bool dirtyRedraw;


    /// <summary>
    /// Renames the shown researcher and sets NameId to -1. If the upper-cased input equals the Id
    /// of a Unique researcher in StaticData, that researcher's data is copied in and the card is
    /// redrawn as hired; for example, typing "abc" matches a unique Id "ABC".
    /// </summary>
    void OnNameInputFieldChanged(string val)
    {
        curResearcher.Name = val;
        curResearcher.NameId = -1;
        foreach (Researcher k in StaticData.Researchers)
        {
            if (k.Unique && k.Id == val.ToUpperInvariant())
            {
                curResearcher.UpdateFromCat(k);
                SetData(curResearcher, true);
                break;
            }
        }
    }


    private void Update()
    {
        if(dirtyRedraw)
        {
            if(NameNoKatzCatName != null)
            {
                NameNoKatzCatName.text = curResearcher.GetActualName();
                NameNoKatzCatName.ForceLabelUpdate();
                // Safe to add on each deferred refresh, because SetData clears all listeners
                // before setting dirtyRedraw.
                if (NameNoKatzCatName != null) NameNoKatzCatName.onValueChanged.AddListener(OnNameInputFieldChanged);
            }
            dirtyRedraw = false;
        }

        // Only hides an active Hire button; showing it again is left to SetData.
        if ( Hire!=null && Model!=null && Model.CurrentData!=null && Hire.gameObject.activeSelf)
        {
            // Full means Researchers.Count >= DormintoryTier, e.g. tier 5 with 5 researchers hides
            // Hire; having no monument on the map also hides it.
            if (Model.CurrentData.Researchers.Count >= Model.CurrentData.DormintoryTier || !Logic.HasMonumentOnMap())
            {
                Hire.gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Fills the card for a researcher; hired marks one already employed, which hides Hire and
    /// shows the Hired marker.
    /// </summary>
    public virtual void SetData(Researcher researcher,bool hired = false)
    {
        // Shown by default; it is hidden only after a successful hire or when Redraw sees the
        // researcher is already hired.
        if (HireBtnNoMoney != null)
            HireBtnNoMoney.gameObject.SetActive(true);

        if(Hire !=null)
            Hire.gameObject.SetActive(Logic.HasMonumentOnMap());

        if (DormitoryFull!=null)
            DormitoryFull.gameObject.SetActive(false);

        if (TwitchBack != null)
            TwitchBack.gameObject.SetActive(researcher.TwitchCat);

        dirtyRedraw = true;
        if (NameNoKatzCatName != null) NameNoKatzCatName.onValueChanged.RemoveAllListeners();

        curResearcher = researcher;
        curHired = hired;

        if (Hire != null)
            Hire.gameObject.SetActive(!curHired && Logic.HasMonumentOnMap());


        CatFace.sprite = Logic.GenerateResearcherSprite(researcher);

        // Mirrors the portrait by the Id hash: an even hash keeps normal scale, and an odd one
        // (remainder 1 or -1) flips it horizontally.
        CatFace.transform.localScale = researcher.Id.GetHashCode() % 2 == 0 ? Vector3.one : new Vector3(-1, 1, 1);

        Name.text = Localization.TextResources.GetString("NAME_IN_LAB") + ": " + curResearcher.GetActualName();

        if(NameNoKatz != null)
        {
            // The editable name field is shown for every Id except "DRKATZ"; the static Name label
            // is visible only when that field is hidden.
            NameNoKatz.gameObject.SetActive(curResearcher.Id != "DRKATZ");
            Name.gameObject.SetActive(!NameNoKatz.gameObject.activeSelf);
        }



        if (Origin != null)
            Origin.text = Localization.TextResources.GetString("ORIGIN_IN_LAB") + ": " + Logic.GetCatText(researcher.Origin, researcher.OriginId);
        if (Education != null)
            Education.text = Localization.TextResources.GetString("EDUCATION_IN_LAB") + ": " + Logic.GetCatText(researcher.Education, researcher.EducationId);
        if (Positions != null)
            Positions.text = Localization.TextResources.GetString("POSITIONS_IN_LAB") + ": " + Logic.GetCatText(researcher.Positions, researcher.PositionsId);

        if (Salary != null)
            Salary.text = researcher.MoneyPerArticle.ToString();

        // Shows WorkTime halved, e.g. WorkTime 7 displays as "3.5".
        BaseTimeWriting.text = Localization.TextResources.GetString("BASE_TIME_WRITING") + ": " + (researcher.WorkTime/2.0).ToString() + " " + Localization.TextResources.GetString("SEC");

        foreach (GameObject pr in PerkObjects)
        {
            // DestroyImmediate removes old perk icons at once, before the new ones are cloned into
            // the same container.
            DestroyImmediate(pr);
        }
        PerkObjects.Clear();

        if(researcher.Perks.Count>0)
        {
            NoPerksText.gameObject.SetActive(false);
            // The prototype is active only while cloning and hidden afterwards, so only clones
            // stay visible.
            PerkPrototype.gameObject.SetActive(true);
            foreach(string p in researcher.Perks)
            {
                GameObject g = UnityUtils.CloneUIElement(PerkPrototype.gameObject);
                g.GetComponent<TooltipHelper>().Key = p;
                g.transform.Find("Icon").GetComponent<Image>().sprite = Logic.GetSprite("UI/Perks/" + p);
                PerkObjects.Add(g);
            }
            PerkPrototype.gameObject.SetActive(false);
        } else
        {
            PerkPrototype.gameObject.SetActive(false);
            NoPerksText.gameObject.SetActive(true);
        }


        if (HireText != null)
        {
            HireText.text = researcher.MoneyHire.ToString();
            // Money equal to the cost counts as affordable; only a strictly higher cost gets the
            // warning color.
            HireText.color = researcher.MoneyHire <= Model.CurrentData.FullMoney ? Color.white : Logic.GetUIColorAsNormalizaedFloat("NO_HIRE_BUY_RESOURCES");

            ItemProtopype.gameObject.SetActive(true);

            // Grows the pool to the number of required items: with 2 pooled and 3 needed, one
            // clone is made; with 1 needed, none are made and the extra entry is hidden below.
            for (int i = resourcesHire.Count; i < researcher.ResourcesHire.Count; i++)
            {
                GameObject g = UnityUtils.CloneUIElement(ItemProtopype.gameObject);
                resourcesHire.Add(g.gameObject);
            }

            ItemProtopype.gameObject.SetActive(false);

            int itemCount = 0;
            foreach (KeyValuePair<string, int> res in researcher.ResourcesHire)
            {
                GameObject nitem = resourcesHire[itemCount];
                Transform ni = nitem.transform.Find("Icon");
                nitem.gameObject.GetComponent<TooltipHelper>().Key = res.Key + "_NAME";
                ni.GetComponent<Image>().sprite = Logic.GetItemSprite(res.Key);
                TMP_Text nicou = nitem.transform.Find("Cou").GetComponent<TMP_Text>();
                nicou.text = "x" + res.Value;
                // Each item count is compared against the pocket count from CountAtLeastQuality
                // and turns to the warning color when the pocket holds fewer.
                nicou.color = res.Value <= Model.CurrentData.PlayerPocket.CountAtLeastQuality(res.Key) ? Color.white : Logic.GetUIColorAsNormalizaedFloat("NO_HIRE_BUY_RESOURCES");

                nitem.gameObject.SetActive(true);
                itemCount++;
            }

            for (int i = itemCount; i < resourcesHire.Count; i++)
            {
                resourcesHire[i].gameObject.SetActive(false);
            }

        }

        // Removing before the conditional add keeps at most one Redraw subscription across
        // repeated SetData calls; OnDestroy removes it under the same Hired condition.
        Model.OnSimulationTick.RemoveListener(Redraw);
        if (Hired != null)
        {
            Hired.gameObject.SetActive(hired);
            Model.OnSimulationTick.AddListener(Redraw);
        }

        // Category rows are created only on the first call; the loops below index tags by
        // position, so they depend on GetAllResearchTags returning the same tags in the same
        // order.
        if (tags == null || tags.Count == 0)
        {
            categoryPrototype.gameObject.SetActive(true);
            foreach (string res in Logic.GetAllResearchTags())
            {
                GameObject g = UnityUtils.CloneUIElement(categoryPrototype.gameObject);
                g.transform.Find("Icon").GetComponent<Image>().sprite = Logic.GetSprite("UI/Categories/" + res);
                tags.Add(g);
                Transform use = g.transform.Find("Use");

                if (use != null)
                    use.gameObject.SetActive(false);
            }
            categoryPrototype.gameObject.SetActive(false);
        }


        {
            int itemCount = 0;
            foreach (string res in Logic.GetAllResearchTags())
            {
                GameObject nitem = tags[itemCount];

                string tt = res +  "_TAB_NAME";

                // Favorite categories get the favorite tooltip text; the others get the tab name.
                if (researcher.CategoryProficiencies.Contains(res) ) tt = res + "_FAVORITE_TEXT";
                nitem.GetComponent<TooltipHelper>().Key = tt;


                itemCount++;
            }

        }


        {
            int itemCount = 0;
            foreach (string res in Logic.GetAllResearchTags())
            {
                GameObject nitem = tags[itemCount];


              // CategoryStats must hold a value for every tag; the score is rounded to the nearest
              // integer.
              nitem.transform.Find("Score").GetComponent<TMP_Text>().text = Mathf.RoundToInt(researcher.CategoryStats[res]).ToString();
                nitem.transform.Find("Favorite").gameObject.SetActive(researcher.CategoryProficiencies.Contains(res));

                itemCount++;
            }
        }

        // Use markers are updated only while the research lab window is open; otherwise they keep
        // their previous state, hidden on creation.
        if(Controller.ResearchLabWindow.gameObject.activeSelf)
        {
            // Looks up the current research first among Researches, then among Upgrades, where the
            // last matching upgrade wins.
            BuildingData curBD = null;
            BuildingUpgrade curUp = null;
            foreach (BuildingData k in Model.CurrentData.Researches)
            {
                if (k.Id == Model.CurrentData.CurrentResearchId)
                {
                    curBD = k; break;
                }
            }
            if (curBD == null)
            {
                foreach (BuildingUpgrade k in Model.CurrentData.Upgrades)
                {
                    if (k.Id == Model.CurrentData.CurrentResearchId) {
                        curUp = k;
                    }
                }
            }
            
            List<string> curBDCategories = new List<string>();

            if(curUp!=null)
            {
                // For an upgrade, the parent research's categories are used with "UPGRADE" dropped
                // and appended once at the end, so it appears exactly once.
                curBD = Model.CurrentData.Researches.Find(i => i.Id == curUp.ParentId);
                foreach(string k in curBD.Categories)
                {
                    if (k != "UPGRADE")
                        curBDCategories.Add(k);
                }
                curBDCategories.Add("UPGRADE");
            }
            else if (curBD != null)
                curBDCategories = curBD.Categories;

            List<string> allCategoryTags = Logic.GetAllResearchTags();

            for (int i = 0; i < allCategoryTags.Count; i++)
            {
                Transform use = tags[i].transform.Find("Use");
                if (use == null)
                    continue;
                // If neither a research nor an upgrade matched, the category list is empty and
                // every marker is hidden, so curBD is never read below.
                use.gameObject.SetActive(curBDCategories.Contains(allCategoryTags[i]));   
                    
                if (use.gameObject.activeSelf )
                {
                    Image useImage = use.GetComponent<Image>();

                    // With complexity 40, a stat of 40 shows the enough color, while 39.5 shows
                    // the forced color if AddBadResearchers is set, else the not-enough color.
                    if (researcher.CategoryStats[allCategoryTags[i]] >=  curBD.ResearchComplexity )
                    {
                        useImage.color = Logic.GetUIColorAsNormalizaedFloat("ENOUGH_RESEARCH_POINTS");
                    }
                    else {
                        if(Model.CurrentData.AddBadResearchers)
                        {
                            useImage.color = Logic.GetUIColorAsNormalizaedFloat("FORCED_RESEARH_POINTS");
                        } else
                        {
                            useImage.color = Logic.GetUIColorAsNormalizaedFloat("NOT_ENOUGH_RESEARCH_POINTS");
                        }
                    }
                }
            }
        }


        if (Hire != null)
        {
            if (!hired)
                Hire.gameObject.SetActive(Logic.HasMonumentOnMap());

            // Clearing first leaves exactly one handler, bound to the researcher of the latest
            // SetData call.
            Hire.onClick.RemoveAllListeners();

            // The click itself checks only money; the dormitory and item limits rely on Redraw
            // having already hidden the button.
            Hire.onClick.AddListener(() => {

                if (Model.CurrentData.FullMoney >= researcher.MoneyHire)
                {


                    Sound.Play("HIRE_SOUND", SoundGroup.UI);


                    foreach (Quest k in Model.CurrentData.Quests)
                    {
                        if (k.IsHire())
                        {
                            k.Inc();
                            Model.QuestsUpdated = true;
                        }
                    }

                    Logic.UnlockAchievement("HIRE_RESEARCHER");

                    if (researcher.Developer)
                    {
                        Logic.UnlockAchievement("HIRE_DEVELOPER");
                    }

                    if (Hired != null)
                        Hired.gameObject.SetActive(true);

                    // Marks the first tavern slot with the same Id as hired;
                    // TavernResearhcersHired is indexed in parallel with TavernResearchers.
                    for (int i = 0; i < Model.CurrentData.TavernResearchers.Count; i++)
                    {
                        if (Model.CurrentData.TavernResearchers[i].Id == researcher.Id)
                        {
                            Model.CurrentData.TavernResearhcersHired[i] = true;
                            break;
                        }
                    }

                    Researcher cat = researcher;
                    Model.CurrentData.Researchers.Add(cat);
                    // Checked after the add, so the achievement unlocks when the count reaches 10.
                    if (Model.CurrentData.Researchers.Count >= 10)
                    {
                        Logic.UnlockAchievement("10_RESEARCHERS");
                    }
                    if (cat.Unique)
                    {
                        Model.CurrentData.HiredUniqueCats.Add(cat.Id);
                    }

                    Model.CurrentData.FullMoney = Model.CurrentData.FullMoney - cat.MoneyHire;

                    // Items are taken by curResearcher's ResourcesHire through RemoveLowestItems
                    // with quality 0 and the required count, and the pocket is then flagged as
                    // updated.
                    foreach (KeyValuePair<string, int> res in curResearcher.ResourcesHire)
                    {

                        if(res.Key == "CAT_HOUSE")
                        {
                            Logic.UnlockAchievement("HIRE_RESEARCHER_HOUSE");
                        }

                        Model.CurrentData.PlayerPocket.RemoveLowestItems(res.Key, 0, res.Value);
                    }

                    Model.CurrentData.PlayerPocket.PocketUpdated = true;

                    HireBtnNoMoney.gameObject.SetActive(false);
                    Hire.gameObject.SetActive(false);

                    // While the suggestion window is open, the head of SuggestedResearchersQueue
                    // is removed; windows close when the queue empties, otherwise the suggestion
                    // view redraws.
                    if(Controller.ResearcherSuggestion.gameObject.activeSelf)
                    {
                        Model.CurrentData.SuggestedResearchersQueue.RemoveAt(0);
                        Controller.EventsView.ForceRedraw();
                        Controller.ResearchView.TavernView.ForceRedraw();

                        if (Model.CurrentData.SuggestedResearchersQueue.Count == 0)
                            Controller.CloseWindows();
                        else
                        {
                            
                            Controller.ResearcherSuggestion.ForceRedraw();
                        }
                    }


                    // Places the new hire in the first lab, in ReseachLabsIds and list order,
                    // whose territory value is 0, that has no researcher and is not a blueprint;
                    // return stops after one placement, and if none fits the researcher stays
                    // unassigned.
                    foreach (string id in Model.ReseachLabsIds)
                    {
                        foreach (Building k in Model.CurrentData.BuildingsDict[id])
                        {
                            if (Model.CurrentData.Territories[k.Coordinate.x, k.Coordinate.y] == 0 && !(k as ResearchLab).HasResearcher() && !k.Blueprint)
                            {
                                (k as ResearchLab).SetResearcher(researcher);
                                return;
                            }
                        }
                    }
                }
            });

        }
        // True when any lab holds this same Researcher instance, compared by reference; break
        // leaves only the inner loop, but the flag stays set.
        bool inL = false;

        foreach (string id in Model.ReseachLabsIds)
        {
            foreach (Building k in Model.CurrentData.BuildingsDict[id])
            {
                if ((k as ResearchLab).Researcher == researcher)
                {
                    inL = true;
                    break;
                }
            }
        }


        if (InALab != null)
            InALab.gameObject.SetActive(inL);


        // Applies the hire-button checks after all fields are filled.
        Redraw();
    }

    /// <summary>
    /// Checks run in order and the first failing one hides Hire and returns: already hired (also
    /// hides HireBtnNoMoney), dormitory full (shows DormitoryFull), money short, then any item
    /// short. For example, 100 money against a cost of 120 hides Hire, and the item counts are
    /// never checked.
    /// </summary>
    protected override void Redraw()
    {
        

        if (Hire != null)
        {
            if (curHired)
            {
                HireBtnNoMoney.gameObject.SetActive(false);
                Hire.gameObject.SetActive(false);
                return;
            }

            if (Model.CurrentData.Researchers.Count >= Model.CurrentData.DormintoryTier)
            {
                Hire.gameObject.SetActive(false);
                DormitoryFull.gameObject.SetActive(true);
                return;
            }

            if (curResearcher.MoneyHire > Model.CurrentData.FullMoney)
            {
                Hire.gameObject.SetActive(false);
                return;
            }

            foreach (KeyValuePair<string, int> res in curResearcher.ResourcesHire)
            {
                if (Model.CurrentData.PlayerPocket.CountAtLeastQuality(res.Key, 0) < res.Value)
                {
                    Hire.gameObject.SetActive(false);
                    return;
                }
            }
        }
    }

    private void OnDestroy()
    {
        if(Hired!=null)
            Model.OnSimulationTick.RemoveListener(Redraw);
    }

}
