/*
 * Renders one entry of the event list and turns clicks on it into changes to
 * Model.CurrentData.Events. SetData fills the icon, texts, tooltip and indicator from an Event. It
 * wires the icon button to a wiki page, character item, trading organization, territory or
 * research upgrade, taking the first flag set in that order; a comics key overrides all of these.
 * Right-clicking removes the event by its stored list index, and a left click runs an optional
 * supplied action and then removes it. While the entry is hovered, Update keeps a marker over the
 * event's world coordinate.
 */
using Localization;
using TMPro;
using Unity.Components.Events;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class EventButton : ActiveComponent, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
{
    /// <summary>
    /// Index of this button's event in Model.CurrentData.Events, as given by the caller; every
    /// RemoveAt in this class uses it.
    /// </summary>
    private int id;
    private bool hovered;
    /// <summary>
    /// Negative components mean no map coordinate was set, so the hover marker stays hidden.
    /// </summary>
    private Vector3 povPosition = -Vector3.one;
    /// <summary>
    /// Optional action for left clicks; when it is null, a left click does not remove the event.
    /// </summary>
    private WeakEvent leftClickEvent;

    [SceneBind("Icon")] private Image icon;
    [SceneBind("ExtraClick")] private Image ExtraClick;
    [SceneBind("ExtraClick")] private HoverHelper ExtraClickHover;
    [SceneBind("Icon/Back")] private Image ExtraBack;
    [SceneBind("Icon/Back/Extra")] private Image Extra;
    [SceneBind("POV")] private Image pov;
    [SceneBind("Indicator")] private Image Indicator;
    [SceneBind("Text")] private TMP_Text text;
    [SceneBind("Title")] private TMP_Text title;
    [SceneBind("Comics")] private Button Comics;
    [SceneBind("Icon")] private TooltipHelper tooltip;
    [SceneBind("Icon")] private HoverHelper tooltipHover;
    
    [SceneBind("Icon")] private Button button;

    protected override void OnInit()
    {
        SceneBindContainer.BindObjects(this, transform);
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Right)
        {
            Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
            Model.CurrentData.Events.RemoveAt(id);
            Model.OnEventsUpdated.Invoke();
        }

        if (eventData.button == PointerEventData.InputButton.Left && leftClickEvent != null)
        {
            leftClickEvent.Invoke();
            Model.CurrentData.Events.RemoveAt(id);
            Model.OnEventsUpdated.Invoke();
        }
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (tooltip != null && !tooltip.hovered)
            Controller.Tooltip.Disable();
        // The marker shows only when SetData stored a non-negative world position.
        if (povPosition.x >= 0 && povPosition.y >= 0)
        {
            hovered = true;
            pov.gameObject.SetActive(true);
        }
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        Controller.Tooltip.Disable();
        hovered = false;
        pov.gameObject.SetActive(false);
    }

    public void SetData(Event ev, int id, WeakEvent leftClickEvent = null)
    {
        // Falls back to the TooltipHelper on the icon's object when binding left the field null.
        if (tooltip == null) tooltip = icon.gameObject.GetComponent<TooltipHelper>();
        this.id = id;
        this.leftClickEvent = leftClickEvent;
        if (ev.IconTooltip)
        {
            tooltip.Key = ev.Key + "_NAME";
            tooltip.enabled = true;
        }
        else if (tooltip != null)
        {
            tooltip.enabled = false;
        }
        
        if (Indicator != null)
        {
            if (string.IsNullOrEmpty(ev.IndicatorColorKey))
                Indicator.gameObject.SetActive(false);
            else
            {
                Indicator.gameObject.SetActive(true);
                Indicator.color = Logic.GetUIColorAsNormalizaedFloat(ev.IndicatorColorKey);
            }
        }

        // Only the first matching destination flag wires the button; when none is set, the button
        // is disabled.
        if (ev.ToWiki)
        {
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(() =>
            {
                Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
                Controller.OpenHelp();
                Controller.WikiViewController.RedrawPage(ev.Key);
                Controller.OnWikiPageOpened(ev.Key);
                Controller.WikiViewController.ForceRedraw();
            });
            button.enabled = true;
        }
        else if (ev.ToCharacter)
        {
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(() =>
            {
                Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
                Controller.OpenCharacter();
                // Finds the character layer whose options contain the event key and selects that
                // item within it.
                var curLayerId = StaticData.CharacterLayers.Find(l => l.Options.Contains(ev.Key)).Id;
                Controller.CharacterCreation.ChooseCategory(curLayerId);
                Controller.CharacterCreation.ChoseItemInCategoryClick(curLayerId, ev.Key);
            });
            button.enabled = true;
        }
        else if (ev.ToTradingOrg)
        {
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(() =>
            {
                Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
                var curOrg = StaticData.TradingOrganizations.Find(i => i.Id == ev.Key);
                Controller.OpenTrading();
                Controller.ResearchView.TradingView.RedrawOrganization(curOrg.Id);
                // Shows the receipts of the tier one below GetTierInProgress and selects the tier
                // stored on the event, so the event must be a TradingTierUnlockedEvent.
                Controller.ResearchView.TradingView.RedrawRecieptsInTier(curOrg.Id, curOrg.GetTierInProgress()-1);
                Controller.ResearchView.TradingView.SetSelected(ev.Key, ((TradingTierUnlockedEvent) ev).Tier);
            });
            button.enabled = true;
        }
        else if (ev.ToTerritory)
        {
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(() =>
            {
                Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
                Controller.OpenTerritory(((TerritoryCanBeBoughtEvent) ev).TerritoryId);
            });
            button.enabled = true;
        }
        else if (ev.ToResearch)
        {
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(() =>
            {
                Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
                var up = Model.CurrentData.Upgrades.Find(i => i.Id == ev.Key);
                Model.SelectedResearch = Model.CurrentData.Researches.Find(i => i.Id == up.ParentId);
                Controller.ResearchView.SetSelectedUpgrade(up);
                Controller.OpenResearch();
            });
            button.enabled = true;
        }
        else
        {
            button.enabled = false;
        }

        icon.sprite = Logic.GetSprite(ev.SpriteKey);
        if (icon.sprite == null)
        {
            // When no sprite exists under SpriteKey, a key of exactly four '#'-separated parts is
            // passed to GenerateResearcherSprite; any other shape leaves the sprite null.
            var dataType = ev.SpriteKey.Split('#');

            if (dataType.Length == 4)
            {
                icon.sprite = Logic.GenerateResearcherSprite(dataType[0], dataType[1], dataType[2], dataType[3]);
            }
        }

        if (!string.IsNullOrEmpty(ev.ExtraKey))
        {
            ExtraBack.gameObject.SetActive(true);
            Extra.sprite = Logic.GetSprite(ev.ExtraKey);
            Extra.color = Logic.GetUIColorAsNormalizaedFloat(ev.ExtraColorKey);
        }

        text.text = TextResources.GetString(ev.TextKey);
        if (title != null)
            title.text = TextResources.GetString(ev.TitleKey).Replace("#KEY", TextResources.GetString(ev.Key));
        // Each "#VALUE" placeholder plus an index is replaced by ReplaceKeys at that index,
        // localized when the key exists and used raw otherwise; for example, ReplaceKeys[1] fills
        // "#VALUE1".
        for (var i = 0; i < ev.ReplaceKeys.Count; i++)
        {
            var rKey = ev.ReplaceKeys[i];
            if (TextResources.IsKeyExists(rKey))
                rKey = TextResources.GetString(rKey);
            text.text = text.text.Replace("#VALUE" + i, rKey);
        }

        if (this.Comics != null)
        {
            this.Comics.gameObject.SetActive(false);
            // A comics key replaces any destination set above. The icon takes the Comics button's
            // sprite, and a click removes this event by reference rather than by id before opening
            // the comics.
            if (!string.IsNullOrEmpty(ev.ComicsKey))
            {
                button.image.sprite = this.Comics.image.sprite;
                button.onClick.RemoveAllListeners();
                var buf = ev;
                button.onClick.AddListener(() =>
                {
                    Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
                    Model.CurrentData.Events.Remove(buf);
                    Model.OnEventsUpdated.Invoke();
                    Controller.Tooltip.Disable();
                    Controller.OpenComics(ev.ComicsKey);
                });
                button.enabled = true;
            }
        }

        pov.gameObject.SetActive(false);
        // Converted to world space once here; Update projects it to the screen every frame.
        if (ev.Coordinate.x >= 0 && ev.Coordinate.y >= 0)
            povPosition = Logic.GetWorldPosition(ev.Coordinate);
        // ExtraClick is shown only when the icon button is clickable.
        if (button != null && ExtraClick != null)
            ExtraClick.gameObject.SetActive(button.enabled);
    }

    private void Update()
    {
        // Without an ExtraClick hover helper, only this button's own hover moves the marker, and
        // right-click removal is left to OnPointerClick.
        if (ExtraClickHover == null)
        {
            if (hovered)
                if (povPosition.x >= 0 && povPosition.y >= 0)
                {
                    // The world point is projected through the main camera and then passed through
                    // ClipUIPositionToCanvas before it places the marker.
                    var position = Logic.ClipUIPositionToCanvas(RectTransformUtility.WorldToScreenPoint(Camera.main, povPosition));
                    pov.gameObject.transform.position = position;
                }
            return;
        }

        if (hovered || ExtraClickHover.Hovered || tooltipHover.Hovered)
        {
            if (povPosition.x >= 0 && povPosition.y >= 0)
            {
                var position = Logic.ClipUIPositionToCanvas(RectTransformUtility.WorldToScreenPoint(Camera.main, povPosition));
                pov.gameObject.transform.position = position;
            }
        }

        // A right mouse press while over ExtraClick or the icon also removes the event, alongside
        // the handling in OnPointerClick.
        if (ExtraClickHover.Hovered || tooltipHover.Hovered)
            if (Input.GetMouseButtonDown(1))
            {
                Model.CurrentData.Events.RemoveAt(id);
                Model.OnEventsUpdated.Invoke();
            }
    }
}
