/*
 * Shows tutorials in a two-column grid by cloning a hidden prototype view. Init sizes cells from
 * the content rect; each opening runs Reset, which destroys earlier clones and strips path
 * prefixes from the client's tutorial names. It then clones one view per static tutorial whose Id
 * matches a name, in static-data order, and stretches the content height to fit.
 */
using System.Collections.Generic;
using UnityEngine.UI;
using UnityEngine;

public class TutorialWindow : WindowController
{
    [SceneBind("Panel/Viewport/Content/TutorialPrototype")]
    private TutorialView tutorialPrototype;
    [SceneBind("Panel/Viewport/Content")]
    private GridLayoutGroup AchievementsGrid;
    [SceneBind("Panel/Viewport/Content")]
    private RectTransform TutorialsContentRect;

    private List<TutorialView> tutorials = new List<TutorialView>();
    private Vector2 cellSize;

    protected override void OnInit()
    {
        base.OnInit();
        SceneBindContainer.BindObjects(this, transform);
        tutorialPrototype.gameObject.SetActive(false);
        // E.g. an 800x1000 content rect gives 400x200 cells, so five rows fit the visible height.
        cellSize = new Vector2(TutorialsContentRect.rect.width / 2, TutorialsContentRect.rect.height / 5);
        AchievementsGrid.cellSize = cellSize;
    }

    protected override void Reset()
    {
        // The prototype is active only while cloning and is hidden again at the end.
        tutorialPrototype.gameObject.SetActive(true);
        foreach (TutorialView tutorial in tutorials)
        {
            DestroyImmediate(tutorial.gameObject);
        }
        tutorials.Clear();
        var tutorialIds = ClientDataController.GetAllTutorialNames();
        var fixTutorialIds = new List<string>();
        foreach (var id in tutorialIds)
        {
            // Keeps the text after the last slash, so "a/b/intro" becomes "intro"; a name without
            // slashes stays whole.
            var buff = id.Split('/');
            fixTutorialIds.Add(buff[buff.Length - 1]);
        }
        foreach (var achievementData in ActiveComponent.StaticData.Tutorials)
        {
            var index = fixTutorialIds.FindIndex(t => t == achievementData.Id);

            if (index >= 0)
            {
                var viewGo = UnityUtils.CloneUIElement(tutorialPrototype.gameObject);
                var view = viewGo.GetComponent<TutorialView>();
                view.Init();
                view.SetData(fixTutorialIds[index]);
                tutorials.Add(view);
            }
        }

        // Rows count all names, not only matched ones: 5 names give 2 + 1 = 3 rows.
        var rows = tutorialIds.Length / 2 + tutorialIds.Length % 2;

        TutorialsContentRect.sizeDelta = new Vector2(TutorialsContentRect.sizeDelta.x, cellSize.y * rows);
        tutorialPrototype.gameObject.SetActive(false);
    }
}
