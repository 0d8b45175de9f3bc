/*
 * One row of the scenario editor's cat list: it shows the cat's icon and localized name, and its
 * toggle adds or removes the cat key in AllowedCatsInScenario.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using TMPro;

public class CatObject : ActiveComponent {

    string curKey = string.Empty;

    [SceneBind("Icon", true)]
    Image Icon;
    [SceneBind("Title", true)]
    TMP_Text Title;
    [SceneBind("CatActivate", true)]
    Toggle CatActivate;

    protected override void OnInit()
    {
        SceneBindContainer.BindObjects(this, transform);
    }

    /// <summary>
    /// Sets isOn before adding the listener, so the toggle's initial state does not run
    /// ValueChanged.
    /// </summary>
    public void SetData(string catKey)
    {
        curKey = catKey;
        Icon.sprite = Logic.GetItemSprite(catKey + "_DEFAULT");
        Title.text = Localization.TextResources.GetString(catKey + "_NAME");

        CatActivate.isOn = ActiveComponent.Model.CurrentData.AllowedCatsInScenario.Contains(catKey);
        CatActivate.onValueChanged.AddListener(ValueChanged);
    }

    /// <summary>
    /// Ignores the value it is given and flips the key's membership based on what the list
    /// currently holds.
    /// </summary>
    void ValueChanged(bool value)
    {
        if(!ActiveComponent.Model.CurrentData.AllowedCatsInScenario.Contains(curKey))
        {
            ActiveComponent.Model.CurrentData.AllowedCatsInScenario.Add(curKey);
        }
        else
        {
            ActiveComponent.Model.CurrentData.AllowedCatsInScenario.Remove(curKey);
        }
    }
}
