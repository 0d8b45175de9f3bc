/*
 * Lists achievements as tiles in a two-column grid inside a scroll area. OnInit hides the
 * prototype and fixes the cell size at half the content width by a fifth of its initial height.
 * Reset rebuilds every tile in four passes: gained ordinary, gained hidden achievements,
 * not-gained ordinary, then not-gained hidden achievements. Records flagged Hidden are left out of
 * all four passes.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using TMPro;
using UnityEngine.UI;
using System;
using System.Collections.Generic;

public class AchievementWindow : WindowController
{
    [SceneBind("Panel/Viewport/Content/AchievementPrototype")]
    private AchievementView achievementPrototype;

    [SceneBind("Panel/Viewport/Content")]
    private GridLayoutGroup AchievementsGrid;
    [SceneBind("Panel/Viewport/Content")]
    private RectTransform AchievementsContentRect;
    private Vector2 cellSize;
    private List<AchievementView> achievements = new List<AchievementView>();

    protected override void OnInit()
    {
        base.OnInit();

        SceneBindContainer.BindObjects(this, transform);

        achievementPrototype.gameObject.SetActive(false);
        cellSize = new Vector2(AchievementsContentRect.rect.width / 2, AchievementsContentRect.rect.height / 5);
        AchievementsGrid.cellSize = cellSize;

    }

    protected override void Reset()
    {
        // The prototype is switched on only while tiles are cloned from it, and switched off again
        // at the end of Reset.
        achievementPrototype.gameObject.SetActive(true);
        foreach (var i in achievements)
            DestroyImmediate(i.gameObject);
        achievements.Clear();
        foreach (var i in ActiveComponent.StaticData.Achievements)
        {
            // The two gained passes pass true to SetData and get their real icon; the last two
            // passes pass false.
            if (i.Hidden || !ActiveComponent.Model.GlobalData.GainedAchievements.Contains(i.Id))
                continue;
            if (i.HiddenAchievement)
                continue;
            var a = UnityUtils.CloneUIElement(achievementPrototype.gameObject).GetComponent<AchievementView>();
            a.Init();
            a.SetData(i, true);
            achievements.Add(a);
        }
        foreach (var i in ActiveComponent.StaticData.Achievements)
        {
            if (i.Hidden || !ActiveComponent.Model.GlobalData.GainedAchievements.Contains(i.Id))
                continue;
            if (!i.HiddenAchievement)
                continue;
            var a = UnityUtils.CloneUIElement(achievementPrototype.gameObject).GetComponent<AchievementView>();
            a.Init();
            a.SetData(i, true);
            achievements.Add(a);
        }
        foreach (var i in ActiveComponent.StaticData.Achievements)
        {
            if (i.Hidden || ActiveComponent.Model.GlobalData.GainedAchievements.Contains(i.Id))
                continue;
            if (i.HiddenAchievement)
                continue;
            var a = UnityUtils.CloneUIElement(achievementPrototype.gameObject).GetComponent<AchievementView>();
            a.Init();
            a.SetData(i, false);
            achievements.Add(a);
        }
        foreach (var i in ActiveComponent.StaticData.Achievements)
        {
            if (i.Hidden || ActiveComponent.Model.GlobalData.GainedAchievements.Contains(i.Id))
                continue;
            if (!i.HiddenAchievement)
                continue;
            var a = UnityUtils.CloneUIElement(achievementPrototype.gameObject).GetComponent<AchievementView>();
            a.Init();
            a.SetData(i, false);
            achievements.Add(a);
        }
        // Rows round up for an odd count: 7 tiles give 3 + 1 = 4 rows, so the content height is 4
        // × cellSize.y.
        var rows = achievements.Count / 2 + achievements.Count % 2;
        AchievementsContentRect.sizeDelta = new Vector2(AchievementsContentRect.sizeDelta.x, cellSize.y * rows);
        achievementPrototype.gameObject.SetActive(false);
    }
}
