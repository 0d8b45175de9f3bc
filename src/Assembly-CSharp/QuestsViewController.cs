/*
 * Drives the top-bar HUD: a collapsible quest list, a hype panel with friend gains and losses,
 * income and money, and an ML capacity counter. Redraw runs on every simulation tick and refreshes
 * money, hype and capacity. It rebuilds quest rows only when Model.QuestsUpdated is set, and
 * clears that flag afterwards; ForceRedraw rebuilds them unconditionally. Quest rows are
 * QuestObject clones of a prototype, kept in Quests and reused across redraws. The toggle handlers
 * flip a show-full flag or the hidden state, play the UI sound and redraw the affected part.
 */
using System;
using System.Collections.Generic;
using Localization;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class QuestsViewController : ActiveComponent {

  protected override void OnInit() {
    SceneBindContainer.BindObjects( this,  transform);
    // The prototype is only a clone source; it is shown briefly inside RedrawQuests and hidden
    // again.
    buttonPrototype.gameObject.SetActive( false);
    questsBtn.onClick.AddListener( new UnityAction(  ChangeHiddenState));
    questsSmallBtn.onClick.AddListener( new UnityAction(  ChangeHiddenState));
    Redraw();
    hypeBtn.onClick.AddListener( new UnityAction(  SwitchShowFullHypeState));
    hypeSmallBtn.onClick.AddListener( new UnityAction(  SwitchShowFullHypeState));
    IncomeSmallBtn.onClick.AddListener( new UnityAction(  SwitchShowFullMoneyState));
    IncomeBtn.onClick.AddListener( new UnityAction(  SwitchShowFullMoneyState));

    // After startup, this per-tick subscription is what keeps the HUD refreshed.
    Model.OnSimulationTick.AddListener( () => {
      Redraw();
     });

    // Runs after the first Redraw, so the full hype panel starts hidden. showFullHype is still
    // false, so later RedrawHype calls keep it hidden until the player toggles it.
    hypeBtn.gameObject.SetActive( false);
  }

  private void SwitchShowFullOrganicState() {
    Sound.Play( "DEFAULT_SOUND",  SoundGroup.UI);
    showFullOrganic = !showFullOrganic;
    RedrawOrganicQueue();
    Controller.TryDisableInfos();
  }

  private void SwitchShowFullHypeState() {
    Sound.Play( "DEFAULT_SOUND",  SoundGroup.UI);
    showFullHype = !showFullHype;
    RedrawHype();
    Controller.TryDisableInfos();
  }

  private void SwitchShowFullMoneyState() {
    Sound.Play( "DEFAULT_SOUND",  SoundGroup.UI);
    showFullMoney = !showFullMoney;
    RedrawMoney();
    Controller.TryDisableInfos();
  }

  private void ChangeHiddenState() {
    // When quests are forced open, the collapse toggle does nothing.
    if ( Model.GlobalData.AlwaysOpenQuests) {
      return;
    }
    hidden = !hidden;
    Sound.Play( "DEFAULT_SOUND",  SoundGroup.UI);
    // The arrow is mirrored with a negative scale: normal when collapsed, flipped when open.
    ArrowImg.transform.localScale =  hidden ? Vector3.one : -Vector3.one;

    questsBtn.gameObject.SetActive(  !hidden && !Model.IsTutorial && !Model.IsEditor);
    questsSmallBtn.gameObject.SetActive(  hidden && !Model.IsTutorial && !Model.IsEditor);
    Redraw();
  }

  /// <summary>
  /// Redraw rebuilds quest rows only when QuestsUpdated is set; calling RedrawQuests afterwards
  /// makes the rebuild happen either way.
  /// </summary>
  public void ForceRedraw() {
    Redraw();
    RedrawQuests();
  }

  private void RedrawQuests() {
    if ( Model ==  null) {
      return;
    }
    if ( Model.CurrentData ==  null) {
      return;
    }
    if ( Model.IsEditor ||  Model.IsTutorial) {
      return;
    }

    // Drops incomplete quests untouched for more than 21600 ticks since TickInterracted. The i--
    // stops the loop from skipping the element that shifts into the removed slot. Completed quests
    // stay until claimed.
    for ( int i = 0; i <  Model.CurrentData.Quests.Count; i++) {
      if ( !Model.CurrentData.Quests[i].IsCompleted() &&  Model.CurrentData.Tick -  Model.CurrentData.Quests[i].TickInterracted > 21600) {
        Model.CurrentData.Quests.RemoveAt(  i);
        i--;
      }
    }

    // maxCount counts visible quests and curCount completed ones, shown as "completed / visible":
    // 1 completed among 3 visible gives "1 / 3".
    int curCount = 0;
    int maxCount = 0;
    foreach ( Quest q in Model.CurrentData.Quests) {
      if ( q.IsVisible()) {
        maxCount++;
      }
      if ( q.IsCompleted()) {
        curCount++;
      }
    }
    CurQuests.text =  curCount.ToString() + " / " + maxCount.ToString();
    CurQuestsSmall.text =  CurQuests.text;

    // With nothing visible the list collapses, and the checks below keep both quest buttons
    // hidden.
    if ( maxCount == 0) {
      hidden =  true;
      ArrowImg.transform.localScale = hidden? Vector3.one : -Vector3.one;
    }

    questsBtn.gameObject.SetActive(  !Model.IsTutorial && !Model.IsEditor && maxCount > 0);

    // Grows the row pool to one QuestObject per quest. Rows are reused and never destroyed.
    for ( int i = Quests.Count; i <  Model.CurrentData.Quests.Count; i++) {
      GameObject go = UnityUtils.CloneUIElement(  buttonPrototype.gameObject);

      QuestObject qo = go.  GetComponent< QuestObject>();
      Quests.  Add( qo);
    }
    questsBtn.gameObject.SetActive(  !Model.IsTutorial && !Model.IsEditor && !hidden && maxCount > 0);
    questsSmallBtn.gameObject.SetActive(  !Model.IsTutorial && !Model.IsEditor &&  hidden && maxCount > 0);


    // AlwaysOpenQuests overrides the collapsed state whenever there is something to show. It also
    // hides the arrow, since the toggle is disabled.
    if ( Model.GlobalData.AlwaysOpenQuests && maxCount > 0) {
      hidden =  false;
      questsSmallBtn.gameObject.SetActive(  false);
      questsBtn.gameObject.SetActive(  !Model.IsTutorial && !Model.IsEditor);
      ArrowImg.gameObject.SetActive(  false);
    }
    else {
      ArrowImg.gameObject.SetActive(  true);
    }
    if ( hidden) {
      buttonPrototype.gameObject.SetActive( false);
      return;
    }
    // The prototype is kept active while rows are filled and is set inactive again at the end.
    buttonPrototype.gameObject.SetActive(  true);
    int j = 0;
    foreach ( Quest q in Model.CurrentData.Quests) {
      QuestObject qo = Quests[  j];

      // Visibility compares Cur with VisibleThreshold. A hidden row keeps its place, so index j
      // stays aligned with the quest list.
      if ( q.Cur >= q.VisibleThreshold) {
        qo.  gameObject.name = q.GetType().ToString();
        qo.Init();
        qo.SetData(  q);
        qo.gameObject.SetActive(  true);
      }
      else {
        qo.gameObject.SetActive(  false);
      }
      j++;
    }
    // Hides rows left over from a longer quest list on an earlier pass.
    for ( int i = Model.CurrentData.Quests.Count; i <  Quests.Count; i++) {
      Quests[i].gameObject.SetActive(  false);
    }
    buttonPrototype.gameObject.SetActive(  false);
  }

  private void RedrawOrganicQueue() { }

  /// <summary>
  /// Shows the full or small hype panel according to showFullHype. Both stay hidden in the tutorial
  /// or before TutorialDone.
  /// </summary>
  private void RedrawHype() {
    hypeBtn.gameObject.SetActive(  !Model.IsTutorial &&  showFullHype &&  Model.CurrentData.TutorialDone);
    hypeSmallBtn.gameObject.SetActive(  !Model.IsTutorial && !showFullHype &&  Model.CurrentData.TutorialDone);

    if ( Model.CurrentData.FactoryStats.ContainsKey( "HYPE")) {
      float num = 0f;
      string text = "HORN_";
      for ( int j = 0; j <  Model.CurrentData.RecentHype.Count; j++) {
        num +=  Model.CurrentData.RecentHype[j];
      }
      // The hype figure is the mean of RecentHype.
      num /=  Model.CurrentData.RecentHype.Count;

      // Example: a mean of 0.3 gives 30, which is GOOD_HYPE with sprite "UI/HORN_2". Bands: 0 or
      // less is BAD_HYPE with sprite 0 and "0%"; below 25 is OK_HYPE with sprite 1; below 50 is
      // GOOD_HYPE; 50 and above is SUPER_GOOD_HYPE. The last two both use sprite 2. The band name
      // also picks the text and icon colors.
      int roundingValue = Mathf.RoundToInt( num * 100f);
      int num2 =  0;
      string text2 =  "BAD_HYPE";
      if ( roundingValue <=  0) {
        num2 =  0;
        text2 =  "BAD_HYPE";
        Hype.text =  Logic.ColorTransform( text2, "0%");
      }
      else {
        if ( roundingValue <  25) {
          text2 =  "OK_HYPE";
          Hype.text =  Logic.ColorTransform( text2,  roundingValue.ToString() + "%");
          num2 =  1;
        }
        else {
          if ( roundingValue <  50) {
            text2 =  "GOOD_HYPE";
            Hype.text =  Logic.ColorTransform( text2,  roundingValue.ToString() + "%");
            num2 =  2;
          }
          else {
            text2 =  "SUPER_GOOD_HYPE";
            Hype.text =  Logic.ColorTransform( text2,  roundingValue.ToString() + "%");
            num2 =  2;
          }
        }
      }
      hypeSmallCount.text =  Hype.text;
      SmallHypeIcon.color =  Logic.GetUIColorAsNormalizaedFloat( text2);
      HypeIcon.color =  SmallHypeIcon.color;
      HypeIcon.sprite =  Logic.GetSprite( "UI/" + text + num2.ToString());
      SmallHypeIcon.sprite =  HypeIcon.sprite;
    }
    else {
      Hype.text =  Logic.ColorTransform( "BAD_HYPE", "0%");
    }

    // Friends gained is the sum of the last 40 FRIENDS_ADDED entries, rounded to an int.
    // FRIENDS_REMOVED below is handled the same way.
    if ( Model.CurrentData.FactoryStats.ContainsKey( "FRIENDS_ADDED")) {
      float hype = 0f;
      int num = Model.CurrentData.FactoryStats[ "FRIENDS_ADDED"].Count;
      for ( int i = num - 40; i < num; i++) {
        hype +=  Model.CurrentData.FactoryStats[ "FRIENDS_ADDED"][i];
      }

      SatCount.text =  Mathf.RoundToInt( hype).ToString();
    }
    else {
      SatCount.text =  "0";
    }

    if ( Model.CurrentData.FactoryStats.ContainsKey( "FRIENDS_REMOVED")) {
      float hype = 0f;
      int num = Model.CurrentData.FactoryStats[ "FRIENDS_REMOVED"].Count;
      for ( int i = num - 40; i < num; i++) {
        hype +=  Model.CurrentData.FactoryStats[ "FRIENDS_REMOVED"][i];
      }

      DisCount.text =  Mathf.RoundToInt( hype).ToString();
    }
    else {
      DisCount.text =  "0";
    }
  }

  protected override void Redraw() {
    if ( Model.CurrentData ==  null) {
      return;
    }
    if ( Model.DestroyingScene) {
      return;
    }
    // Until the intro is done, only the prototype is hidden and nothing else is refreshed.
    if ( !Model.CurrentData.IntroDone) {
      buttonPrototype.gameObject.SetActive( false);
      return;
    }

    RedrawMoney();
    RedrawOrganicQueue();
    RedrawHype();

    if ( !Model.IsTutorial && !Model.IsEditor) {
      MLCapacity.  gameObject.SetActive(  ( Model.CurrentData.MaxMLCapacity > 0));
      MLCapacityText.text =  Model.CurrentData.CurMLCapacity.ToString() + " / " +  Model.CurrentData.MaxMLCapacity.ToString();
    }
    else {
      MLCapacity.gameObject.SetActive(  false);
    }

    // Tutorial and editor modes keep both quest buttons hidden, whatever the quest state.
    if ( Model.IsTutorial ||  Model.IsEditor) {
      questsBtn.gameObject.SetActive(  false);
      questsSmallBtn.gameObject.SetActive(  false);
    }
      
    // Per-tick redraws skip the quest rebuild unless QuestsUpdated is set. The flag is cleared
    // only after RedrawQuests runs, so a flag set during the intro waits until IntroDone.
    if ( !Model.QuestsUpdated) {
      return;
    }
    RedrawQuests();
    Model.QuestsUpdated =  false;
  }

  private void RedrawMoney() {
    IncomeSmallBtn.gameObject.SetActive( !showFullMoney);
    IncomeBtn.gameObject.SetActive(  showFullMoney);

    // Income is the mean of the last 40 INCOME entries, rounded to two decimals. A sum of 412
    // gives 10.3, which also unlocks 10_PER_TICK.
    if ( Model.CurrentData.FactoryStats.ContainsKey( "INCOME")) {
      float hype = 0f;
      int num = Model.CurrentData.FactoryStats[ "INCOME"].Count;
      for ( int i = num - 40; i < num; i++) {
        hype +=  Model.CurrentData.FactoryStats[ "INCOME"][i];
      }
      hype /=  40f;
      hype = (float) Math.Round( hype, 2);
      if ( hype >= 10f) {
        Logic.UnlockAchievement( "10_PER_TICK"); 
      }
      Income.text =  hype.ToString();
    }
    else {
      Income.text =  0.ToString();
    }
    IncomeSmall.text =  Income.text;

    Money.text =  Model.CurrentData.Money.ToString() + " / " +  Model.CurrentData.StaticMoney.ToString();

    // After the tutorial both income labels stay visible; before it, only the one matching
    // showFullMoney is shown.
    if ( !Model.IsTutorial &&  Model.CurrentData.TutorialDone) {
      Income.gameObject.SetActive(     true);
      IncomeSmall.gameObject.SetActive(  true);
    }
    else {
      Income.gameObject.SetActive(    showFullMoney);
      IncomeSmall.gameObject.SetActive(  !showFullMoney);
    }
  }

  // Fields
  [SceneBind( "QuestsBtn/Quests/QuestPrototype", true)]
  private QuestObject buttonPrototype;
  [SceneBind( "QuestsBtn", true)]
  private Button questsBtn;
  [SceneBind( "QuestsSmallBtn", true)]
  private Button questsSmallBtn;
  [SceneBind( "OrganicBtn", true)]
  private Button organicBtn;
  [SceneBind( "Hype", true)]
  private Button hypeBtn;
  [SceneBind( "HypeSmall", true)]
  private Button hypeSmallBtn;
  [SceneBind( "HypeSmall/Count", true)]
  private TMP_Text hypeSmallCount;
  [SceneBind( "HypeSmall/Icon", true)]
  private Image SmallHypeIcon;
  [SceneBind( "OrganicBtn/Count", true)]
  private TMP_Text organicCount;
  [SceneBind( "OrganicBtn/Icon", true)]
  private Image catIcon;
  [SceneBind( "OrganicSmallBtn", true)]
  private Button organicSmallBtn;
  [SceneBind( "OrganicSmallBtn/Icon", true)]
  private Image catSmallIcon;
  [SceneBind( "QuestsSmallBtn/QuestsCompleteActual", true)]
  private TMP_Text CurQuestsSmall;
  [SceneBind( "QuestsBtn/ArrowImg", true)]
  private Image ArrowImg;
  [SceneBind( "QuestsBtn/QuestsCompleteActual", true)]
  private TMP_Text CurQuests;
  [SceneBind( "Hype/Count", true)]
  private TMP_Text Hype;
  [SceneBind( "Hype/DisCount", true)]
  private TMP_Text DisCount;
  [SceneBind( "Hype/SatCount", true)]
  private TMP_Text SatCount;
  [SceneBind( "Hype/HypeIcon", true)]
  private Image HypeIcon;
  [SceneBind( "IncomeSmall/Inc", true)]
  private TMP_Text IncomeSmall;
  [SceneBind( "MLCapacity", true)]
  private RectTransform MLCapacity;
  [SceneBind( "MLCapacity/Capacity", true)]
  private TMP_Text MLCapacityText;
  [SceneBind( "Income/Inc", true)]
  private TMP_Text Income;
  [SceneBind( "Income/Money", true)]
  private TMP_Text Money;
  [SceneBind( "IncomeSmall", true)]
  private Button IncomeSmallBtn;
  [SceneBind( "Income", true)]
  private Button IncomeBtn;
  /// <summary>
  /// Whether the quest list is collapsed. RedrawQuests also forces it when nothing is visible or
  /// AlwaysOpenQuests applies.
  /// </summary>
  private bool hidden;
  private bool showFullOrganic;
  private bool showFullHype;
  private bool showFullMoney;
  /// <summary>
  /// Row pool indexed in step with Model.CurrentData.Quests.
  /// </summary>
  public List<QuestObject> Quests = new List<QuestObject>();
}
