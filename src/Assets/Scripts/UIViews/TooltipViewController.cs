/*
 * SetTexts is the one place that writes the header and description and hides the description when
 * it is empty; each Redraw method only builds strings and ends there. Every Switch overload ends
 * in Show or Hide. Show optionally clamps the position to the screen, brings the tooltip to the
 * front, and starts a fade-in only if it was not already shown; Update then raises the background
 * alpha until it reaches 1. Init is called on demand from several entry points, so any of them may
 * be the first call.
 */
using System.Collections.Generic;
using Localization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// The shared tooltip window ("UI/Tooltip"): a header line and an optional description,
// filled by the Redraw* methods and shown or hidden (and placed) by Switch.
public class TooltipViewController : ActiveComponent
{
    [SceneBind("Header")]
    protected TextMeshProUGUI header;

    [SceneBind("Description")]
    protected TextMeshProUGUI description;

    public float FadeInTime = 0.15f;

    private Image back;
    private float alpha = 1f;
    private bool fadingIn;

    protected override void OnInit()
    {
        base.OnInit();
        SceneBindContainer.BindObjects(this, transform);

        back = GetComponent<Image>();
        // Raycasts are turned off on the background and both texts so these graphics do not block
        // the pointer under them.
        if (back != null) back.raycastTarget = false;
        if (header != null) header.raycastTarget = false;
        if (description != null) description.raycastTarget = false;
    }

    protected override void OnACEnabled()
    {
        base.OnACEnabled();
        gameObject.SetActive(true);
    }

    protected override void OnACDisabled()
    {
        base.OnACDisabled();
        // Stopping the fade here means the next Show sets its own starting alpha.
        fadingIn = false;
        gameObject.SetActive(false);
    }

    // Hides the tooltip whatever state it is in and forgets what it showed.
    public void DisableTooltip()
    {
        if (!isInited)
        {
            Init();
        }

        // acEnabled is cleared directly, so the next Show sees the tooltip as hidden and starts a
        // new fade.
        acEnabled = false;
        fadingIn = false;
        SetTexts(string.Empty, string.Empty);
        gameObject.SetActive(false);
    }

    public void RedrawDefaultTooltipWithText(string text)
    {
        SetTexts(text, string.Empty);
    }

    public void Redraw(string key)
    {
        SetTexts(TextResources.GetString(key), string.Empty);
    }

    public void RedrawItem(string type)
    {
        RedrawItem(type, 0);
    }

    public void RedrawItem(string type, int quality)
    {
        // A null or empty type clears both texts instead of looking up a key.
        if (string.IsNullOrEmpty(type))
        {
            SetTexts(string.Empty, string.Empty);
            return;
        }

        SetTexts(GetObjectName(type, quality), GetObjectDescription(type));
    }

    public void Redraw(Receipt receipt, string id, bool active)
    {
        // Without a recipe, this falls back to the plain item tooltip for id.
        if (receipt == null)
        {
            RedrawItem(id);
            return;
        }

        string name = GetObjectName(id, 0);
        // The count is appended only when the recipe outputs more than one; for example, an Output
        // of 3 gives "Name x3".
        if (receipt.Output != null && receipt.Output.ContainsKey(id) && receipt.Output[id] > 1)
        {
            name += " x" + receipt.Output[id];
        }
        if (!active)
        {
            name = Logic.ColorTransform("WARNING_TEXT", name);
        }

        var lines = new List<string>();
        string descr = GetObjectDescription(id);
        if (descr.Length > 0)
        {
            lines.Add(descr);
        }

        if (receipt.Input != null)
        {
            // With no loaded game, each input line shows only the needed count. With a game it
            // shows have/need, styled GOOD_INFO when there is enough and WARNING_TEXT otherwise;
            // for example, 2 of 5 gives a warning "2/5".
            PlayerPocket pocket = Model != null && Model.CurrentData != null ? Model.CurrentData.PlayerPocket : null;
            foreach (KeyValuePair<string, int> need in receipt.Input)
            {
                // Inputs without an InputQuality entry are counted from quality 0.
                int quality = 0;
                if (receipt.InputQuality != null && receipt.InputQuality.ContainsKey(need.Key))
                {
                    quality = receipt.InputQuality[need.Key];
                }

                string line = Logic.GetItemTooltipName(need.Key, quality) + ": ";
                if (pocket != null)
                {
                    int have = pocket.CountAtLeastQuality(need.Key, quality);
                    line += Logic.ColorTransform(have >= need.Value ? "GOOD_INFO" : "WARNING_TEXT", have + "/" + need.Value);
                }
                else
                {
                    line += need.Value.ToString();
                }
                lines.Add(line);
            }
        }

        // A zero or negative time adds no time line.
        if (receipt.Time > 0)
        {
            lines.Add(TextResources.GetString("BASE_TIME_WRITING") + ": " + receipt.Time + " " + TextResources.GetString("SEC"));
        }

        // With no description, inputs or time, the body is empty and SetTexts hides it.
        SetTexts(name, string.Join("\n", lines));
    }

    // What a global progression point still asks of the player.
    public void RedrawRequirements(GlobalProgressionPoint gp)
    {
        var lines = new List<string>();

        if (!string.IsNullOrEmpty(gp.UnlockWithResearch))
        {
            lines.Add(TextResources.GetString("RESEARCH") + ": " + TextResources.GetString(gp.UnlockWithResearch + "_NAME"));
        }

        // Major points list every positive per-action value. Other points show the milestone value
        // only when they have a research requirement, rounded up (12.2 shows as 13).
        if (gp.Major)
        {
            AddValueLine(lines, "VALUE_PER_CAT_SATISFIED", gp.ValuePerSatisfaction);
            AddValueLine(lines, "VALUE_PER_CAT_ADDED", gp.ValuePerAddCat);
            AddValueLine(lines, "VALUE_PER_CAT_UPGRADED", gp.ValuePerUpgradeCat);
            AddValueLine(lines, "VALUE_PER_HIGH_LOYALTY_SUCCESS", gp.ValuePerHighLoyaltySuccess);
            AddValueLine(lines, "VALUE_PER_RESEARCH_COMPLETED", gp.ValuePerResearchCompleted);
        }
        else if (!string.IsNullOrEmpty(gp.UnlockWithResearch))
        {
            lines.Add(TextResources.GetString("REACH_MILESTONE_VALUE") + ": " + Logic.ColorTransform("MILESTONE_POINT", Mathf.CeilToInt(gp.GetReachMilestoneValue()).ToString()));
        }

        // The point's own progress text is appended last, if it is not empty.
        string progress = gp.GetValueText();
        if (progress.Length > 0)
        {
            lines.Add(progress);
        }

        SetTexts(TextResources.GetString(gp.Id + "_NAME"), string.Join("\n", lines));
    }

    // What a global progression point gives once it is reached.
    public void RedrawBonuses(GlobalProgressionPoint gp)
    {
        var lines = new List<string>();

        if (!string.IsNullOrEmpty(gp.SpecialTextUnlock))
        {
            lines.Add(TextResources.GetString(gp.SpecialTextUnlock));
        }
        // Percent lines multiply by 100, so 0.25 shows as "25%"; zero or negative values are
        // skipped.
        AddPercentLine(lines, "HYPE_MULTIPLIER", gp.HypeMult);
        AddPercentLine(lines, "BASE_ARTICLE_QUALITY", gp.ArticleQuality);
        if (gp.MaxMLCapacity > 0)
        {
            lines.Add(TextResources.GetString("MAX_ML_CAPACITY") + ": " + Logic.ColorTransform("ML_CAPACITY_COLOR", gp.MaxMLCapacity.ToString()));
        }
        AddPercentLine(lines, "BASE_RESEARCHERS_VALUE", gp.ResearchersValue);
        AddPercentLine(lines, "RESEARCHERS_EXP_GAINED_MULT", gp.ResearchersExpMult);

        // When the point has no bonus line at all, its description key is shown instead.
        if (lines.Count == 0)
        {
            lines.Add(TextResources.GetString(gp.Id + "_DESCR"));
        }

        SetTexts(TextResources.GetString(gp.Id + "_NAME"), string.Join("\n", lines));
    }

    private static void AddValueLine(List<string> lines, string key, float value)
    {
        if (value > 0)
        {
            lines.Add(TextResources.GetString(key) + ": " + Logic.ColorTransform("MILESTONE_POINT", value.ToString()));
        }
    }

    private static void AddPercentLine(List<string> lines, string key, float value)
    {
        if (value > 0)
        {
            lines.Add(TextResources.GetString(key) + ": " + Logic.ColorTransform("MILESTONE_POINT", (value * 100).ToString() + "%"));
        }
    }

    // Name of an item, cat, building or research; a bare text key (e.g. "COMPLETE_TUTORIAL") is shown as is.
    private static string GetObjectName(string id, int quality)
    {
        // The bare key is used only when it exists and no _NAME variant does; in every other case
        // the item name lookup decides.
        if (!TextResources.IsKeyExists(id + "_NAME") && TextResources.IsKeyExists(id))
        {
            return TextResources.GetString(id);
        }
        return Logic.GetItemTooltipName(id, quality);
    }

    private static string GetObjectDescription(string id)
    {
        // _DESCR takes precedence over _IN_GAME_TEXT. With neither present the description is
        // empty, which callers use to leave it out.
        if (TextResources.IsKeyExists(id + "_DESCR"))
        {
            return TextResources.GetString(id + "_DESCR");
        }
        if (TextResources.IsKeyExists(id + "_IN_GAME_TEXT"))
        {
            return TextResources.GetString(id + "_IN_GAME_TEXT");
        }
        return string.Empty;
    }

    private void SetTexts(string head, string body)
    {
        // Texts can be set before the first enable, so binding happens here on demand.
        if (!isInited)
        {
            Init();
        }

        if (header != null)
        {
            header.text = head ?? string.Empty;
        }
        if (description != null)
        {
            description.text = body ?? string.Empty;
            // An empty description is switched off so only the header shows.
            description.gameObject.SetActive(description.text.Length > 0);
        }
    }

    public void Switch(Vector3 pos, bool active)
    {
        // The short overloads default to fading in and keeping the tooltip within the screen.
        Switch(pos, active, false, true);
    }

    public void Switch(Vector3 pos, bool active, bool instant)
    {
        Switch(pos, active, instant, true);
    }

    public void Switch(Vector3 pos, bool active, bool instant, bool keepInScreen)
    {
        if (!active)
        {
            Hide();
            return;
        }
        Show(pos, instant, keepInScreen);
    }

    public void Switch(Vector3 pos, Vector3 shift)
    {
        // This overload always shows the tooltip, with a fade and with screen clamping.
        Switch(pos, shift, true, false, true);
    }

    public void Switch(Vector3 pos, Vector3 shift, bool active, bool instant, bool keepInScreen)
    {
        if (!active)
        {
            Hide();
            return;
        }
        Show(pos + shift, instant, keepInScreen);
    }

    public void Switch(Vector3 pos, Vector3 direction, RectTransform target)
    {
        Switch(pos, direction, target, true, false, true);
    }

    public void Switch(Vector3 pos, Vector3 direction, RectTransform target, bool active, bool instant)
    {
        Switch(pos, direction, target, active, instant, true);
    }

    // Opens the tooltip beside target, on the side given by direction (up, down, left, right or a diagonal).
    public void Switch(Vector3 pos, Vector3 direction, RectTransform target, bool active, bool instant, bool keepInScreen)
    {
        if (!active)
        {
            Hide();
            return;
        }

        // Without a target, the tooltip is placed at pos itself.
        Vector3 place = pos;
        if (target != null)
        {
            Vector3[] corners = Helper.GetWorldCorners(target);
            Vector3 center = (corners[0] + corners[2]) / 2f;
            // Corners 0 and 2 are taken as opposite corners, so their midpoint is the center and
            // their difference is the full size.
            Vector2 targetHalf = new Vector2(Mathf.Abs(corners[2].x - corners[0].x), Mathf.Abs(corners[2].y - corners[0].y)) / 2f;
            Vector2 ownHalf = GetHalfSize();

            // Starts from pos's x and the target's center y, then moves along each nonzero axis of
            // direction by both half sizes so the edges touch. For example, a target centered at x
            // 400 and 100 wide, a tooltip 200 wide, and direction right give x = 400 + 50 + 100 =
            // 550.
            place = new Vector3(pos.x, center.y, pos.z);
            if (direction.x != 0)
            {
                place.x = center.x + Mathf.Sign(direction.x) * (targetHalf.x + ownHalf.x);
            }
            if (direction.y != 0)
            {
                place.y = center.y + Mathf.Sign(direction.y) * (targetHalf.y + ownHalf.y);
            }
        }
        Show(place, instant, keepInScreen);
    }

    private Vector2 GetHalfSize()
    {
        // Half the on-screen size, using lossyScale so scaling from parents counts; it is zero
        // when this is not a RectTransform.
        RectTransform rt = transform as RectTransform;
        if (rt == null)
        {
            return Vector2.zero;
        }
        Vector3 scale = rt.lossyScale;
        return new Vector2(rt.rect.width * Mathf.Abs(scale.x), rt.rect.height * Mathf.Abs(scale.y)) / 2f;
    }

    private void Show(Vector3 place, bool instant, bool keepInScreen)
    {
        if (!isInited)
        {
            Init();
        }

        if (keepInScreen)
        {
            Vector2 half = GetHalfSize();
            // Clamps the center so the whole tooltip stays on screen; for example, width 300 on a
            // 1920 screen keeps x in 150 to 1770. Max keeps the range valid when the tooltip is
            // larger than the screen, pinning it to the left or bottom edge.
            place.x = Mathf.Clamp(place.x, half.x, Mathf.Max(half.x, Screen.width - half.x));
            place.y = Mathf.Clamp(place.y, half.y, Mathf.Max(half.y, Screen.height - half.y));
        }
        transform.position = place;
        // Moving to the last sibling draws the tooltip above the other children of its parent.
        transform.SetAsLastSibling();

        // Only a tooltip that was hidden starts a new fade. An already visible one just moves,
        // unless instant forces full alpha.
        bool wasShown = acEnabled && gameObject.activeSelf;
        if (!wasShown)
        {
            Enable();
            // A FadeInTime of zero or less shows the tooltip at once instead of fading over no
            // time.
            if (instant || FadeInTime <= 0f)
            {
                SetAlpha(1f);
            }
            else
            {
                SetAlpha(0f);
                fadingIn = true;
            }
        }
        else if (instant)
        {
            fadingIn = false;
            SetAlpha(1f);
        }
    }

    private void Hide()
    {
        // Before Init, Hide does nothing.
        if (!isInited)
        {
            return;
        }
        Disable();
    }

    private void SetAlpha(float value)
    {
        alpha = value;
        // Only the background image fades; the texts keep their own alpha.
        if (back != null)
        {
            Color c = back.color;
            c.a = value;
            back.color = c;
        }
    }

    private void Update()
    {
        if (!fadingIn)
        {
            return;
        }

        // Alpha rises with unscaled time, so the tooltip fades in even when Time.timeScale is 0.
        // For example, with 0.15 s and 0.05 s frames it goes 0, 0.33, 0.67, 1.
        SetAlpha(Mathf.Min(1f, alpha + Time.unscaledDeltaTime / FadeInTime));
        if (alpha >= 1f)
        {
            fadingIn = false;
        }
    }
}
