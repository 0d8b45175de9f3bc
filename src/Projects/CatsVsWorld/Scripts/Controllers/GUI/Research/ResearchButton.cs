/*
 * Renders one node of a research tree and handles hover and clicks. Init stores the BuildingData
 * and, when a cube is required and not yet used, creates two connector line images. Redraw then
 * rebuilds progress fills, queue numbers, craft outputs, upgrade slots and badges from
 * Model.CurrentData, StaticData and Logic. A node with an undone unlock objective gets a hidden
 * layout, and one needing an unused cube gets a cube button placed between it and its first
 * requirement, joined to both by the lines. Accepting a cube in the shared ResearchView panel
 * spends it and redraws every button; Update and HighlightCube track hover and warnings on the
 * lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Components.Events;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Scripting;

public class ResearchButton : ActiveComponent
{
	public WeakEvent<string> SetResearch = new WeakEvent<string>();

	[SceneBind("Comics")]
	protected Button Comics;

	[SceneBind("Comics/ExtraHovered")]
	protected Image ExtraHovered;

	[SceneBind("Comics/Warning")]
	protected Image Warning;

	[SceneBind("Comics")]
	protected TooltipHelper ComicsTooltip;

	[SceneBind("Comics")]
	public HoverHelper ComicsHover;

	[SceneBind("Upgrades")]
	protected RectTransform UpgradesRoot;
	
	[SceneBind("Upgrades/Up0")]
	protected BuildingUpgradeView up0;

	[SceneBind("Upgrades/Up1")]
	protected BuildingUpgradeView up1;

	[SceneBind("Upgrades/Up2")]
	protected BuildingUpgradeView up2;

	/// <summary>
	/// Upgrade slot views in slot order, so an upgrade's Position indexes straight into this list
	/// (0 to 2); filled in OnInit.
	/// </summary>
	protected List<BuildingUpgradeView> UpgradesPositions = new List<BuildingUpgradeView>();

	[SceneBind("Base/Icon")]
	protected Image icon;

	[SceneBind("Base/Icon/Full")]
	protected Image iconFull;

	[SceneBind("Base/Icon/FullCat")]
	protected Image iconFullCat;

	[SceneBind("Base/Icon/Num")]
	protected TMPro.TMP_Text num;

	[SceneBind("Base/Icon/Crafts")]
	protected HorizontalLayoutGroup CraftGroup;

	[SceneBind("Base/Icon/Crafts/CraftBack")]
	protected Image CraftBack;

	/// <summary>
	/// Clones of CraftBack made by UpdateCraft, one per distinct recipe output; each clone is named
	/// after its output id, which is used to skip duplicates.
	/// </summary>
	private List<GameObject> CraftsList = new List<GameObject>();

	[SceneBind("Base/Icon/Crafts/Plus")]
	protected Image Plus;

	[SceneBind("Base/Selected")]
	protected Image selected;

	[SceneBind("Base")]
	protected PointerHelper Base;
	
	[SceneBind("Base/Ready")]
	protected Image Ready;

	[SceneBind("Base/InProgress")]
	protected Image InProgress;

	[SceneBind("Base/NewImage")]
	protected Image NewImage;

	[SceneBind("Base/CatProgress")]
	protected Image CatProgress;

	[SceneBind("Base/Hovered")]
	public Image Hovered;

	[SceneBind("Base/Selected")]
	public Image Selected;

	[SceneBind] private Button _btn;

	public bool SelectedBool = false;

	public WeakEvent<BuildingData> OnSelected = new WeakEvent<BuildingData>();

	public WeakEvent OnPointerEntered = new WeakEvent();

	public WeakEvent OnPointerExited = new WeakEvent();
	public BuildingData Data;
	protected RectTransform selfRect;
	/// <summary>
	/// While true, the selection frame stays on regardless of Model.SelectedResearch; set by
	/// SetForceSelectState and read in Redraw.
	/// </summary>
	private bool ForceSelected = false;

	[SceneBind("Base/Icon/Crafts")]
	protected RectTransform Crafts;

	/// <summary>
	/// DoneObjectives count at the last hidden-layout draw; starting at -1 means the first hidden
	/// draw runs, and later ones are skipped until the count changes.
	/// </summary>
	private int oldObjNum = -1;

	public Image LineFrom, LineTo;

	/// <summary>
	/// True while HighlightCube has put this node in warning mode; Update then leaves line colors
	/// and the cube image untouched.
	/// </summary>
	public bool showWarningState = false;
	/// <summary>
	/// Latch for Update: once no cube is needed or the cube was used, it stays true and Update
	/// returns at once.
	/// </summary>
	bool checkCube = false;
	/// <summary>
	/// Set when UpdateCraft added at least one craft clone; lets Redraw rebuild crafts when a
	/// hidden node becomes visible.
	/// </summary>
	private bool hasCrafts = false;
	public bool Hidden = false;
	/// <summary>
	/// Set when the unlock objective is absent from StaticData.Objectives; from then on Redraw
	/// returns at once, keeping the question-mark state.
	/// </summary>
	private bool cantBeChanged = false;

	/// <summary>
	/// Turns the warning state for this node's cube requirement on or off. A node whose cube button
	/// is hovered keeps its state unless force is true, so DropAllCubesWarnings, which passes no
	/// force, leaves that node alone. Without connector lines only the flag changes.
	/// </summary>
	public void HighlightCube(bool state, bool force = false)
	{
		if ((ComicsHover.Hovered && !force)) 
			return;
		

		showWarningState = state;
		if (LineTo != null)
		{
			var unlocked = Data.IsUnlocked();
			if (state)
			{
				LineTo.gameObject.SetActive(state);
				// The "from" line is shown only while the node is still locked, so an unlocked
				// node highlights just its own link to the cube.
				LineFrom.gameObject.SetActive(state && !unlocked);
			}
			else
			{
				LineTo.gameObject.SetActive(state);
				LineFrom.gameObject.SetActive(state);
			}

			LineTo.color = Logic.GetUIColorAsNormalizaedFloat("LINE_REQUIRED");
			LineFrom.color = Logic.GetUIColorAsNormalizaedFloat("LINE_LOCKED");

			// The cube image is hidden and the warning image shown in its place while the warning
			// is on.
			Comics.image.enabled = !state;
			Warning.gameObject.SetActive(state);
		}
	}

	/// <summary>
	/// Polls each frame to keep the cube connector lines in step with hover on the cube button.
	/// Hovering shows the "to" line and, for a locked node, the "from" line; otherwise only the
	/// "to" line stays visible.
	/// </summary>
	private void Update()
	{
		if (checkCube) return;
		if (Data == null) return;
		// Nothing to track if no cube is required or it was already used, so the latch is set and
		// later frames return early.
		if (string.IsNullOrEmpty(Data.CubeRequired) || Logic.IsCubeUsed(Data.Id)) 
		{
			checkCube = true;
			return;
		}
		
		var unlocked = Data.IsUnlocked();
		if (!showWarningState)
		{
			LineFrom.color = Logic.GetUIColorAsNormalizaedFloat("LINE_REQUIRED");
			if (ComicsHover.Hovered)
			{
				LineTo.color = Logic.GetUIColorAsNormalizaedFloat("LINE_LOCKED");
				LineFrom.gameObject.SetActive(ComicsHover.Hovered && !unlocked);	
				LineTo.gameObject.SetActive(ComicsHover.Hovered);	
			}
			else
			{
				LineFrom.gameObject.SetActive(ComicsHover.Hovered);
				LineTo.gameObject.SetActive(true);
				LineTo.color = Logic.GetUIColorAsNormalizaedFloat("LINE_LOCKED");
			}
		}

		if (!showWarningState) Comics.image.enabled = true;
	}

	/// <summary>
	/// Hover handler: picks the tooltip key, brings this node to the front, shows the hover frame
	/// and places the tooltip above the node.
	/// </summary>
	public virtual void OnPointerEnter(PointerEventData eventData)
	{
		var tooltip_index = Data.Id;

		// The tooltip key falls back in order: the node id, then COMPLETE_TUTORIAL when the
		// objective is not done, then AVAILABLE_STAGE when the objective id is not in
		// StaticData.Objectives; the last check wins when both hold.
		if (Data.UnlockObjective != null && Data.UnlockObjective.Length > 0)
		{
			if (!Model.CurrentData.DoneObjectives.Contains(Data.UnlockObjective))
				tooltip_index = "COMPLETE_TUTORIAL";
			if (StaticData.Objectives.FindIndex((o) => o.Id == Data.UnlockObjective) == -1)
				tooltip_index = "AVAILABLE_STAGE";
		}

		SelectedBool = true;
		// Moving to the last sibling draws this node above its neighbours.
		gameObject.transform.SetAsLastSibling();
		Hovered.gameObject.SetActive(true);
		Controller.Tooltip.RedrawItem(tooltip_index);

		var v = transform.position;
		var array = Helper.GetWorldCorners(selfRect);
		// The tooltip anchor is shifted right by half the span between corners 1 and 2 and raised
		// 20 units; e.g. corners at x 100 and 180 move it 40 units right.
		v.x += (array[2].x - array[1].x) / 2f;
		v.y += 20f;
		Controller.Tooltip.Switch(v, Vector3.up, selfRect, true, true);

		if (Model.IsEditor)
		{
			selected.gameObject.SetActive(Model.CurrentData.AllowedResearchesInScenario.Contains(Data.Id));
		}

		OnPointerEntered.Invoke();
		// The first hover marks the research as seen in NewResearches and removes the "new" badge
		// for good.
		if (NewImage != null && NewImage.gameObject.activeInHierarchy)
		{
			Model.CurrentData.NewResearches.TryAdd(Data.Id);
			DestroyImmediate(NewImage.gameObject);
		}
	}

	/// <summary>
	/// Forces the selection frame on, or lets it follow Model.SelectedResearch again when false.
	/// </summary>
	public void SetForceSelectState(bool state)
	{
		ForceSelected = state;
		if (Model.SelectedResearch != null)
			selected.gameObject.SetActive(ForceSelected || Data.Id == Model.SelectedResearch.Id);
		else selected.gameObject.SetActive(ForceSelected);
	}

	public virtual void OnPointerExit(PointerEventData eventData)
	{
		SelectedBool = false;
		if (Model.IsEditor)
			selected.gameObject.SetActive(Model.CurrentData.AllowedResearchesInScenario.Contains(Data.Id));

		Hovered.gameObject.SetActive(false);

		var v = transform.position;
		Controller.Tooltip.Switch(v, false, false, false);
		OnPointerExited.Invoke();
	}

	/// <summary>
	/// Binds scene children, hooks the Base pointer events and prepares the three upgrade slots,
	/// hidden until Redraw fills them. The list order up0, up1, up2 is what upgrade Position values
	/// index.
	/// </summary>
	protected override void OnInit()
	{
		SceneBindContainer.BindObjects(this, transform);
		Base.PointerEnter.AddListener(OnPointerEnter);
		Base.PointerExit.AddListener(OnPointerExit);
		Base.PointerClick.AddListener(OnPointerClick);
		UpgradesPositions.Clear();
		UpgradesPositions.Add(up0);
		UpgradesPositions.Add(up1);
		UpgradesPositions.Add(up2);

		up0.Init();
		up1.Init();
		up2.Init();
		foreach (var v in UpgradesPositions)
		{
			if (v == null) continue;
			v.gameObject.SetActive(false);
		}
		// Builds the craft icons at init; Redraw rebuilds them only when a hidden node with crafts
		// becomes visible.
		UpdateCraft();
		selfRect = gameObject.GetComponent<RectTransform>();
		// The cube or comics button starts hidden; Redraw turns it on only in the branches that
		// need it.
		Comics.gameObject.SetActive(false);
	}

	/// <summary>
	/// Sets the data before base.Init so anything it triggers can read it, names the GameObject
	/// after the id (Redraw later finds requirement buttons by that name), and creates connector
	/// lines for an unused cube requirement.
	/// </summary>
	public void Init(BuildingData data)
	{
		Data = data;
		base.Init();
		gameObject.name = data.Id;
		Hovered.gameObject.SetActive(false);

		if (Model.IsEditor)
		{
			selected.gameObject.SetActive(Model.CurrentData.AllowedResearchesInScenario.Contains(data.Id));
		}
		// Each line is made only if not already present, so repeated Init calls reuse them.
		if (!string.IsNullOrEmpty(data.CubeRequired) && !Logic.IsCubeUsed(Data.Id))
		{
			NewImage.gameObject.SetActive(false);
			if (LineTo == null)
			{
				var line = Instantiate(Logic.GetPrefab("UI/StatLine"));
				line.transform.SetParent(Controller.ResearchView.SecondaryConnectionsContainer);
				// SetParent keeps world scale by default, so the scale is reset to one in the
				// container's local space.
				line.transform.localScale = Vector3.one;
				LineTo = line.GetComponent<Image>();

				LineTo.color = Logic.GetUIColorAsNormalizaedFloat("LINE_LOCKED");
			}
			if (LineFrom == null)
			{
				var line = Instantiate(Logic.GetPrefab("UI/StatLine"));
				line.transform.SetParent(Controller.ResearchView.SecondaryConnectionsContainer);
				line.transform.localScale = Vector3.one;
				LineFrom = line.GetComponent<Image>();

				LineFrom.color = Logic.GetUIColorAsNormalizaedFloat("LINE_REQUIRED");
			}
		}
	}

	/// <summary>
	/// Stretches and rotates a line image so it joins two world points: centered at their midpoint,
	/// width equal to the distance divided by the root's x scale to convert to local units, angle
	/// from atan2. E.g. points (0,0) and (100,100) with root scale 1 give width about 141 at 45
	/// degrees.
	/// </summary>
	private void DrawLineBetweenPoints(Image line, Vector3 p1, Vector3 p2)
	{
		p1.z = 0;
		p2.z = 0;
		var go = line.gameObject;
		go.transform.position = (p1 + p2) * 0.5f;

		var rectTranform = go.GetComponent<RectTransform>();
		var size = rectTranform.sizeDelta;
		size.x = (p1 - p2).magnitude / (gameObject.transform.root.localScale.x);
		rectTranform.sizeDelta = size;

		go.transform.rotation = Quaternion.Euler(0, 0, Mathf.Atan2(p2.y - p1.y, p2.x - p1.x) * Mathf.Rad2Deg);
	}

	/// <summary>
	/// Left click selects via CheckClick; in the editor a right click sets progress to cost minus
	/// progress, e.g. with cost 100, progress 0 becomes 100 and 100 becomes 0.
	/// </summary>
	public virtual void OnPointerClick(PointerEventData pointerEventData)
	{
		if (pointerEventData.button == PointerEventData.InputButton.Left)
		{
			CheckClick();
		}

		if (Model.IsEditor)
		{
			if (pointerEventData.button == PointerEventData.InputButton.Right)
			{
				Data.CurResearchProgress = Data.ResearchCost - Data.CurResearchProgress;
				Redraw();
				return;
			}
		}
	}

	/// <summary>
	/// Rebuilds the row of craft output icons from the craftable object's work logics. Old clones
	/// are destroyed first; for every recipe the first output key is taken, and one clone of
	/// CraftBack is made per distinct key, using the item sprite or, failing that, the building
	/// icon. CraftBack itself serves as a template and is hidden at the end.
	/// </summary>
	private void UpdateCraft() 
	{
		if (Crafts == null) return;

		foreach (GameObject v in CraftsList)
		{
			DestroyImmediate(v);
		}
		CraftsList.Clear();

		Crafts.gameObject.SetActive(true);
		CraftBack.gameObject.SetActive(true);
		var data = Logic.GetCraftableObject(Data.Id);
		if (data is not null) 
		{
			// The plus marker appears only for SERVICE objects and is moved after the clones so it
			// stays last.
			Plus.gameObject.SetActive(data.Type == "SERVICE");
			if (data.Type == "SERVICE")
				CraftBack.sprite = Logic.GetSprite("UI/SERVICE_ITEM_BACK");
			else
				CraftBack.sprite = Logic.GetSprite("UI/ITEM_BACK");
			if (!string.IsNullOrEmpty(data.workLogic))
			{
				foreach (var logicName in data.WorkLogics)
				{
					var logic = Logic.GetRecieptsByID(logicName);
					if (logic.Count > 0)
					{
						foreach (var reciept in logic)
						{
							var reciepts = new List<string>(reciept.Output.Keys);
							// Each recipe must have at least one output key. An output already
							// shown is skipped, so two recipes making the same item give one icon.
							if (CraftsList.Find(j => j.name == reciepts[0]) == null)
							{
								var obj = UnityUtils.CloneUIElement(CraftBack.gameObject);
								obj.name = reciepts[0];
								CraftsList.Add(obj);
								Image gg = obj.transform.Find("Craft").GetComponent<Image>();
								gg.sprite = Logic.GetItemSprite(reciepts[0], 0);
								if (gg.sprite == null) 
								{
									gg.sprite = Logic.GetBuildingIcon(reciepts[0]);
								}
								hasCrafts = true;
							}
						}
					}
					else
					{
						// Any work logic with no recipes hides the crafts row.
						Crafts.gameObject.SetActive(false);
					}
				}
			}
			else
			{
				Crafts.gameObject.SetActive(false);
			}
			if (data.Type == "SERVICE")
				Plus.transform.SetAsLastSibling();
		}
		else 
		{
			Crafts.gameObject.SetActive(false);
		}

		CraftBack.gameObject.SetActive(false);
	}

	/// <summary>
	/// Raises OnSelected only for a node whose unlock objective, if any, exists in
	/// StaticData.Objectives, that is not hidden and is not WIN_GAME.
	/// </summary>
	private void CheckClick()
	{
		if (Data.UnlockObjective != null && Data.UnlockObjective.Length > 0)
		{
			if (StaticData.Objectives.FindIndex((o) => o.Id == Data.UnlockObjective) == -1)
				return;
		}

		if (Hidden)
		{
			return;
		}

		if (Data.Id == "WIN_GAME") 
		{
			return;
		}
		OnSelected.Invoke(Data);
	}

	public void ForceRedraw()
	{

		if (!gameObject.activeSelf)
			return;
		Redraw();
	}

	/// <summary>
	/// Clears the warning state on every research button; hooked to the cube button's exit event.
	/// </summary>
	public void DropAllCubesWarnings()
	{
		foreach (var btn in Controller.ResearchView.ResearchBtns)
		{
			btn.HighlightCube(false);
		}
	}

	/// <summary>
	/// Moves both connector lines to the end of their container so they draw above other
	/// connections; hooked to the cube button's enter event.
	/// </summary>
	public void PrioritizeLines()
	{
		if (LineTo != null)
		{
			LineTo.transform.SetAsLastSibling();
			LineFrom.transform.SetAsLastSibling();
		}
	}

	/// <summary>
	/// Rebuilds the node from current game data. Order matters: frozen nodes return first, unknown
	/// objectives freeze the node, researched nodes place upgrades, and the unlock test picks the
	/// visible or hidden layout; the visible layout then sets up a comics or cube button, then
	/// badges and upgrade queue numbers.
	/// </summary>
	protected override void Redraw()
	{
		if (cantBeChanged)
		{
			return;
		}
		if (num != null)
		{
			// The queue badge is 1-based and only shown when more than one item is queued; e.g.
			// queue [A, B, C] gives "2" for B.
			num.gameObject.SetActive(Model.CurrentData.ResearchQueue.Contains(Data.Id) && Model.CurrentData.ResearchQueue.Count > 1);
			num.text = (Model.CurrentData.ResearchQueue.FindIndex((i) => i == Data.Id) + 1).ToString();
		}

		// An id in NewResearches has already been seen, so its "new" badge is removed.
		if (Model.CurrentData.NewResearches.Contains(Data.Id))
			if (NewImage != null)
				DestroyImmediate(NewImage.gameObject);
		_btn.enabled = true;

		if (Data.UnlockObjective != null && Data.UnlockObjective.Length > 0)
		{
			// Objective id unknown to StaticData: show a question mark, disable the button, and
			// set cantBeChanged so later Redraws skip this node.
			if (StaticData.Objectives.FindIndex((o) => o.Id == Data.UnlockObjective) == -1)
			{
				if (NewImage != null)
					NewImage.gameObject.SetActive(false);
				Crafts.gameObject.SetActive(false);
				icon.sprite = Logic.GetSprite("Buildings/QuestionMark");
				if (Ready != null)
					DestroyImmediate(Ready.gameObject);
				iconFull.gameObject.SetActive(false);
				iconFullCat.gameObject.SetActive(false);
				_btn.enabled = false;
				selected.gameObject.SetActive(ForceSelected);
				if (InProgress != null)
					InProgress.gameObject.SetActive(false);

				// In tutorials and scenarios only researches in the allowed list are shown, except
				// in the editor.
				if (Model.IsTutorial || Model.IsScenario)
					gameObject.SetActive(Model.IsEditor || Model.CurrentData.AllowedResearchesInScenario.Contains(Data.Id));
				Hidden = true;
				cantBeChanged = true;
				return;
			}
		}


		if (Model.IsTutorial || Model.IsScenario)
		{
			if (NewImage != null)
				NewImage.gameObject.SetActive(false);
			gameObject.SetActive(Model.IsEditor || Model.CurrentData.AllowedResearchesInScenario.Contains(Data.Id));
		}

		// Queued, researched, zero-cost, or progressed past cat knowledge nodes count as seen and
		// lose the "new" badge.
		if (Model.CurrentData.ResearchQueue.Contains(Data.Id))
			if (NewImage != null)
				 {
					Model.CurrentData.NewResearches.TryAdd(Data.Id);
					DestroyImmediate(NewImage.gameObject);
				 }

		foreach (var v in UpgradesPositions)
		{
			if (v == null) continue;
			v.gameObject.SetActive(false);
		}
		if (Data.IsResearched())
		{
			if (NewImage != null)
				 {
					Model.CurrentData.NewResearches.TryAdd(Data.Id);
					DestroyImmediate(NewImage.gameObject);
				 }

			if (Ready != null)
				DestroyImmediate(Ready.gameObject);
			// Each upgrade whose ParentId is this node fills the slot at its Position, which must
			// be 0 to 2.
			var usedPos = new List<BuildingUpgrade>();
			foreach (var item in Model.CurrentData.Upgrades)
			{
				if (item.ParentId == Data.Id)
				{
					UpgradesPositions[item.Position].gameObject.SetActive(true);
					UpgradesPositions[item.Position].gameObject.name = item.Id;
					UpgradesPositions[item.Position].SetData(item);
					usedPos.Add(item);
				}
			}

			var has = false;
			// Slots left inactive are destroyed; the index is stepped back to re-check the same
			// entry, which now compares as null.
			for (int i = 0; i < UpgradesPositions.Count; i++)
			{
				if (UpgradesPositions[i] != null && !UpgradesPositions[i].gameObject.activeSelf)
				{
					DestroyImmediate(UpgradesPositions[i].gameObject);
					i--;
				}
				else
					has = true;
			}
			// With HideCompletedUpgradesOnTree on, finished upgrades are hidden after placement.
			foreach (var item in usedPos)
			{
				if (Model.CurrentData.HideCompletedUpgradesOnTree && item.IsResearched())
				{
					if (UpgradesPositions[item.Position] != null)
						UpgradesPositions[item.Position].gameObject.SetActive(false);
				}
			}
			if (!has && UpgradesRoot != null) 
			{
				DestroyImmediate(UpgradesRoot.gameObject);
			}

			if (InProgress != null)
			{
				DestroyImmediate(InProgress.gameObject);
				DestroyImmediate(iconFullCat.gameObject);
				DestroyImmediate(num.gameObject);
			}
		}
		if (Data.CurResearchProgress > 0 && Data.CurResearchProgress > Data.CurCatKnowlegeProgress)
			if (NewImage != null)
			{
				Model.CurrentData.NewResearches.TryAdd(Data.Id);
				DestroyImmediate(NewImage.gameObject);
			}

		// Visible layout when there is no unlock objective or it is done.
		if (Data.UnlockObjective == null || Data.UnlockObjective.Length == 0 || Model.CurrentData.DoneObjectives.Contains(Data.UnlockObjective))
		{
			if (NewImage != null)
				NewImage.gameObject.SetActive(true);
			icon.sprite = Logic.GetBuildingIcon(Data.Id + "_HIDDEN");
			iconFull.sprite = Logic.GetBuildingIcon(Data.Id);
			if (iconFullCat != null) iconFullCat.sprite = iconFull.sprite;
			// The progress fill is CurResearchProgress over ResearchCost; the cat fill is
			// CurCatKnowlegeProgress over the cost, drops to zero once research progress reaches
			// the cost, and is hidden once cat progress does.
			if (Data.ResearchCost > 0)
			{
				iconFull.gameObject.SetActive(true);
				iconFull.fillAmount = Data.CurResearchProgress / Data.ResearchCost;
				if (iconFullCat != null)
				{
					iconFullCat.gameObject.SetActive(Data.CurCatKnowlegeProgress > 0);
					if(Data.CurResearchProgress < Data.ResearchCost)
						iconFullCat.fillAmount = Data.CurCatKnowlegeProgress / Data.ResearchCost;
					else iconFullCat.fillAmount = 0;
					if(Data.CurCatKnowlegeProgress >= Data.ResearchCost) iconFullCat.gameObject.SetActive(false);
				}
			}
			else
			{
				// A zero-cost research is shown fully filled, with no ready or new badge.
				if (NewImage != null)
				 {
					Model.CurrentData.NewResearches.TryAdd(Data.Id);
					DestroyImmediate(NewImage.gameObject);
				 }

				if (Ready != null)
					DestroyImmediate(Ready.gameObject);
				iconFull.fillAmount = 1;
				if (iconFullCat != null) 
				{
					iconFullCat.fillAmount = 0;
					iconFullCat.gameObject.SetActive(false);
				}
				icon.enabled = false;
			}

			// Nested ifs without braces: outside the editor the frame follows ForceSelected or the
			// selected research; in the editor the final else shows allowed scenario researches.
			if(!Model.IsEditor)
			if (Model.SelectedResearch != null)
				selected.gameObject.SetActive(ForceSelected || Data.Id == Model.SelectedResearch.Id);
			else selected.gameObject.SetActive(ForceSelected);
			else selected.gameObject.SetActive(ForceSelected || Model.CurrentData.AllowedResearchesInScenario.Contains(Data.Id));

			if (InProgress != null)
				InProgress.gameObject.SetActive(!Data.IsResearched() && (Data.Id == Model.CurrentData.CurrentResearchId));
			// Crafts are rebuilt only on the hidden-to-visible transition.
			if (Hidden && hasCrafts) 
			{
				UpdateCraft();
				if (Crafts != null && !Crafts.gameObject.activeSelf) 
				{
					DestroyImmediate(Crafts);
				}
			}
			Hidden = false;
		}
		else
		{
			// Hidden layout; redone only when the DoneObjectives count has changed since last
			// time.
			if (oldObjNum == Model.CurrentData.DoneObjectives.Count)
				return;
			if (NewImage != null)
				NewImage.gameObject.SetActive(false);
			oldObjNum = Model.CurrentData.DoneObjectives.Count;
			icon.sprite = Logic.GetSprite("Buildings/HiddenBuilding");
			if (Ready != null)
				Ready.gameObject.SetActive(false);
			Comics.image.sprite = icon.sprite;
			// Removing before adding keeps a single copy of each listener across repeated Redraws.
			ComicsHover.Exit.RemoveListener(DropAllCubesWarnings);
			ComicsHover.Exit.AddListener(DropAllCubesWarnings);
			ComicsHover.Enter.RemoveListener(PrioritizeLines);
			ComicsHover.Enter.AddListener(PrioritizeLines);
			iconFull.gameObject.SetActive(false);
			if (iconFullCat != null)
				iconFullCat.gameObject.SetActive(false);
			_btn.enabled = false;
			selected.gameObject.SetActive(false);
			if (InProgress != null)
				InProgress.gameObject.SetActive(false);
			Hidden = true;
			Crafts.gameObject.SetActive(false);

			// In a campaign a hidden node with a start comics shows the disabled button halfway
			// between this node and its first requirement; Requirements[0] must name a button in
			// ResearchBtns.
			if (!string.IsNullOrEmpty(Data.StartResearchComics) && Model.CurrentData.GameType == "CAMPAIGN")
			{
				if (ExtraHovered != null)
					DestroyImmediate(ExtraHovered);
				ComicsTooltip.Key = "COMPLETE_TUTORIAL_FIRST";
				var rect = Helper.GetWorldRect(Controller.ResearchView.ButtonPrototypeResearch.gameObject.GetComponent<RectTransform>());

				Comics.gameObject.SetActive(true);
				Comics.enabled = false;

				var v = gameObject.transform.position;
				var p2 = Controller.ResearchView.ResearchBtns.Find((i) => i.Data.Id == Data.Requirements[0]).transform.position;

				// The midpoint is offset by half the prototype button's size; e.g. nodes at (0,0)
				// and (200,0) with a 100 by 60 prototype put it at (150,-30).
				Comics.gameObject.transform.position = (v + p2 + new Vector3(rect.width, -rect.height)) * 0.5f;
			}
			else if (!string.IsNullOrEmpty(Data.CubeRequired) && !Logic.IsCubeUsed(Data.Id))
			{
				if (NewImage != null)
					NewImage.gameObject.SetActive(false);

				Comics.gameObject.SetActive(true);
				Comics.enabled = false;
				Comics.transform.localScale = Vector3.one * 1.5f;
				ComicsTooltip.Key = "COMPLETE_TUTORIAL_FIRST";
				if(ExtraHovered != null)
					ExtraHovered.gameObject.SetActive(false);

				var rect = Helper.GetWorldRect(Controller.ResearchView.ButtonPrototypeResearch.gameObject.GetComponent<RectTransform>());
				var v = gameObject.transform.position;
				var p2 = Controller.ResearchView.ResearchBtns.Find((i) => i.Data.Id == Data.Requirements[0]).transform.position;

				Comics.gameObject.transform.position = (v + p2 + new Vector3(rect.width, -rect.height)) * 0.5f;
				// Lines run from each node's offset position to the cube button; the second
				// requirement lookup is by GameObject name, which Init set to the id.
				DrawLineBetweenPoints(LineTo, transform.position + new Vector3(rect.width, -rect.height) * 0.5f, Comics.transform.position);

				p2 = Controller.ResearchView.ResearchBtns.Find((i) => i.name == Data.Requirements[0]).transform.position;
				DrawLineBetweenPoints(LineFrom, p2 + new Vector3(rect.width, -rect.height) * 0.5f, Comics.transform.position);
			}
			else
			{
				Comics.gameObject.SetActive(false);
			}
			return;
		}
		// Unwatched start comics in a campaign: the button opens the comics and hides itself, and
		// is clickable only when the node is unlocked.
		if (!string.IsNullOrEmpty(Data.StartResearchComics) && !Model.CurrentData.WatchedComicses.Contains(Data.StartResearchComics) && Model.CurrentData.GameType == "CAMPAIGN")
		{
			if (ExtraHovered != null)
				DestroyImmediate(ExtraHovered);

			var rect = Helper.GetWorldRect(Controller.ResearchView.ButtonPrototypeResearch.gameObject.GetComponent<RectTransform>());

			Comics.gameObject.SetActive(true);
			Comics.onClick.RemoveAllListeners();
			Comics.onClick.AddListener(() =>
			{
				Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
				Controller.OpenComics(Data.StartResearchComics);
				Comics.gameObject.SetActive(false);
			});

			var v = gameObject.transform.position;
			var p2 = Controller.ResearchView.ResearchBtns.Find((i) => i.Data.Id == Data.Requirements[0]).transform.position;

			Comics.gameObject.transform.position = (v + p2 + new Vector3(rect.width, -rect.height)) * 0.5f;

			var unlocked = Data.IsUnlocked();
			Comics.enabled = unlocked;
			
			if (unlocked)
				ComicsTooltip.Key = Data.StartResearchComics + "_COMICS_NAME";
			else
				ComicsTooltip.Key = "STORY_CHAPTER";
				
				if (!Hidden)
				{
					Comics.image.sprite = unlocked ? Logic.GetSprite("UI/COMICS_ICON") : Logic.GetSprite("UI/COMICS_HIDDEN_ICON");
			}
		}
		else if (!string.IsNullOrEmpty(Data.CubeRequired) && !Logic.IsCubeUsed(Data.Id))
		{
			// Unused cube requirement: the button shows the cube category and opens the shared
			// cube panel on click.
			if (NewImage != null)
				NewImage.gameObject.SetActive(false);

			Comics.gameObject.SetActive(true);
			Comics.image.sprite = Logic.GetSprite("UI/" + Data.CubeRequired);
			ComicsHover.Exit.RemoveListener(DropAllCubesWarnings);
			ComicsHover.Exit.AddListener(DropAllCubesWarnings);

			ComicsTooltip.Key = string.Empty;
			ComicsTooltip.Text = Localization.TextResources.GetString("CUBE_REQUIRED") + ": " + Localization.TextResources.GetString("SKILL_CATEGORY_" + Data.CubeRequired);
			Comics.transform.localScale = Vector3.one * 1.5f;
			Comics.enabled = true;
			Comics.onClick.RemoveAllListeners();
			Comics.onClick.AddListener(() =>
			{
				Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
				Sound.Play("WINDOW_OPEN_SOUND", SoundGroup.UI);
				Controller.ResearchView.CubeImage.sprite = Logic.GetSprite("UI/" + Data.CubeRequired);
				Controller.ResearchView.UseCube.gameObject.SetActive(true);

				var hasMarked = false;
				var allMarked = true;
				// Scans archives on a non-zero territory whose cube is still present and matches
				// the category; e.g. two matches with only one territory marked favourite give
				// hasMarked true and allMarked false, so MarkTerritories is offered.
				foreach (var archiveId in Model.CatArchives)
				{
					foreach (var b in Model.CurrentData.BuildingsDict[archiveId])
					{
						var terr = Model.CurrentData.Territories[b.Coordinate.x, b.Coordinate.y];
						if (terr == 0) continue;
						var obj = b as CatArchive;
						if (!obj.CubeRemoved)
						if (Data.CubeRequired == obj.CubeCategory) 
						{
							hasMarked = true;
							allMarked = allMarked && Model.CurrentData.TerriotoryTemplates[terr].MarkedAsFavorite;
						}
					}
				}
				var unlocked = Data.IsUnlocked();
				Controller.ResearchView.MarkTerritories.gameObject.SetActive(hasMarked && !allMarked);
				Controller.ResearchView.NoMarkTerritories.gameObject.SetActive(!Controller.ResearchView.MarkTerritories.gameObject.activeSelf && hasMarked);
				Controller.ResearchView.UseCubeAccept.gameObject.SetActive(Model.CurrentData.CubesCollected[Data.CubeRequired] > 0 && unlocked);
				Controller.ResearchView.NoTerritoriesText.gameObject.SetActive(!Controller.ResearchView.MarkTerritories.gameObject.activeSelf && !hasMarked);
				if (unlocked)
				{
					Controller.ResearchView.NoCubeText.Text = Logic.ColorTransform("WARNING", Localization.TextResources.GetString("NO_CUBE"));
				}
				else
				{
					Controller.ResearchView.NoCubeText.Text = Logic.ColorTransform("WARNING", Localization.TextResources.GetString("RESEARCH_PREV_RESEARCH"));
				}
				if (!hasMarked)
					Controller.ResearchView.NoTerritoriesText.text = Localization.TextResources.GetString("CUBES_ON_UNLOCKED_TERRITORIES");
				else
				{
					Controller.ResearchView.NoTerritoriesText.text = Localization.TextResources.GetString("TERRITORIES_ALREADY_MARKED");
				}
				Controller.ResearchView.NoCubeText.gameObject.SetActive(!Controller.ResearchView.UseCubeAccept.gameObject.activeSelf);
				Controller.ResearchView.CurrentCubeCategory = Data.CubeRequired;
				Controller.ResearchView.UseCubeAccept.onClick.RemoveAllListeners();
				// Accepting spends one cube, records this research in CubesUsedInResearches,
				// removes the cube button and both lines, and redraws every active button.
				Controller.ResearchView.UseCubeAccept.onClick.AddListener(() =>
				{
					var eventProperties = new Dictionary<string, object>(){
						{"id", Data.CubeRequired}
					};
					Program.Amp.Event("cubeUsed", eventProperties);
					Model.CurrentData.CubesCollected[Data.CubeRequired]--;

					Model.CurrentData.CubesUsedInResearches.Add(Data.Id);
					Logic.UnlockAchievement("USE_CUBE_ACH");
					
					Controller.ResearchView.RedrawCubes();

					Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
					Sound.Play("WINDOW_CLOSE_SOUND", SoundGroup.UI);
					Controller.ResearchView.UseCube.gameObject.SetActive(false);
					DestroyImmediate(Comics.gameObject);
					DestroyImmediate(LineFrom.gameObject);
					DestroyImmediate(LineTo.gameObject);
					foreach (var btn in Controller.ResearchView.ResearchBtns)
					{
						btn.ForceRedraw();
					}
				});
			});

			var rect = Helper.GetWorldRect(Controller.ResearchView.ButtonPrototypeResearch.gameObject.GetComponent<RectTransform>());
			var v = gameObject.transform.position;
			var p2 = Controller.ResearchView.ResearchBtns.Find((i) => i.Data.Id == Data.Requirements[0]).transform.position;

			Comics.gameObject.transform.position = (v + p2 + new Vector3(rect.width, -rect.height)) * 0.5f;
			DrawLineBetweenPoints(LineTo, transform.position + new Vector3(rect.width, -rect.height) * 0.5f, Comics.transform.position);

			p2 = Controller.ResearchView.ResearchBtns.Find((i) => i.name == Data.Requirements[0]).transform.position;
			DrawLineBetweenPoints(LineFrom, p2 + new Vector3(rect.width, -rect.height) * 0.5f, Comics.transform.position);
		}
		else if (Comics != null)
		{
			// Neither comics nor cube applies, so the button is removed.
			DestroyImmediate(Comics.gameObject);
		}

		// Badges stay off while a cube is still needed; otherwise "new" shows for unseen unlocked
		// nodes and "ready" for unlocked ones.
		if (NewImage != null)
		{
			if (!string.IsNullOrEmpty(Data.CubeRequired) && !Logic.IsCubeUsed(Data.Id))
			{
				NewImage.gameObject.SetActive(false);
			}
			else if (!Model.CurrentData.NewResearches.Contains(Data.Id))
				NewImage.gameObject.SetActive(Data.IsUnlocked());
		}
		if (Ready != null)
		{
			if (!string.IsNullOrEmpty(Data.CubeRequired) && !Logic.IsCubeUsed(Data.Id))
			{
				Ready.gameObject.SetActive(false);
			}
			else
				Ready.gameObject.SetActive(Data.IsUnlocked());
		}

		// Each shown upgrade gets a 1-based queue badge when more than one item is queued; its
		// locked marker shows whenever the badge does not.
		foreach (var v in UpgradesPositions)
		{
			if (v == null) continue;
			if (!v.gameObject.activeSelf) continue;
			var ind = Model.CurrentData.ResearchQueue.FindIndex(j => j == v.gameObject.name);
			var num = v.transform.Find("Num");
			num.gameObject.SetActive(Model.CurrentData.ResearchQueue.Count > 1 && !(ind < 0));
			if (Model.CurrentData.ResearchQueue.Count > 1 && ind >= 0)
				num.GetComponent<TMPro.TMP_Text>().text = (ind + 1).ToString();
			var locked = v.Locked;
			locked.gameObject.SetActive(!num.gameObject.activeSelf);
		}
	}
}
