/*
 * Shows the craft queue as a grid of QueueButton clones and lets the player cancel queued crafts.
 * An entry whose Second is true closes a group of CraftQueue entries. A group's position among the
 * groups indexes the parallel LockedForCraftBuildings and LockedForCraftResourcesWithQuality
 * lists. RebuildButtons runs when OnCraftQueueUpdated fires or the game screen is ready; it sizes
 * the button pool to what fits the panel, and Redraw then fills the buttons from the queue.
 * Cancelling returns the locked buildings and resources and raises the update events, which
 * rebuild the buttons.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class QueueViewController : ActiveComponent {

  // Methods
  private void ClearQueue() {
    Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
    // Cancels the group at the front with notifications off, repeating until the queue is empty;
    // the events are raised once afterwards.
    while (Model.CurrentData.CraftQueue.Count > 0) {
      CancelCrafts(0, false);
    }

    Model.CurrentData.PlayerPocket.PocketUpdated = true;
    Model.OnCraftQueueUpdated.Invoke(true);
    Model.OnCraftedBuildingsUpdated.Invoke();
    More.gameObject.SetActive(false);
    Back.gameObject.SetActive(false);
  }

  public QueueButton GetFirstActiveBtn() {
    foreach (QueueButton c in Queue) {
      if (c.gameObject.activeInHierarchy) {
        return c;
      }
    }
    return null;
  }

  protected override void OnInit() {
    SceneBindContainer.BindObjects(this, transform);
    _buttonPrototype.gameObject.SetActive(false);
    Model.OnCraftQueueUpdated.AddListener(new Action<bool>(RebuildButtons));

    Model.OnGameScreenReady.AddListener(() => {
      RebuildButtons();
    });
      
    ClearAll.onClick.AddListener(new UnityAction(ClearQueue));
    More.gameObject.SetActive(false);
    ClearAll.gameObject.SetActive(false);
    Back.gameObject.SetActive(false);
  }

  private void OnSelected(BuildingData data) {
    Redraw();
  }

  private void RebuildButtons(bool resetFirstItem = false) {
    // Does nothing while the view is inactive in the hierarchy; a later OnCraftQueueUpdated or
    // OnGameScreenReady rebuilds it.
    if (!gameObject.activeInHierarchy) {
      return;
    }
    // Captures the first active button's StartTimer before Redraw resets the buttons. When
    // resetFirstItem is set, the head item then keeps its running timer.
    var startTimerFirstActive = Time.time;

    QueueButton first = GetFirstActiveBtn();
    if (first != null) {
      startTimerFirstActive = first.StartTimer;
    }

    // Capacity is grid columns times rows: a 300x120 panel with 60x60 cells holds 5 * 2 = 10
    // buttons.
    var maxShowTmp = Mathf.RoundToInt(Panel.rect.width / PanelGrid.cellSize.x) * Mathf.RoundToInt(Panel.rect.height / PanelGrid.cellSize.y);
    int count = Queue.Count;
    int size = Mathf.Min(maxShowTmp, Model.CurrentData.CraftQueue.Count);
    if (count < size) {
      int num = size - count;
      for (int i = 0; i < num; i++) {
        QueueButton component = UnityUtils.CloneUIElement(_buttonPrototype.gameObject).GetComponent<QueueButton>();
        component.gameObject.SetActive(true);
        component.Init();
        component.QueueReference = this;
        Queue.Add(component);
      }
    } else {
      // The pool never shrinks; surplus buttons are only hidden.
      for (int j = size; j < count; j++) {
        Queue[j].gameObject.SetActive(false);
      }
    }
    foreach (QueueButton queueButton in Queue) {
      queueButton.SetHighlightState(false);
    }
    Redraw();
    

    if (resetFirstItem && first != null) {
      first.Started = true;
      first.StartTimer = startTimerFirstActive;
    }

    // With an empty queue the panel, its background and the clear button are hidden.
    ClearAll.gameObject.SetActive(size > 0);
    Panel.gameObject.SetActive(size > 0);
    Back.gameObject.SetActive(size > 0);
  }

  public void ForceRedraw() {
    RebuildButtons();
  }

  protected override void Redraw() {
    // Shows the "More" badge past MaxShow: 20 entries with MaxShow 18 gives "+2".
    More.gameObject.SetActive(Model.CurrentData.CraftQueue.Count > MaxShow);
    MoreText.text = "+" + (Model.CurrentData.CraftQueue.Count - MaxShow).ToString();
    int num = 0;
    foreach (Pair<string, bool> a in Model.CurrentData.CraftQueue) {
      if (num >= Queue.Count) {
        break;
      }
      Queue[num].gameObject.SetActive(true);
      Queue[num].SetData(a.First, false, num);
      num++;
      if (num >= Queue.Count) {
        break;
      }
    }
    // The head of the queue is set again with the flag true; every other button gets false.
    if (Model.CurrentData.CraftQueue.Count > 0 && Queue.Count > 0) {
      Queue[0].SetData(Model.CurrentData.CraftQueue[0].First, true, 0);
    }
    for (int j = num; j < Queue.Count; j++) {
      Queue[j].gameObject.SetActive(false);
    }
  }

  /// <summary>
  /// Returns the group holding index id as (start, end, group index). Example: with Second flags
  /// F,T,F,F,T and id 3, entry 1 closes group 0 and closest becomes 1. start then moves to 2, and
  /// entry 4 closes the found group, giving (2, 4, 1).
  /// </summary>
  private Triple<int, int, int> GetStartEndIndexCraft(int id) {
    int start = 0;
    int end = 0;
    int closest = 0;
    bool found = false;
    for (int j = 0; j < Model.CurrentData.CraftQueue.Count; j++) {
      if (j > 0 && Model.CurrentData.CraftQueue[j - 1].Second) {
        start = j;
      }
      if (j == id) { found = true; }
      if (Model.CurrentData.CraftQueue[j].Second) {
            
        end = j;
        if (found) {
          break;
        }
        closest++;
      }
    }
    return new Triple<int, int, int>(start, end, closest);
  }

  public void CancelCrafts(int id, bool invoke = true) {
    var startEnd = GetStartEndIndexCraft(id);
    // Removing at the same start index on each pass deletes start..end, because later entries
    // shift down. The bounds check stops removal once the list runs out.
    for (int j = startEnd.First; j <= startEnd.Second; j++) {
      if (startEnd.First < Model.CurrentData.CraftQueue.Count) {
        Model.CurrentData.CraftQueue.RemoveAt(startEnd.First);
      }
    }
    // Locked buildings go back to CraftedBuildings; missing keys are added with 0 first.
    if (Model.CurrentData.LockedForCraftBuildings.Count > startEnd.Third) {
      foreach(var key in Model.CurrentData.LockedForCraftBuildings[startEnd.Third]) {
        if (!Model.CurrentData.CraftedBuildings.ContainsKey(key.Key)) {
          Model.CurrentData.CraftedBuildings.Add(key.Key, 0);
        }
        Model.CurrentData.CraftedBuildings[key.Key] += key.Value;
      }
      Model.CurrentData.LockedForCraftBuildings.RemoveAt(startEnd.Third);
    }
    if (Model.CurrentData.LockedForCraftResourcesWithQuality.Count > startEnd.Third) {
      foreach (var key in Model.CurrentData.LockedForCraftResourcesWithQuality[startEnd.Third]) {
        // Value.First is the quality and Value.Second the count; one ItemData is added per unit.
        for (int z = 0; z < key.Value.Second; z++) {
          Model.CurrentData.PlayerPocket.Add(new ItemData(key.Key, key.Value.First), false);
        }
      }
      Model.CurrentData.LockedForCraftResourcesWithQuality.RemoveAt(startEnd.Third);
    }
    // ClearQueue passes false so the events fire once after all groups are cancelled.
    if (invoke) {
            
      Model.CurrentData.PlayerPocket.PocketUpdated = true;
      Model.OnCraftQueueUpdated.Invoke(true);
      Model.OnCraftedBuildingsUpdated.Invoke();
    }
  }

  /// <summary>
  /// Highlights only the buttons of the group containing id, limited to buttons that exist and have
  /// a queue entry.
  /// </summary>
  public void HighlightCraftForOneBuilding(int id) {
    var startEnd = GetStartEndIndexCraft(id);
    for (int j = 0; j < Mathf.Min(Queue.Count, Model.CurrentData.CraftQueue.Count); j++) {
      Queue[j].SetHighlightState(j >= startEnd.First && j <= startEnd.Second);
    }
  }

  public void DisableHighlightForCrafts() {
    for (int j = 0; j < Mathf.Min(Queue.Count, Model.CurrentData.CraftQueue.Count); j++) {
      Queue[j].SetHighlightState(false);
    }
  }

  // Fields
  public List<QueueButton> Queue = new List<QueueButton>();
  [SceneBind("Panel/CraftQueueElement", true)]
  private QueueButton _buttonPrototype;
  public int MaxShow = 18;
  [SceneBind("Panel")]
  private RectTransform Panel;
  [SceneBind("Back")]
  private RectTransform Back;
  [SceneBind("Panel")]
  private GridLayoutGroup PanelGrid;
  [SceneBind("ClearAll", true)]
  private Button ClearAll;
  [SceneBind("More", true)]
  private RectTransform More;
  [SceneBind("More/Text", true)]
  private TMP_Text MoreText;
}
