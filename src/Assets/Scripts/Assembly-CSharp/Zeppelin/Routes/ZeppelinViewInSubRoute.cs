/*
 * Shows one slot for a zeppelin type with a count, either inside a subroute or in the unassigned
 * pool when SubRoute is null, and handles picking zeppelins up and dropping them. A grab clones
 * this view as a floating object stored on RoutesController.dragZeppelinObject and records the
 * taken count as ReservedZeppelins on the source slot. Clicking any slot while a drag exists
 * either cancels it (same type and subroute), returns zeppelins to the pool, or assigns them to
 * this subroute. Assigned zeppelins come from the source subroute, from idle unrouted zeppelins,
 * or from a crafted item placed as a new zeppelin. A successful drop clears the drag and redraws
 * the whole routes panel.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class ZeppelinViewInSubRoute : ActiveComponent, IPointerEnterHandler, IEventSystemHandler, IPointerExitHandler, IPointerClickHandler, IBeginDragHandler, IEndDragHandler, IDragHandler
{
	[SceneBind("Empty", true)]
	public Image Empty;

	[SceneBind("Image", true)]
	public Image Image;

	[SceneBind("Warning", true)]
	public Image Warning;

	[SceneBind("CounterText", true)]
	public TMP_Text CounterText;

	public string ZeppelinId = string.Empty;

	/// <summary>
	/// On a drag clone this holds the number carried; on a slot it is how many zeppelins of the
	/// type it lists.
	/// </summary>
	private int zeppelinsCount;

	/// <summary>
	/// Count taken by the current grab. GrabZeppelin subtracts it for display, while ForceRedraw
	/// ignores it, and SetData and a cancelled drop reset it to 0.
	/// </summary>
	public int ReservedZeppelins;

	public ZeppelinRoute SubRoute;

	public RouteVariant RouteParent;

	protected override void OnInit()
	{
		SceneBindContainer.BindObjects(this, base.transform);
	}

	public virtual void OnBeginDrag(PointerEventData eventData)
	{
		// ForceRedraw hides the counter at a zero count, so a hidden counter means there is
		// nothing to grab.
		if (!CounterText.gameObject.activeSelf)
		{
			return;
		}
		if (eventData.button == PointerEventData.InputButton.Left)
		{
			RegisterGrabZeppelinLeft();
		}
	}

	public void RegisterGrabZeppelinLeft()
	{
		// Only one drag may exist at a time. With Shift held, half the count rounded down is
		// grabbed, at least one: 5 gives 2 and 1 gives 1.
		if (zeppelinsCount != 0 && !(Controller.ResearchView.RoutesController.dragZeppelinObject != null))
		{
			if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
			{
				GrabZeppelin(Mathf.Max(1, zeppelinsCount / 2));
			}
			else
			{
				GrabZeppelin(zeppelinsCount);
			}
		}
	}

	public void OnDrag(PointerEventData eventData)
	{
	}

	public virtual void OnEndDrag(PointerEventData eventData)
	{
	}

	public virtual void OnPointerEnter(PointerEventData eventData)
	{
	}

	public virtual void OnPointerExit(PointerEventData eventData)
	{
	}

	public virtual void OnPointerClick(PointerEventData eventData)
	{
		if (Controller.ResearchView.RoutesController.dragZeppelinObject != null)
		{
			ZeppelinViewInSubRoute dragZeppelinObject = Controller.ResearchView.RoutesController.dragZeppelinObject;
			bool flag = false;
			// Dropping back onto the same type and subroute cancels the grab and restores the full
			// displayed count.
			if (dragZeppelinObject.ZeppelinId == ZeppelinId && dragZeppelinObject.SubRoute == SubRoute)
			{
				Sound.Play("DEFAULT_SOUND");
				Controller.ResearchView.RoutesController.ClearDragZeppelin();
				ReservedZeppelins = 0;
				ForceRedraw();
				return;
			}
			// One pass per carried zeppelin. The fail checks depend only on the type and this
			// slot, so they trigger on the first pass: nothing moves and the drag stays active.
			for (int n = 0; n < dragZeppelinObject.zeppelinsCount; n++)
			{
				// A null SubRoute is the pool; only the same type is accepted, and the first
				// zeppelin listed on the source subroute is detached and removed from the map.
				if (SubRoute == null)
				{
					if (dragZeppelinObject.ZeppelinId != ZeppelinId)
					{
						Sound.Play("FAIL_SOUND");
						return;
					}
					Sound.Play("DEFAULT_SOUND");
					int num = dragZeppelinObject.SubRoute.ZeppelinsOnRoute[dragZeppelinObject.ZeppelinId][0];
					dragZeppelinObject.SubRoute.RemoveZeppelinById(dragZeppelinObject.ZeppelinId, num);
					Zeppelin zeppelin = Model.CurrentData.Zeppelins.Find((Zeppelin i) => i.Id == num);
					if (zeppelin != null)
					{
						zeppelin.SetRoute(SubRoute);
						if (SubRoute == null)
						{
							Controller.MapController.RemoveZeppelin(zeppelin);
						}
					}
					flag = true;
				}
				else if (dragZeppelinObject.ZeppelinId == ZeppelinId)
				{
					ZeppelinData zeppelinData = StaticData.Zeppelins.Find((ZeppelinData j) => j.Id == ZeppelinId);
					// A MaxPath of 0 means no limit; with MaxPath 3, a subroute of four docks is
					// refused.
					if (zeppelinData.MaxPath > 0 && SubRoute.Path.Count > zeppelinData.MaxPath)
					{
						Sound.Play("FAIL_SOUND");
						return;
					}
					int num2 = -1;
					// The source subroute is used first. Otherwise the loop keeps the last idle
					// zeppelin of the type that has no route and did not spawn in territory.
					if (dragZeppelinObject.SubRoute != null && dragZeppelinObject.SubRoute.ZeppelinsOnRoute[dragZeppelinObject.ZeppelinId].Count > 0)
					{
						num2 = dragZeppelinObject.SubRoute.ZeppelinsOnRoute[dragZeppelinObject.ZeppelinId][0];
						dragZeppelinObject.SubRoute.RemoveZeppelinById(dragZeppelinObject.ZeppelinId, num2);
					}
					else
					{
						foreach (Zeppelin zeppelin2 in Model.CurrentData.Zeppelins)
						{
							if (zeppelin2.Data.Id == dragZeppelinObject.ZeppelinId && !zeppelin2.SpawnedInTerritory && zeppelin2.RouteId == -1)
							{
								num2 = zeppelin2.Id;
							}
						}
						if (num2 == -1)
						{
							ZeppelinData data = StaticData.Zeppelins.Find((ZeppelinData i) => i.Id == ZeppelinId);
							Logic.RemoveCraftedBuilding(data.Id);
							Controller.ToolsView.ForceRedraw();
							// A new zeppelin spawns at the subroute's first dock, or at the player
							// cell when there are no docks. A disallowed depth flips z between 0
							// and 1, so z 1 with only "0" allowed becomes 0.
							Vector3Int vector3Int = Model.CurrentData.PlayerCell;
							if (SubRoute.Path.Count > 0)
							{
								vector3Int = SubRoute.Path[0].Coord;
							}
							if (!data.AllowedDepth.Contains(vector3Int.z.ToString()))
							{
								vector3Int.z = 1 - vector3Int.z;
							}
							Zeppelin zeppelin3 = Controller.MapController.PlaceZeppelin(vector3Int, data);
							num2 = zeppelin3.Id;
						}
					}
					Zeppelin zeppelin4 = Model.CurrentData.Zeppelins.Find((Zeppelin i) => i.Id == num2);
					if (zeppelin4 != null)
					{
						zeppelin4.SetRoute(SubRoute);
						Logic.GetZeppelinView(zeppelin4).RedrawColor();
					}
					// Both the target and the source subroute are marked non-Dummy because their
					// zeppelin lists changed.
					SubRoute.Dummy = false;
					if (dragZeppelinObject.SubRoute != null)
					{
						dragZeppelinObject.SubRoute.Dummy = false;
					}
					flag = true;
					Sound.Play("DEFAULT_SOUND");
				}
			}
			if (flag)
			{
				Controller.ResearchView.RoutesController.ClearDragZeppelin();
				Controller.ResearchView.RoutesController.ForceRedraw();
			}
		}
		else
		{
			if (!CounterText.gameObject.activeSelf)
			{
				return;
			}
			if (eventData.button == PointerEventData.InputButton.Left)
			{
				RegisterGrabZeppelinLeft();
			}
			else if (eventData.button == PointerEventData.InputButton.Right)
			{
				if (Controller.ResearchView.RoutesController.dragZeppelinObject != null)
				{
					return;
				}
				// The right button always grabs a single zeppelin.
				GrabZeppelin();
			}
		}
	}

	private void GrabZeppelin(int count = 1)
	{
		// The drag object is a copy of this slot parented to the controller and sized from this
		// slot's world rect.
		ZeppelinViewInSubRoute component = UnityUtils.CloneUIElement(base.gameObject).GetComponent<ZeppelinViewInSubRoute>();
		component.transform.SetParent(Controller.ResearchView.RoutesController.transform);
		component.zeppelinsCount = count;
		ReservedZeppelins = count;
		Rect worldRect = Helper.GetWorldRect(base.transform.GetComponent<RectTransform>());
		component.GetComponent<RectTransform>().sizeDelta = new Vector2(worldRect.width, worldRect.height);
		// The clone loses its root Image, its Empty icon and its Button, and its icon ignores
		// raycasts, so the drop click reaches the slot beneath.
		UnityEngine.Object.Destroy(component.GetComponent<Image>());
		UnityEngine.Object.Destroy(component.transform.Find("Empty").gameObject);
		Transform transform = component.transform.Find("CounterText");
		// The clone shows a counter only when carrying more than one.
		transform.gameObject.SetActive(count > 1);
		transform.GetComponent<TMP_Text>().text = "x" + count;
		Transform transform2 = component.transform.Find("Image");
		UnityEngine.Object.Destroy(transform2.GetComponent<Button>());
		transform2.GetComponent<Image>().raycastTarget = false;
		component.SubRoute = SubRoute;
		component.ZeppelinId = ZeppelinId;
		Controller.ResearchView.RoutesController.dragZeppelinObject = component;
		Controller.ResearchView.RoutesController.refZeppelinObject = this;
		// The source shows what remains; 5 with 2 grabbed shows x3, and grabbing all hides both
		// the counter and the icon.
		CounterText.gameObject.SetActive(zeppelinsCount - ReservedZeppelins > 0);
		CounterText.text = "x" + (zeppelinsCount - ReservedZeppelins);
		Image.gameObject.SetActive(zeppelinsCount - ReservedZeppelins > 0);
	}

	public void SetData(string id, int count, ZeppelinRoute subRoute = null, RouteVariant rv = null)
	{
		// Icons are looked up by the type id, and the empty-slot icon by the id plus "_HIDDEN".
		Empty.sprite = Logic.GetBuildingIcon(id + "_HIDDEN");
		Image.sprite = Logic.GetBuildingIcon(id);
		zeppelinsCount = count;
		ReservedZeppelins = 0;
		ForceRedraw();
		ZeppelinId = id;
		SubRoute = subRoute;
		RouteParent = rv;
		base.transform.GetComponent<TooltipHelper>().Key = id + "_NAME";
		// A subroute slot hides itself when the subroute exceeds the type's MaxPath or when the
		// first dock's depth is not allowed for the type.
		if (Warning != null && SubRoute != null)
		{
			Warning.gameObject.SetActive(value: false);
			ZeppelinData zeppelinData = StaticData.Zeppelins.Find((ZeppelinData j) => j.Id == ZeppelinId);
			if (zeppelinData.MaxPath > 0 && SubRoute.Path.Count > zeppelinData.MaxPath)
			{
				Warning.gameObject.SetActive(value: true);
				base.gameObject.SetActive(value: false);
			}
			if (subRoute.Path.Count > 0 && !zeppelinData.AllowedDepth.Contains(subRoute.Path[0].Coord.z.ToString()))
			{
				base.gameObject.SetActive(value: false);
			}
		}
	}

	public void ForceRedraw()
	{
		Image.gameObject.SetActive(zeppelinsCount > 0);
		CounterText.text = "x" + zeppelinsCount;
		CounterText.gameObject.SetActive(zeppelinsCount > 0);
	}
}
