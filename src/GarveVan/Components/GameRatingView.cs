/*
 * Shows a rating panel whose five buttons light up as the pointer hovers over them. Picking one
 * sends the score to analytics, marks the game as rated in global data, saves it, and replaces the
 * question picture with a follow-up panel. A score of 5 opens the review panel. Lower scores open
 * the Discord panel, with a picture and text chosen for 4 or for 1 to 3. Enabling and disabling
 * the component keeps Model.WindowOpened in step with the window.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class GameRatingView : ActiveComponent
{
    [SceneBind("Panel/Question")]
    private RectTransform Question;
    [SceneBind("Panel/Question/CatImg")]
    private RectTransform CatImg;
    [SceneBind("Panel/Question/Rating")]
    private RectTransform Rating;
    [SceneBind("Panel/Review")]
    private RectTransform Review;
    [SceneBind("Panel/Review/ReviewText")]
    private TMPro.TMP_Text ReviewText;
    [SceneBind("Panel/Discord/DiscordText")]
    private TMPro.TMP_Text DiscordText;
    [SceneBind("Panel/Discord/CatImgLow")]
    private RectTransform CatImgLow;
    [SceneBind("Panel/Discord/CatImg4")]
    private RectTransform CatImg4;
    [SceneBind("Panel/Discord")]
    private RectTransform Discord;
    [SceneBind("Panel/ExitBtn")]
    private Button Exit;
    [SceneBind("Panel/Review/SteamButton")]
    private Button SteamButton;
    [SceneBind("Panel/Review/CancelButton")]
    private Button CancelReview;
    [SceneBind("Panel/Discord/CancelButton")]
    private Button CancelDiscord;

    /// <summary>
    /// Star buttons in score order, so index 0 holds score 1; both hover methods rely on this
    /// order.
    /// </summary>
    private List<Button> ratings = new List<Button>();

    protected override void OnInit()
    {
        base.OnInit();

        // Fills the SceneBind fields from the child paths under this transform. Every listener
        // below uses these fields, so this must run first.
        SceneBindContainer.BindObjects(this, transform);

        // Closing with the exit button counts as an answer: the flag is set, listeners are
        // notified and global data is saved.
        Exit.onClick.AddListener(() =>
        {
            Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
            Model.GlobalData.GameRated = true;
            Model.GameRated.Invoke();

            ClientDataController.SaveGlobalData();
            Disable();
        });

        // Both follow-up panels start hidden, and SetRating reveals one of them.
        Review.gameObject.SetActive(false);
        Discord.gameObject.SetActive(false);

        // Looks up children named "1" to "5" under Rating; a missing child, Button or HoverHelper
        // throws on the next member access.
        for (var i = 1; i <= 5; i++)
        {
            var t = Rating.Find(i.ToString());
            // Copies the loop counter so each lambda keeps its own score. Capturing i instead
            // would give every button the value 6 it holds after the loop.
            var id = i;
            var btn = t.GetComponent<Button>();
            btn.onClick.AddListener(() =>
            {
                Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
                SetRating(id);
            });
            ratings.Add(btn);

            var hb = btn.GetComponent<HoverHelper>();
            hb.Enter.AddListener(() =>
            {
                RatingHovered(id);
            });
            hb.Exit.AddListener(RatingUnhovered);
        }

        // Only logs and closes, without touching the rated flag. This button sits on the review
        // panel, which only SetRating with a score of 5 shows, and SetRating has already saved the
        // flag.
        SteamButton.onClick.AddListener(() =>
        {
            var data = new Dictionary<string, object>();
            data.Add("achievementsCou", Model.GlobalData.GainedAchievements.Count);
            data.Add("place", Model.RateGameOpened);
            if (Model.CurrentData != null) {
                // Tick is doubled before it is sent as timeInGame, so tick 300 is sent as 600; the
                // key is left out when no game is loaded.
                data.Add("timeInGame", Model.CurrentData.Tick * 2);
            }
            Program.Amp.Event("steamReviewOpened", data);

            Disable();
        });

        CancelReview.onClick.AddListener(() => {
            Model.GlobalData.GameRated = true;
            var data = new Dictionary<string, object>();
            data.Add("achievementsCou", Model.GlobalData.GainedAchievements.Count);
            data.Add("place", Model.RateGameOpened);
            if (Model.CurrentData != null) {
                data.Add("timeInGame", Model.CurrentData.Tick * 2);
            }
            Program.Amp.Event("steamReviewCanceled", data);

            Model.GameRated.Invoke();
            ClientDataController.SaveGlobalData();
            Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
            Disable();
        });

        CancelDiscord.onClick.AddListener(() =>
        {
            Model.GlobalData.GameRated = true;
            Model.GameRated.Invoke();
            ClientDataController.SaveGlobalData();
            Sound.Play("CANCEL_SOUND", SoundGroup.UI);
            Disable();
        });
        
        // Applies the idle look (all gray, each button with its own sprite) before the panel is
        // first shown.
        RatingUnhovered();
    }

    /// <summary>
    /// Fills every button up to the hovered one with the hovered score's sprite in white, and the
    /// rest stay gray with their own sprites. For id 3, buttons 1 to 3 show RATING_3 in white,
    /// while buttons 4 and 5 show RATING_4 and RATING_5 in gray.
    /// </summary>
    private void RatingHovered(int id)
    {
        for (var i = 0; i < ratings.Count; i++)
        {
            ratings[i].image.color = id >= i + 1 ? Color.white : Color.gray;
            ratings[i].image.sprite = id >= i + 1 ? Logic.GetSprite("Emotions/RATING_" + id) : Logic.GetSprite("Emotions/RATING_" + (i + 1));
        }
    }

    private void RatingUnhovered()
    {
        for (var i = 0; i < ratings.Count; i++)
        {
            ratings[i].image.sprite = Logic.GetSprite("Emotions/RATING_" + (i + 1));
        }

        foreach (var r in ratings)
        {
            r.image.color = Color.gray;
        }
    }

    /// <summary>
    /// Sends the gameRating event, then marks and saves the game as rated before switching panels,
    /// so the flag is stored whichever follow-up button the player presses.
    /// </summary>
    private void SetRating(int rating)
    {
        var data = new Dictionary<string, object>();
        data.Add("achievementsCou", Model.GlobalData.GainedAchievements.Count);
        if (Model.CurrentData != null) {
            data.Add("timeInGame", Model.CurrentData.Tick * 2);
        }
        data.Add("rating", rating);
        Program.Amp.Event("gameRating", data);

        Model.GlobalData.GameRated = true;
        Model.GameRated.Invoke();
        ClientDataController.SaveGlobalData();

        // Only the cat picture inside the question is hidden; the question and its rating buttons
        // stay active.
        CatImg.gameObject.SetActive(false);
        
        if (rating == 5)
        {
            Review.gameObject.SetActive(true);
        }
        else
        {
            Discord.gameObject.SetActive(true);
            // A score of 4 gets its own picture and text, while scores 1 to 3 share the low-score
            // ones.
            CatImgLow.gameObject.SetActive(rating != 4);
            CatImg4.gameObject.SetActive(rating == 4);
            DiscordText.text = rating == 4 ? Localization.TextResources.GetString("GAME_RATING_DISCORD4_TEXT") : Localization.TextResources.GetString("GAME_RATING_DISCORD1_3_TEXT");
        }
    }

    /// <summary>
    /// Hides any open tooltip and announces the window under the RATING_WINDOW key before showing
    /// it.
    /// </summary>
    protected override void OnACEnabled()
    {
        Controller.Tooltip.Disable();
        Model.WindowOpened = true;
        Model.OnWindowOpened.Invoke("RATING_WINDOW");

        gameObject.SetActive(true);
    }

    protected override void OnACDisabled()
    {
        // The window flag stays true if the in-game menu is still open underneath.
        Model.WindowOpened = Controller.InGameMenu.acEnabled;
        gameObject.SetActive(false);
    }
}
