/*
 * Fills one achievement tile from an Achievement record. An unlocked one shows its own icon and
 * body text. A locked ordinary one shows its "_HIDDEN" icon variant with the real body. A locked
 * hidden achievement shows a generic icon with "???". The title is localized from the id in every
 * case.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using TMPro;
using UnityEngine.UI;

public class AchievementView : ActiveComponent
{
    [SceneBind("Icon")]
    private Image Icon;
    [SceneBind("Title")]
    private TMP_Text Title;
    [SceneBind("Body")]
    private TMP_Text Body;

    protected override void OnInit()
    {
        base.OnInit();
        SceneBindContainer.BindObjects(this, transform);

    }
    public void SetData(Achievement achievement, bool unlocked = false)
    {
        if (unlocked)
        {
            Icon.sprite = Logic.GetAchievementSprite(achievement.Id);
            Body.text = Localization.TextResources.GetString(achievement.Id + "_BODY");
        }
        else
        {
            if (!achievement.HiddenAchievement)
            {
                Icon.sprite = Logic.GetAchievementSprite(achievement.Id + "_HIDDEN");
                Body.text = Localization.TextResources.GetString(achievement.Id + "_BODY");
            }
            else
            {
                Body.text = "???";
                Icon.sprite = Logic.GetAchievementSprite("HIDDEN_ACHIEVEMENT");
            }
        }
        Title.text = Localization.TextResources.GetString(achievement.Id + "_TITLE");
    }
}
