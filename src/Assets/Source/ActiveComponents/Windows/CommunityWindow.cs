/*
 * Community panel with a promo-code field and buttons for a survey, a video and rating the game,
 * plus a picture of the active promo cat. EnterPromo tries the upper-cased code as a cat sprite, a
 * menu theme and a promo character visual option. Each match records the code in
 * UnlockedPromoCodes without duplicates and saves global data. The rating button marks the game
 * rated, saves, opens the rating view and sends an analytics event.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine.Networking;
using UnityEngine.Events;
using System;
using UnityEngine.EventSystems;
using Newtonsoft.Json.Linq;

public class CommunityWindow : WindowController
{
    [SceneBind("Promo/PromoField")]
    private TMP_InputField promoField;
    [SceneBind("Promo/PromoEnter")]
    private Button promoEnter;

    [SceneBind("HelpUsBack/ShareLink")]
    private Button ShareLink;
    [SceneBind("HelpUsBack/ShareVideo")]
    private Button ShareVideo;
    [SceneBind("HelpUsBack/RateGame")]
    private Button RateGame;
    [SceneBind("HelpUsBack/Cat")]
    private Image cat;
    private MenuViewController menu;


    protected override void OnInit()
    {
        base.OnInit();

        SceneBindContainer.BindObjects(this, transform);

        promoEnter.onClick.AddListener(EnterPromo);
        // The saved promo cat is looked up under "Cats/"; if no sprite exists, the scene's default
        // image stays.
        var catSprite = Logic.GetSprite("Cats/" + ActiveComponent.Model.GlobalData.ActivePromoCat);
        if (catSprite != null)
        {
            cat.sprite = catSprite;
        }
        ShareLink.onClick.AddListener(() =>
        {
            ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
            Logic.OpenSurvey();
        });

        // menu is the first MenuViewController in the scene; EnterPromo changes its background
        // when a code names a menu theme.
        menu = GameObject.FindObjectsOfType<MenuViewController>()[0];

        ShareVideo.onClick.AddListener(() =>
        {
            ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
            Logic.OpenVideo();
        });
        RateGame.onClick.AddListener(() =>
        {
            // GameRated is stored and saved before the rating view opens, and the button hides
            // itself.
            ActiveComponent.Model.GlobalData.GameRated = true;
            ClientDataController.SaveGlobalData();
            RateGame.gameObject.SetActive(false);
            ActiveComponent.Controller.OpenRating();
            // The event records where rating was opened and how many achievements the player
            // holds.
            Dictionary<string, object> metadata = new Dictionary<string, object>();
            ActiveComponent.Model.RateGameOpened = "COMMUNITY";
            metadata.Add("place", "COMMUNITY");
            metadata.Add("achievementsCou", ActiveComponent.Model.GlobalData.GainedAchievements.Count);
            ActiveComponent.Program.Amp.Event("rateGameOpened", metadata);
        });
        RateGame.gameObject.SetActive(false);
    }

    protected override void OnACEnabled()
    {
        base.OnACEnabled();
        RateGame.gameObject.SetActive(!(ActiveComponent.Model.GlobalData.GameRated || ActiveComponent.Model.GlobalData.GainedAchievements.Count < 3));
        RateGame.gameObject.SetActive(false);
    }

    private void EnterPromo()
    {
        ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
        // Codes ignore case: "abc" is looked up as "ABC".
        string s = promoField.text.ToUpperInvariant();
        var sprite = Logic.GetSprite("Cats/" + s);
        if (sprite != null)
        {
            cat.sprite = sprite;
            if (!ActiveComponent.Model.GlobalData.UnlockedPromoCodes.Contains(s))
            {
                ActiveComponent.Model.GlobalData.UnlockedPromoCodes.Add(s);
            }
            ActiveComponent.Model.GlobalData.ActivePromoCat = s;
            ClientDataController.SaveGlobalData();
        }
        // A code can match more than one kind; each match applies on its own.
        sprite = Logic.GetSprite("MenuThemes/" + s);
        if (sprite != null)
        {
            menu.BackImg.sprite = sprite;
            if (!ActiveComponent.Model.GlobalData.UnlockedPromoCodes.Contains(s))
            {
                ActiveComponent.Model.GlobalData.UnlockedPromoCodes.Add(s);
            }
            ActiveComponent.Model.GlobalData.ActivePromoTheme = s;
            ClientDataController.SaveGlobalData();
        }
        // A visual option unlocks only when its Promo flag is set. Unlike cats and themes, nothing
        // is made active here.
        var cvo = ActiveComponent.StaticData.CharacterVisualOptions.Find(i => i.Id == s);
        if(cvo != null && cvo.Promo)
        {
            if (!ActiveComponent.Model.GlobalData.UnlockedPromoCodes.Contains(s))
            {
                ActiveComponent.Model.GlobalData.UnlockedPromoCodes.Add(s);
            }
            ClientDataController.SaveGlobalData();
        }
    }
}
