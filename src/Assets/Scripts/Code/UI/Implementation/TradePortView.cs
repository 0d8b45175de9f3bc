/*
 * Runs the trade-port window. TradePortViewController binds the scene UI and, for the selected
 * TradePort, shows its organization's tier tabs, a milestone progress bar and one pooled
 * TradeRecieptInTradePort row per receipt of the viewed tier. From there the player can switch the
 * active tier, reset per-cycle amounts or open the buyout screen. SetData must run before
 * SetTierVisible, UpdateActiveTier or Redraw, because they all read curOrg and CurPort. Each row
 * edits one TradingReceipt's amount and pause state, but its Update holds the amount until the
 * input field loses focus, then writes pocket limits.
 */
using System.Linq;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.CodeDom.Compiler;

public class TradePortViewController : ActiveComponent
{
	[SceneBind("Exit")]
	public Button Exit;
	[SceneBind("Panel/Organization/TradeTimer")]
	public TMP_Text NextTimer;
	[SceneBind("Panel/Organization/OrganizationIcon")]
	public Image OrganizationIcon;
	[SceneBind("Panel/Organization/OrganizationName")]
	public TMP_Text OrganizationName;
	[SceneBind("Panel/Organization/OrganizationInfo")]
	public TMP_Text OrganizationInfo;
	[SceneBind("Panel/Organization/OwnerName")]
	public TMP_Text OwnerName;
	[SceneBind("Panel/Organization/OrganizationProgress/MilestonePrototype")]
	public RectTransform MilestonePrototype;
	[SceneBind("Panel/Organization/OrganizationProgress/TradingProgressBarPrototype")]
	public Slider TradingProgressBarPrototype;
	/// <summary>
	/// Handle objects keyed by slider index, kept parallel to Sliders; key 0 is the prototype's
	/// handle.
	/// </summary>
	Dictionary<int, GameObject> sliderHandles=new Dictionary<int, GameObject>();
	[SceneBind("Panel/Organization/OrganizationProgress")]
	public RectTransform OrganizationProgress;

	/// <summary>
	/// Milestone pool whose index 0 is the scene prototype itself; SetData clones more when needed
	/// and never removes any.
	/// </summary>
	List<GameObject> Milestones = new List<GameObject>();
	/// <summary>
	/// One slider per gap between consecutive milestones, so its index matches the lower tier of
	/// that gap.
	/// </summary>
	List<Slider> Sliders = new List<Slider>();

	[SceneBind("Panel/Trade/Downgrade/DowngradeEnabled")]
	public Toggle DowngradeEnabled;

	[SceneBind("Panel/Trade/TiersInactive")]
	public RectTransform TiersInactive;
	[SceneBind("Panel/Trade/TiersActive")]
	public RectTransform TiersActive;

	[SceneBind("Panel/Trade/TiersInProgress")]
	public RectTransform TiersInProgress;

	/// <summary>
	/// These three lists are indexed by tier 0 to 4: the highlighted tab for the viewed tier, the
	/// plain tab for the other tiers, and the marker for the port's active tier.
	/// </summary>
	List<GameObject> VisibleTiersTab=new List<GameObject>();
	List<GameObject> NonVisibleTiersTab = new List<GameObject>();
	List<GameObject> ActiveTiersTab = new List<GameObject>();

	[SceneBind("Panel/Trade/Receipts/ReceiptPrototype")]
	public RectTransform ReceiptPrototype;

	[SceneBind("Panel/Trade/LockImg")]
	public RectTransform LockImg;
	[SceneBind("Panel/Trade/AcceptBtn")]
	public Button AcceptBtn;
	[SceneBind("Panel/Trade/BuyTier")]
	public Button BuyTier;
	[SceneBind("Panel/Trade/NoMonumentDetected")]
	public RectTransform NoMonumentDetected;
	[SceneBind("Panel/Trade/NoAccept")]
	public RectTransform NoAccept;
	[SceneBind("Panel/Trade/Cancel")]
	public Button ResetChanges;

	/// <summary>
	/// Receipt row pool; it grows to the largest receipt count seen, and extra rows are hidden
	/// instead of destroyed.
	/// </summary>
	List<TradeRecieptInTradePort> Reciepts = new List<TradeRecieptInTradePort>();

	/// <summary>
	/// Stays -1 until SetData shows the port's active tier.
	/// </summary>
	int curVisibleTier = -1;
	TransactionsInPort curOrg;
	public TradePort CurPort;

	protected override void OnInit()
	{
		SceneBindContainer.BindObjects(this, transform);

		Exit.onClick.AddListener(() =>
		{
			ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
			Disable();
		});

		// Seeding the pools with the prototypes lets index 0 reuse the scene object, so SetData
		// only clones from index 1 on.
		Milestones.Add(MilestonePrototype.gameObject);
		sliderHandles.Add(0,TradingProgressBarPrototype.transform.Find("SlideArea").transform.Find("Handle").gameObject);
		Sliders.Add(TradingProgressBarPrototype);

		// Redraw runs on every simulation tick and returns early while the window is hidden.
		ActiveComponent.Model.OnSimulationTick.AddListener(Redraw);

		// Assumes exactly five tier children named "0" to "4" under each tab container; a missing
		// child makes Find return null and the next call throw.
		for (int i = 0; i < 5; i++)
		{
			// Copies the loop variable so each listener captures its own tier rather than the
			// final value of i.
			int id = i;
			VisibleTiersTab.Add(TiersActive.transform.Find(i.ToString()).gameObject);

			GameObject go = TiersInProgress.transform.Find(i.ToString()).gameObject;
			go.GetComponent<Button>().onClick.AddListener(() => {
				ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
				SetTierVisible(id);
			});
			ActiveTiersTab.Add(go);

			go = TiersInactive.transform.Find(i.ToString()).gameObject;
			go.GetComponent<Button>().onClick.AddListener(() => {
				ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
				SetTierVisible(id);
			});
			NonVisibleTiersTab.Add(go);
		}
		// Active-tier markers start hidden; UpdateActiveTier turns on the right one.
		foreach (GameObject go in ActiveTiersTab)
		{
			go.gameObject.SetActive(false);
		}

		AcceptBtn.onClick.AddListener(ApplyCurrentlyOpenedTier);
		BuyTier.onClick.AddListener(OpenBuyOutTier);
		ResetChanges.onClick.AddListener(DropCurrentlyVisibleTierChanges);
		ResetChanges.gameObject.SetActive(false);

		DowngradeEnabled.onValueChanged.AddListener(DowngradeValueChanged);
	}

	private void DowngradeValueChanged(bool value)
	{
		CurPort.ItemDowngrade = value;
		ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
	}

	private void DropCurrentlyVisibleTierChanges()
	{
		ActiveComponent.Sound.Play("CANCEL_SOUND", SoundGroup.UI);
		// Resets the receipts of every tier, not only the visible one, to DefaultPerCycle.
		foreach (var kvp in CurPort.Transactions.ReceiptsByTier)
		{
			foreach (var reciept in kvp.Value)
			{
				reciept.CurPerCycle = reciept.DefaultPerCycle;
			}
		}
		Redraw();
	}

	private void OpenBuyOutTier()
	{
		ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
		// Opens the trading view first, then points it at this organization and its in-progress
		// tier, and only then opens the buyout for the current milestone.
		ActiveComponent.Controller.OpenTrading();
		ActiveComponent.Controller.ResearchView.TradingView.RedrawOrganization(CurPort.Transactions.Id);
		ActiveComponent.Controller.ResearchView.TradingView.RedrawRecieptsInTier(CurPort.Transactions.Id, CurPort.Transactions.GetTierInProgress());
		ActiveComponent.Controller.ResearchView.TradingView.OpenBuyoutCurrentMilestone();
	}

	private void ApplyCurrentlyOpenedTier()
	{
		// Choosing the tier that is already active does nothing, and no sound plays.
		if (CurPort.Transactions.ActiveTier == curVisibleTier)
			return;

		ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
		CurPort.SetTier(curVisibleTier);

		// Refreshes the active marker and the rows, whose editable state depends on whether the
		// viewed tier is active.
		UpdateActiveTier();

		// Redraws the port's building on the map at its coordinate so it reflects the new tier.
		Map.CurLayer.BuildingsObjects[CurPort.Coordinate.x, CurPort.Coordinate.y].ForceRedraw();
	}

	private void SetTierVisible(int tier)
	{
		curVisibleTier = tier;

		foreach (var obj in VisibleTiersTab)
		{
			obj.gameObject.SetActive(false);
		}
		foreach (var obj in NonVisibleTiersTab)
		{
			obj.gameObject.SetActive(true);
		}

		NonVisibleTiersTab[tier].gameObject.SetActive(false);
		VisibleTiersTab[tier].gameObject.SetActive(true);

		// Unlock threshold is cumulative over tiers 0..tier. Example: ValuesByTier {0,100,250}
		// with tier 2 needs 350, so an organization value of 300 shows the lock and hides Accept.
		float requiredValue = 0;
		for (int i = 0; i <= tier; i++)
		{
			requiredValue += curOrg.ValuesByTier[i];
		}
		LockImg.gameObject.SetActive(ActiveComponent.Model.CurrentData.TradingOrganizationsValue[curOrg.Id] < requiredValue);
		NoAccept.gameObject.SetActive(!LockImg.gameObject.activeSelf);

		AcceptBtn.gameObject.SetActive(CurPort.Transactions.ActiveTier != curVisibleTier && !LockImg.gameObject.activeSelf);
		// Buy button appears only while viewing the tier that is in progress.
		BuyTier.gameObject.SetActive(CurPort.Transactions.GetTierInProgress() == curVisibleTier);
		NoMonumentDetected.gameObject.SetActive(!Logic.HasMonumentOnMap());

		var list = curOrg.ReceiptsByTier[tier];
		// The prototype is activated while clones are made from it, then hidden again so it never
		// shows as a row.
		ReceiptPrototype.gameObject.SetActive(true);
		for (int i = Reciepts.Count; i < list.Count; i++)
		{
			var newGO = UnityUtils.CloneUIElement(ReceiptPrototype.gameObject).AddComponent<TradeRecieptInTradePort>();
			newGO.Init();
			Reciepts.Add(newGO);
		}
		ReceiptPrototype.gameObject.SetActive(false);
		for (int i = 0; i < list.Count; i++)
		{
			Reciepts[i].gameObject.SetActive(true);
			// The third argument is true only when viewing the active tier; rows use it to decide
			// whether they can commit amounts.
			Reciepts[i].SetData(CurPort, list[i], curVisibleTier == CurPort.Transactions.ActiveTier, curVisibleTier);
		}
		for (int i = list.Count; i < Reciepts.Count; i++)
		{
			Reciepts[i].gameObject.SetActive(false);
		}
	}

	protected override void OnACEnabled()
	{
		// SetData must come before Redraw because Redraw reads CurPort and curOrg.
		ActiveComponent.Controller.Tooltip.Disable();
		ActiveComponent.Model.WindowOpened = true;

		gameObject.SetActive(true);
		ActiveComponent.Model.OnWindowOpened.Invoke("TRADE_PORT");

		ActiveComponent.Model.CurrentData.UnlockedWikiBuildings.TryAdd(ActiveComponent.Model.SelectedBuilding.Data.Id);

		// The cast yields null if the selected building is not a TradePort.
		SetData((ActiveComponent.Model.SelectedBuilding as TradePort));

		Redraw();
	}

	public void ForceRedraw()
	{
		Redraw();
	}

	protected override void Redraw()
	{
		if (!gameObject.activeInHierarchy)
			return;

		// Scaled ticks are split by 60 for display, so 135 shows as 2 and 15.
		int CurTicks = Mathf.FloorToInt(CurPort.TicksBeforeNextTrade * ActiveComponent.Model.SimulationTimeScale);
		bool hasActiveTransaction = false;
		// If every receipt of the active tier is paused, a paused message replaces the countdown.
		foreach (var kvp in CurPort.Transactions.ReceiptsByTier[CurPort.Transactions.ActiveTier])
		{
			if(!kvp.Paused)
			{
				hasActiveTransaction = true;
				break;
			}
		}
		if (!hasActiveTransaction)
		{
			NextTimer.text = Localization.TextResources.GetString("ALL_TRANSACTIONS_PAUSED");
		}else
		NextTimer.text = Localization.TextResources.GetString("NEXT_TRADE_TIMER") + " " + (CurTicks/60).ToString() + Localization.TextResources.GetString("MINUTE_TIMER") + " " + (CurTicks%60).ToString() + Localization.TextResources.GetString("SECONDS_TIMER");

		// Slider i shows progress from tier i toward tier i+1; SetData set its max to
		// ValuesByTier[i+1]. Example: values {0,100,200} and organization value 150 give slider 0
		// the value 150, clamped to 100 so it is full, and slider 1 the value 50 of 200.
		float sum=0;
		for (int i = 0; i < curOrg.ValuesByTier.Count-1; i++)
		{
			sum += curOrg.ValuesByTier[i];
			Sliders[i].value = ActiveComponent.Model.CurrentData.TradingOrganizationsValue[curOrg.Id]-sum;
			// Below the threshold the handle is hidden; above it, the handle shows only while the
			// bar is not full.
			if (ActiveComponent.Model.CurrentData.TradingOrganizationsValue[curOrg.Id] < sum)
			{
				sliderHandles[i].gameObject.SetActive(false);
			}
			else
			sliderHandles[i].gameObject.SetActive(Sliders[i].value!=Sliders[i].maxValue);
		}
	}

	protected override void OnACDisabled()
	{
		ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
		ActiveComponent.Model.CurrentOpenBuildingPocket = null;
		ActiveComponent.Model.WindowOpened = false;

		gameObject.SetActive(false);
		ActiveComponent.Controller.CloseWindows();
	}

	/// <summary>
	/// Relies on SetTierVisible having already created enough rows for the viewed tier.
	/// </summary>
	void UpdateActiveTier()
	{
		foreach (var obj in ActiveTiersTab)
		{
			obj.gameObject.SetActive(false);
		}
		ActiveTiersTab[CurPort.Transactions.ActiveTier].gameObject.SetActive(true);

		AcceptBtn.gameObject.SetActive(CurPort.Transactions.ActiveTier!=curVisibleTier);

		var list = curOrg.ReceiptsByTier[curVisibleTier];
		for (int i = 0; i < list.Count; i++)
		{
			Reciepts[i].gameObject.SetActive(true);
			Reciepts[i].SetData(CurPort, list[i], curVisibleTier == CurPort.Transactions.ActiveTier, curVisibleTier);
		}
	}

	public void SetData(TradePort port)
	{
		curOrg = port.Transactions;
		var organization = curOrg;

		CurPort = port;

		DowngradeEnabled.isOn = CurPort.ItemDowngrade;
		// Marks the port as opened and clears its PrevSaveValid flag every time the window is
		// filled.
		port.TradePortWasNeverOpened = false;
		port.PrevSaveValid = false;

		// SetTierVisible runs first because it creates the rows that UpdateActiveTier then fills.
		SetTierVisible(port.Transactions.ActiveTier);
		UpdateActiveTier();
		int inProgressTier = port.Transactions.GetTierInProgress();

		for (int i = 0; i < ActiveTiersTab.Count; i++)
		{
			Sprite sprite = null;
			// Tiers below the one in progress get their normal icon and the rest get the _HIDDEN
			// variant; with tier 2 in progress, only tiers 0 and 1 are revealed.
			if (i < inProgressTier)
			{
				sprite = Logic.GetSprite("UI/Organizations/" + curOrg.Id + "_" + i.ToString());
			}
			else
			{
				sprite = Logic.GetSprite("UI/Organizations/" + curOrg.Id + "_" + i.ToString() + "_HIDDEN");
			}
			ActiveTiersTab[i].transform.Find("Img").GetComponent<Image>().sprite = sprite;
			VisibleTiersTab[i].transform.Find("Img").GetComponent<Image>().sprite = sprite;
			NonVisibleTiersTab[i].transform.Find("Img").GetComponent<Image>().sprite = sprite;
		}
		OrganizationIcon.sprite = Logic.GetSprite("UI/Organizations/" + organization.Id+"_OWNER");
		OrganizationName.text = Localization.TextResources.GetString(organization.Id + "_NAME");
		OrganizationInfo.text = Localization.TextResources.GetString(organization.Id + "_DESCR");
		OwnerName.text = Localization.TextResources.GetString(organization.Id + "_OWNER_NAME");

		for (int i = Milestones.Count; i < organization.ValueGainedByTier.Count; i++)
		{
			GameObject newGO = UnityUtils.CloneUIElement(MilestonePrototype.gameObject);
			Milestones.Add(newGO.gameObject);
		}

		float sum = 0;

		// Usable width is the progress rect width minus one milestone width, so the end
		// milestones' centres sit half a milestone inside the edges.
		Rect rect = Helper.GetWorldRect(OrganizationProgress);
		float usefulSpace = rect.width - MilestonePrototype.sizeDelta.x;
		Vector2 basePosition = rect.position + new Vector2(MilestonePrototype.sizeDelta.x / 2, OrganizationProgress.sizeDelta.y / 2);
		var sumOfValues = organization.GetSumVisualValue();
		for (int i = 0; i < organization.ValuesByTier.Count; i++)
		{
			// Each milestone is placed at its cumulative visual spacing divided by sumOfValues.
			// Example: spacing {0,1,3}, sumOfValues 4 and 400 usable units put milestones at 0,
			// 100 and 400.
			sum += organization.VisualSpacingByTier[i];
			Milestones[i].transform.position = basePosition + new Vector2(usefulSpace * sum / sumOfValues, 0);
			Milestones[i].transform.Find("Icon").GetComponent<Image>().sprite = Logic.GetSprite("UI/Organizations/" + organization.Id + "_" + i.ToString());

			Milestones[i].GetComponent<TooltipHelper>().Key="TIER_"+i.ToString();
		}

		// New sliders become first siblings so they draw behind the milestones, since earlier UI
		// siblings render first.
		for (int i = Sliders.Count; i < organization.ValuesByTier.Count - 1; i++)
		{
			var go = UnityUtils.CloneUIElement(TradingProgressBarPrototype.gameObject);
			var slider = go.GetComponent<Slider>();
			sliderHandles.Add(i,slider.transform.Find("SlideArea").transform.Find("Handle").gameObject);
			Sliders.Add(slider);
			slider.transform.SetAsFirstSibling();
		}
		
		for (int i = 0; i < organization.ValuesByTier.Count - 1; i++)
		{
			// Each slider is centred between its two milestones. Its width is its gap's share of
			// the usable space minus one milestone's width, and its max is the next tier's value.
			Vector3 position = Milestones[i].transform.position + Milestones[i + 1].transform.position;
			position /= 2;
			Sliders[i].transform.position = position;
			Vector2 size=Sliders[i].GetComponent<RectTransform>().sizeDelta;
			size.x = (usefulSpace * organization.VisualSpacingByTier[i+1] / sumOfValues)-Helper.GetWorldRect(Milestones[i].GetComponent<RectTransform>()).width;
			Sliders[i].GetComponent<RectTransform>().sizeDelta=size;
			Sliders[i].maxValue = organization.ValuesByTier[i + 1];
		}
	}
}

/// <summary>
/// One receipt row in the trade port window. It shows input and output items, the ratio, the
/// per-cycle amount and the influence gained, and lets the player pause the receipt or change its
/// amount.
/// </summary>
class TradeRecieptInTradePort : ActiveComponent
{
	[SceneBind("InputBack",true)]
	public TradePortItem InputItem;
	[SceneBind("OutputBack", true)]
	public TradePortItem OutputItem;

	[SceneBind("RatioInfoGroup/Ratio")]
	public TMP_Text Ratio;
	[SceneBind("RatioInputGroup/RatioInput/TradeAmountField/Text Area/Placeholder")]
	public TMP_Text Placeholder;
	[SceneBind("RatioInputGroup/RatioInput/TradeAmountField")]
	public TMP_InputField TradeAmountField;
	[SceneBind("RatioInputGroup/RatioInput/MaxTrade")]
	public TMP_Text MaxTrade;
	[SceneBind("RatioInfoGroup/Influence")]
	public TMP_Text Influence;
	[SceneBind("RatioInputGroup/SumInfluence")]
	public TMP_Text SumInfluence;
	[SceneBind("LockImg")]
	public RectTransform LockImg;
	[SceneBind("Enabled")]
	public Toggle Enabled;

	protected override void OnInit()
	{
		SceneBindContainer.BindObjects(this, transform);
		InputItem.Init();
		OutputItem.Init();
	}

	TradingReceipt curTr;
	TradePort curPort;
	bool _activeTier;
	int curTier;

	public void SetData(TradePort port,TradingReceipt tr,bool activeTier=false,int tier=0)
	{
		curTr = tr;
		curPort = port;
		_activeTier = activeTier;
		curTier = tier;
		// Item amounts shown are CurPerCycle times the per-unit counts in Input.Second and
		// Output.Second.
		InputItem.SetData(tr.Input.First,tr.InputQuality.Second,port.PocketRef, curTr.CurPerCycle * curTr.Input.Second,true,activeTier);
		OutputItem.SetData(tr.Output.First, tr.OutputQuality.Second, port.OutTradePocket, curTr.CurPerCycle * curTr.Output.Second,false,activeTier);

		Ratio.text = tr.Input.Second.ToString() + " : " + tr.Output.Second.ToString();

		Placeholder.text = string.Empty;

		TradeAmountField.text = tr.CurPerCycle.ToString();
		TradeAmountField.onValueChanged.AddListener(CurRatioChanged);
		MaxTrade.text = "/ " + tr.MaxPerCycle.ToString();

		// Listeners are removed before setting isOn so the programmatic change does not fire
		// PausedChanged.
		Enabled.onValueChanged.RemoveAllListeners();
		Enabled.isOn = !tr.Paused;
		Enabled.onValueChanged.AddListener(PausedChanged);

		float sumValue = port.Transactions.GetSumValue();

		// Influence is hidden once the organization value exceeds the total of all tiers, or when
		// this tier gains nothing.
		if (ActiveComponent.Model.CurrentData.TradingOrganizationsValue[port.Transactions.Id] > sumValue|| port.Transactions.ValueGainedByTier[tier]==0)
		{
			Influence.transform.gameObject.SetActive(false);
			SumInfluence.transform.gameObject.SetActive(false);
		}
		else
		{
			// maxtier is the first tier whose cumulative value exceeds the organization value.
			// Example: values {0,100,200,300} and organization value 350 give sums 0, 100, 300 and
			// 600, so maxtier is 3. Then tier 0 is hidden (0+2 < 3) and tier 1 is shown.
			int maxtier = 0;
			float _sumValue = 0;
			for (maxtier = 0; maxtier < port.Transactions.ValuesByTier.Count; maxtier++)
			{
				_sumValue += port.Transactions.ValuesByTier[maxtier];
				if (_sumValue > ActiveComponent.Model.CurrentData.TradingOrganizationsValue[port.Transactions.Id])
				{
					break;
				}
			}
			Influence.transform.gameObject.SetActive(true);
			SumInfluence.transform.gameObject.SetActive(true);
			if (tier+2 >= maxtier)
			{
				Influence.text = Logic.ColorTransform("INFLUENCE_COLOR", "+" + port.Transactions.ValueGainedByTier[tier].ToString()) + " " + Localization.TextResources.GetString("INFLUENCE_PER_TRANSACTION");
				// Total per trade is the per-transaction gain times CurPerCycle; for example 5 × 4
				// shows +20.
				SumInfluence.text = Logic.ColorTransform("INFLUENCE_COLOR", "+" + (port.Transactions.ValueGainedByTier[tier] * curTr.CurPerCycle).ToString()) + " " + Localization.TextResources.GetString("INFLUENCE_PER_FULL_TRADE");
			}
			else
			{
				Influence.gameObject.SetActive(false);
				SumInfluence.gameObject.SetActive(false);
			}
		}
		LockImg.gameObject.SetActive(tr.Paused);
	}

	/// <summary>
	/// The toggle means enabled, so it stores the inverse as Paused. It then calls MoveAllToPocket
	/// only for item resources and flags the row for a refresh in Update.
	/// </summary>
	private void PausedChanged(bool value)
	{
		ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
		curTr.Paused = !value;
		LockImg.gameObject.SetActive(curTr.Paused);
		redrawItems = true;
		if (Logic.IsItem(curTr.Input.First))
		{
			curPort.PocketRef.MoveAllToPocket(curTr.Input.First, curTr.InputQuality.Second);
		}
		if (Logic.IsItem(curTr.Output.First))
		{
			curPort.OutTradePocket.MoveAllToPocket(curTr.Output.First, curTr.OutputQuality.Second);
		}
		curPort.RecalcOutItems();
	}

	/// <summary>
	/// Last accepted, clamped amount; it starts at 0, so the first valid entry always counts as a
	/// change.
	/// </summary>
	int lastValue;

	bool redrawItems;

	/// <summary>
	/// Non-numeric text is ignored and values are clamped to [1, MaxPerCycle]. Example: with a max
	/// of 10, "25" becomes 10. Rewriting the field fires this listener again, and the lastValue
	/// check stops the loop.
	/// </summary>
	private void CurRatioChanged(string text)
	{
		int value = 0;
		if (!int.TryParse(text, out value))
		{
			return;
		}

		value = Mathf.Max(1,value);

		value = Mathf.Min(curTr.MaxPerCycle, value);
		if (lastValue == value)
			return;
		redrawItems = true;
		lastValue = value;
		// The receipt itself is not changed here; Update commits lastValue after the field loses
		// focus.
		curPort.PrevSaveValid = false;
		curPort.Transactions.PrevSaveValid = false;
		TradeAmountField.text = value.ToString();
	}

    /// <summary>
    /// InputFieldSelected is set in LateUpdate, FixedUpdate and Update so it stays at 2 in every
    /// loop phase while the field has focus.
    /// </summary>
    private void LateUpdate()
    {
		if (TradeAmountField.isFocused)
		{
			ActiveComponent.Model.InputFieldSelected = 2;
		}
	}

    private void FixedUpdate()
    {
		if (TradeAmountField.isFocused)
		{
			ActiveComponent.Model.InputFieldSelected = 2;
		}
	}

    private void Update()
    {
		if (!gameObject.activeInHierarchy)
			return;

		// Every frame the row is visible, each of the port's tiles is added to both
		// InterractedInLastTicks sets.
		foreach (var pos in curPort.tiles)
		{
			ActiveComponent.Model.InterractedInLastTicks[0].Add(pos);
			ActiveComponent.Model.InterractedInLastTicks[1].Add(pos);
		}

		if (TradeAmountField.isFocused)
		{
			ActiveComponent.Model.InputFieldSelected = 2;
		}

		if (!TradeAmountField.isFocused)
		{
			// A field left at "0" after losing focus is reset to 1.
			if (TradeAmountField.text == "0")
			{
				lastValue = 1;
				TradeAmountField.text = lastValue.ToString();
				return;
			}
		}
		else
		{
			ActiveComponent.Model.InputFieldSelected = 2;
		}

		// The commit is deferred until focus leaves the field. Only rows of the active tier write
		// CurPerCycle and pocket limits; other rows just restore the displayed value.
		if (redrawItems && !TradeAmountField.isFocused)
		{
			TradeAmountField.text = lastValue.ToString();
			if (_activeTier)
			{
				curTr.CurPerCycle = lastValue;
				if (Logic.IsItem(curTr.Input.First))
				{
					// Limits are keyed by id and quality and equal CurPerCycle times the per-unit
					// amount; for example 3 × 4 gives a limit of 12.
					curPort.InPocket.SpecifiedLimits[curTr.Input.First+"_"+ curTr.InputQuality.Second] = curTr.CurPerCycle * curTr.Input.Second;
				}
				// An output limit is set for items, and for anything that is neither a building
				// nor SCIENCE or COIN.
				if (Logic.IsItem(curTr.Output.First)|| !Logic.IsBuilding(curTr.Output.First)&& curTr.Output.First!="SCIENCE"&& curTr.Output.First != "COIN")
				{
					curPort.OutTradePocket.SpecifiedLimits[curTr.Output.First + "_" + curTr.OutputQuality.Second] = curTr.CurPerCycle * curTr.Output.Second;
				}
				InputItem.SetData(curTr.Input.First, curTr.InputQuality.Second, curPort.PocketRef, curTr.CurPerCycle * curTr.Input.Second, true, _activeTier && !curTr.Paused);
				OutputItem.SetData(curTr.Output.First, curTr.OutputQuality.Second, curPort.OutTradePocket, curTr.CurPerCycle * curTr.Output.Second, false, _activeTier && !curTr.Paused);
			}
			redrawItems = false;

			int maxtier = 0;
			float sumValue = 0;
			for (maxtier = 0; maxtier < curPort.Transactions.ValuesByTier.Count; maxtier++)
			{
				sumValue += curPort.Transactions.ValuesByTier[maxtier];
				if (sumValue > ActiveComponent.Model.CurrentData.TradingOrganizationsValue[curPort.Transactions.Id])
				{
					break;
				}
			}
			// Uses the same maxtier rule as SetData, recomputed because the organization value may
			// have changed since then.
			if (curTier + 2 >= maxtier)
			{
				Influence.text = Logic.ColorTransform("INFLUENCE_COLOR", "+" + curPort.Transactions.ValueGainedByTier[curTier].ToString()) + " " + Localization.TextResources.GetString("INFLUENCE_PER_TRANSACTION");
				SumInfluence.text = Logic.ColorTransform("INFLUENCE_COLOR", "+" + (curPort.Transactions.ValueGainedByTier[curTier] * curTr.CurPerCycle).ToString()) + " " + Localization.TextResources.GetString("INFLUENCE_PER_FULL_TRADE");
			}
			else
			{
				Influence.gameObject.SetActive(false);
				SumInfluence.gameObject.SetActive(false);
			}
			Redraw();
		}
	}
}
