/*
 * Builds a hover tooltip from a localized text in which the placeholders #VALUE0, #VALUE1 and so
 * on are replaced by the current key bindings of one input group.
 */
using Localization;
using UnityEngine.EventSystems;
using UnityEngine.UI;


public class InputControllerTooltipHelper : TooltipHelper
{
    public string GroupId;
    public int ShowKeys = 1;

    public override void OnPointerEnter(PointerEventData eventData)
    {
        hovered = true;

        // If none of the four side flags is set, only hovered is recorded and no tooltip appears.
        if (!Top && !Bot && !Left && !Right)
        {
            return;
        }

        if (Controller.Tooltip == null)
        {
            return;
        }

        string targetString = Localization.TextResources.GetString(Key);

        // With ShowKeys 2, #VALUE0 gets Keys[GroupId][0] and #VALUE1 gets Keys[GroupId][1]. Each
        // key uses its localized name under key text plus _KEYBIND when that resource exists, and
        // its raw text otherwise.
        for (int i = 0; i < ShowKeys; i++)
        {
            string keyText = Model.GlobalData.InputController.Keys[GroupId][i].ToString();
            if (TextResources.IsKeyExists(keyText + "_KEYBIND"))
            {
                keyText = Localization.TextResources.GetString(keyText + "_KEYBIND");
            }

            targetString = targetString.Replace("#VALUE" + i.ToString(), keyText);
        }

        Controller.Tooltip.RedrawDefaultTooltipWithText(targetString);
        Controller.Tooltip.Switch(transform.position, currentShift, selfRect);
    }
}
