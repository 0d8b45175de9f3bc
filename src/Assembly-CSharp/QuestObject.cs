/*
 * Fills one quest row: icon, tooltip, title, description, progress bar, reward slots and claim
 * buttons. Claiming a reward removes the quest from the save data. The list view calls SetData on
 * each redraw. SetData stores the Quest in curQ, and RewardQuest later acts on that stored quest.
 */
using System;
using System.Collections.Generic;
using Localization;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class QuestObject : ActiveComponent {
  // Methods
  protected override void OnInit() {
    SceneBindContainer.BindObjects( this,  transform);
  }

  public void OnPointerEnter( PointerEventData eventData) {
    Controller.Tooltip.Disable();
  }

  public void OnPointerExit( PointerEventData eventData) {
     Controller.Tooltip.Disable();
  }

  public void SetData( Quest q) {
    curQ =  q;
    icon.sprite =  Logic.GetSprite( q.SpriteKey);
    // The tooltip is active only when the quest has an input key; an empty key turns it off.
    tooltip.enabled =  q.InputKey.Length > 0;
    tooltip.Text =  string.Empty;
    tooltip.Key =  q.InputKey;
    if ((UnityEngine.Object) title !=  null) {
      int seed = UnityEngine.Random.seed;
      UnityEngine.Random.InitState( ( q.Key + "_" + q.TextKey + "_" + q.SpriteKey + "_" + q.VisibleThreshold + 
        "_" + q.Max).  GetStableHashCode());
      // The title resource holds variants separated by ';'. For "A;B;C", Range(0, 3) yields 0, 1
      // or 2, because the int upper bound is exclusive.
      string[] str = TextResources.  GetString( q.TextKey + "_TITLE").Split(';');
      title.text =  str[UnityEngine.Random.Range( 0, str.Length)];
      UnityEngine.Random.InitState(  seed);
    }
    if ((UnityEngine.Object)  Descrition !=  null)
      Descrition.text = TextResources.GetString( q.TextKey + "_DESCRIPTION").Replace( "#KEY",  TextResources.GetString( 
      q.Key + "_NAME"));
    // Float division: with Cur 3 and Max 4 the slider is set to 0.75.
    progress.value =  (float) q.Cur /  q.Max;
    ProgressText.text =  q.Cur.ToString() + " / " +  q.Max.ToString();
    // The prototype itself serves as slot 0. Clones are added until there is one slot per reward,
    // and slots are never removed, so a later quest with fewer rewards reuses them.
    if ( rewards.Count == 0)
      rewards.Add( RewardPrototype.gameObject);
    for ( int index = rewards.Count; index < q.Rewards.Keys.Count; ++index)
      rewards.Add( UnityUtils.CloneUIElement( RewardPrototype.gameObject));
    // Starts at 1, so the prototype slot is never hidden here; only surplus clones are switched
    // off.
    for ( int index = 1; index < rewards.Count; ++index)
      rewards[index].SetActive( index < q.Rewards.Keys.Count);
    List<string> stringList = new List<string> ( q.Rewards.Keys);
    for ( int index = 0; index < q.Rewards.Keys.Count; ++index) {
      GameObject reward = rewards[index];
      TooltipHelper component = reward.GetComponent<TooltipHelper>();
      component.Text =  string.Empty;
      component.Key =  string.Empty;
      Image image = reward.GetComponent<Image>();
      // A reward with a quality entry shows its name, a space and one '+' per quality level, so
      // quality 2 gives "Name ++" and quality 0 adds nothing. Without an entry, the tooltip uses
      // the localization key and the item sprite at quality 0.
      if ( q.RewardsQuality.ContainsKey( stringList[index])) {
        image.  sprite =  Logic.GetItemSprite( stringList[  index], q.RewardsQuality[stringList[  index]]);
        string str =  TextResources.GetString( stringList[index] + "_NAME");
        if ( q.RewardsQuality[stringList[index]] > 0) {
          str +=  " ";
        }
        int num = 1;
        while ( num <= q.RewardsQuality[stringList[index]]) {
          str +=  "+";
          ++num;
        }
        component.Text = str;
      }
      else {
        component.Key =  stringList[index] + "_NAME";
         image.sprite =  Logic.GetItemSprite( stringList[  index], 0);
      }
      // When no item sprite exists, the reward key is looked up as a building icon instead.
      if ( image.sprite == null)
        image.sprite =  Logic.GetBuildingIcon( stringList[  index]);
      reward.GetComponentInChildren< TMP_Text>().text =  q.Rewards[stringList[  index]].ToString();
    }
    GetQuestRewardBtn.gameObject.SetActive( q.IsCompleted());
    progress.gameObject.SetActive( !q.IsCompleted());
    // SetData runs again on every redraw, so old listeners are removed first. Otherwise one click
    // would call RewardQuest once for each past redraw.
    GetQuestRewardBtn.onClick.RemoveAllListeners();
    GetQuestRewardBtnBtn.onClick.RemoveAllListeners();
    GetQuestRewardBtn.onClick.AddListener( new UnityAction( RewardQuest));
    GetQuestRewardBtnBtn.onClick.AddListener( new UnityAction( RewardQuest));
  }

  /// <summary>
  /// Grants the reward, then finds curQ in the save's quest list and removes it. It unlocks QUEST
  /// and increments CompletedQuests; from 256 completions on, MANY_QUESTS is unlocked too. Setting
  /// QuestsUpdated and forcing a redraw rebuilds the list without the claimed quest.
  /// </summary>
  private void RewardQuest() {
    curQ.Reward();
    for ( int index = 0; index < Model.CurrentData.Quests.Count; ++index) {
      if ( !(Model.CurrentData.Quests[index] !=  curQ)) {
        Model.CurrentData.Quests.RemoveAt( index);
        Logic.UnlockAchievement( "QUEST");
        ++ Model.CurrentData.CompletedQuests;
        if ( Model.CurrentData.CompletedQuests < 256)
          break;
        Logic.UnlockAchievement( "MANY_QUESTS");
        break;
      }
    }
    Sound.Play( "DEFAULT_SOUND", SoundGroup.UI);
     Model.QuestsUpdated =  true;
    Controller.QuestsView.ForceRedraw();
  }

  // Fields
  private List<GameObject> rewards = new List<GameObject>();
  [SceneBind( "Icon")]
  private Image icon;
  [SceneBind( "Icon")]
  private TooltipHelper tooltip;
  [SceneBind( "Title")]
  private TMP_Text title;

  [SceneBind( "Descrition")]
  private TMP_Text Descrition;

  [SceneBind( "GetQuestRewardBtn")]
  private Button GetQuestRewardBtn;
  [SceneBind( "GetQuestRewardBtn/Btn")]
  private Button GetQuestRewardBtnBtn;

  [SceneBind( "Slider")]
  private Slider progress;
  [SceneBind( "Slider/Fill Area/Progress")]
  private TMP_Text ProgressText;
  [SceneBind( "Rewards/RewardPrototype")]
  private Image RewardPrototype;
  private Quest curQ;
}
