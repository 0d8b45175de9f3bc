/*
 * Runs the player's inventory window: a grid of item buttons filled from a pocket's key-to-count
 * dictionary, plus a money panel that moves coins between free money and a capped deposit. SetData
 * attaches a pocket and subscribes to its update event. Redraw runs on enable, on every simulation
 * tick and on pocket updates; it refreshes the money labels and hands the pocket entries to
 * buttons in order, blanking the rest. Update commits a typed deposit cap once its field loses
 * focus, and on the dismantle key opens a delete confirmation for the hovered item. OnACDisabled
 * removes the redraw listener from the pocket and detaches it, so the next SetData rebinds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

	public class PocketWindowController : ActiveComponent
	{
		[SceneBind("Panel/Items/Viewport/Content", true)]
		private RectTransform Content;

		[SceneBind("Panel/Items/Viewport/Content", true)]
		private GridLayoutGroup ContentGrid;

		[SceneBind("Panel/Items/Viewport/Content/ItemPrototype", true)]
		private ItemButton _buttonPrototype;

		[SceneBind("Panel/CancelButton")]
		private Button _closeButton;

		[SceneBind("Panel/DeleteItems")]
		public RectTransform DeleteItems;

		[SceneBind("Panel/DeleteItems/ItemImg")]
		public Image ItemImg;

		[SceneBind("Panel/DeleteItems/DeleteItemsBtn")]
		private Button DeleteItemsBtn;

		[SceneBind("Panel/DeleteItems/CancelBtn")]
		public Button DeleteItemsCancelBtn;

		[SceneBind("Panel/Header/TitleText")]
		private TMPro.TMP_Text _titleText;

		[SceneBind("Panel/Money/GlobalMoney")]
		private TMPro.TMP_Text money;

		[SceneBind("Panel/Money/AddMoney")]
		private Button AddMoney;

		[SceneBind("Panel/OpenDeposit")]
		private Button OpenDeposit;

		[SceneBind("MoneySettings")]
		private RectTransform MoneySettings;

		[SceneBind("MoneySettings/SettingDeposit/RatioSlider")]
		private Slider RatioSlider;

		[SceneBind("MoneySettings/SettingDeposit/PercentageField")]
		private TMPro.TMP_InputField PercentageField;

		[SceneBind("MoneySettings/SettingDeposit/PercentageText")]
		private TMPro.TMP_Text PercentageText;

		[SceneBind("MoneySettings/SettingDeposit/DepositMaxField")]
		private TMPro.TMP_InputField DepositMaxField;

		[SceneBind("MoneySettings/CancelButton")]
		private Button CancelButton;

		[SceneBind("MoneySettings/CoinTransaction/TransactionDepositToHand/DepBack/MoneyDeposit")]
		private TMPro.TMP_Text MoneyFromDepositToFreeDeposit;

		[SceneBind("MoneySettings/CoinTransaction/TransactionDepositToHand/FreeBack/MoneyFree")]
		private TMPro.TMP_Text MoneyFromDepositToFreeFree;

		[SceneBind("MoneySettings/CoinTransaction/TransactionHandToDeposit/DepBack/MoneyDeposit")]
		private TMPro.TMP_Text MoneyFromFreeToDepositDeposit;

		[SceneBind("MoneySettings/CoinTransaction/TransactionHandToDeposit/FreeBack/MoneyFree")]
		private TMPro.TMP_Text MoneyFromFreeToDepositFree;

		[SceneBind("MoneySettings/CoinTransaction/TransactionHandToDeposit/HalfCoinBtn")]
		private Button MoneyFromFreeToDepositHalfBtn;

		[SceneBind("MoneySettings/CoinTransaction/TransactionHandToDeposit/AllCoinBtn")]
		private Button MoneyFromFreeToDepositAllBtn;

		[SceneBind("MoneySettings/CoinTransaction/TransactionDepositToHand/HalfCoinBtn")]
		private Button MoneyFromDepositToHandHalfBtn;

		[SceneBind("MoneySettings/CoinTransaction/TransactionDepositToHand/AllCoinBtn")]
		private Button MoneyFromDepositToHandAllBtn;

		private List<ItemButton> _buttons = new List<ItemButton>();

		private BasePocket _pocket;

		/// <summary>
		/// A value of -1 means no cap is pending. MaxDepositChanged stores a parsed value while the
		/// field is focused, and Update applies it once focus leaves.
		/// </summary>
		private int bufferMaxDeposit = -1;

		/// <summary>
		/// Set by Update when the dismantle key is pressed over a non-empty button. The
		/// DeleteItemsBtn handler reads it to know what to remove.
		/// </summary>
		private ItemButton CurDeleteButton;

		/// <summary>
		/// Nothing is capped here. Callers pass all or half of StaticMoney, and the half uses
		/// integer division, so half of 7 moves 3.
		/// </summary>
		private void TransferFromDepositToFree(int value)
		{
			ActiveComponent.Model.CurrentData.StaticMoney -= value;
			ActiveComponent.Model.CurrentData.Money += value;
			Redraw();
		}

		private void TransferFromFreeToDeposit(int value)
		{
			// Trims the amount so the deposit does not pass MaxDeposit. For example, with
			// MaxDeposit 100, StaticMoney 80 and value 50, value becomes 20 and only 20 leaves
			// Money.
			if (ActiveComponent.Model.CurrentData.MaxDeposit < ActiveComponent.Model.CurrentData.StaticMoney + value)
			{
				value = ActiveComponent.Model.CurrentData.MaxDeposit - ActiveComponent.Model.CurrentData.StaticMoney;
			}
			ActiveComponent.Model.CurrentData.Money -= value;
			ActiveComponent.Model.CurrentData.StaticMoney += value;
			Redraw();
		}

		protected override void OnInit()
		{
			// Binding must happen first, because every handler below reads the bound fields.
			// Optional controls are guarded with ?., while the delete-panel controls are used
			// directly.
			SceneBindContainer.BindObjects(this, base.transform);
			_closeButton?.onClick.AddListener(OnCloseClick);
			if (AddMoney != null)
			{
				UnityEngine.Object.Destroy(AddMoney.gameObject);
			}
			// Redraw returns at once unless the component is enabled, so this call only has an
			// effect if the window is already active.
			Redraw();
			OpenDeposit?.onClick.AddListener(OpenCloseMoneySettings);
			RatioSlider?.onValueChanged.AddListener(DepositRatioChanged);
			DepositMaxField?.onValueChanged.AddListener(MaxDepositChanged);
			MoneyFromFreeToDepositAllBtn?.onClick.AddListener(delegate
			{
				ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false, 0f, false, "");
				TransferFromFreeToDeposit(ActiveComponent.Model.CurrentData.Money);
			});
			MoneyFromFreeToDepositHalfBtn?.onClick.AddListener(delegate
			{
				ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false, 0f, false, "");
				TransferFromFreeToDeposit(ActiveComponent.Model.CurrentData.Money / 2);
			});
			MoneyFromDepositToHandAllBtn?.onClick.AddListener(delegate
			{
				ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false, 0f, false, "");
				TransferFromDepositToFree(ActiveComponent.Model.CurrentData.StaticMoney);
			});
			MoneyFromDepositToHandHalfBtn?.onClick.AddListener(delegate
			{
				ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false, 0f, false, "");
				TransferFromDepositToFree(ActiveComponent.Model.CurrentData.StaticMoney / 2);
			});
			MoneySettings?.gameObject.SetActive(false);
			CancelButton?.onClick.AddListener(delegate
			{
				ActiveComponent.Sound.Play("WINDOW_CLOSE_SOUND", SoundGroup.UI, false, 0f, false, "");
				MoneySettings.gameObject.SetActive(false);
			});
			DeleteItemsCancelBtn.onClick.AddListener(delegate
			{
				ActiveComponent.Sound.Play("CANCEL_SOUND", SoundGroup.UI, false, 0f, false, "");
				DeleteItems.gameObject.SetActive(false);
			});
			DeleteItemsBtn.onClick.AddListener(delegate
			{
				ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false, 0f, false, "");
				// Removes the whole count shown on the chosen button, for its item type and
				// quality together.
				ActiveComponent.Model.CurrentData.PlayerPocket.RemoveItems(CurDeleteButton._itemType, CurDeleteButton.itemQuality, CurDeleteButton._count, true);
				DeleteItems.gameObject.SetActive(false);
			});
			DeleteItems.gameObject.SetActive(false);
		}

		private void MaxDepositChanged(string value)
		{
			int result = -1;
			// Ignores text changes made while the field is unfocused, such as Redraw writing the
			// current cap into it. Text that does not parse leaves the buffer as it was.
			if (!DepositMaxField.isFocused)
			{
				return;
			}
			if (int.TryParse(value, out result))
			{
				bufferMaxDeposit = result;
			}
		}

		public void CloseDeposit()
		{
			MoneySettings.gameObject.SetActive(false);
		}

		private void Update()
		{
			if (bufferMaxDeposit >= 0 && !DepositMaxField.isFocused)
			{
				// The typed cap is clamped to the MaxMaxDeposit setting. Any deposit above the new
				// cap goes back to free money: lowering the cap to 50 with StaticMoney 80 returns
				// 30.
				ActiveComponent.Model.CurrentData.MaxDeposit = Mathf.Min(ActiveComponent.StaticData.Settings.MaxMaxDeposit, bufferMaxDeposit);
				int num = ActiveComponent.Model.CurrentData.StaticMoney - ActiveComponent.Model.CurrentData.MaxDeposit;
				if (num > 0)
				{
					ActiveComponent.Model.CurrentData.Money += num;
					ActiveComponent.Model.CurrentData.StaticMoney -= num;
				}
				bufferMaxDeposit = -1;
			}
			bool isDismantling = false;
			// Any key bound to the dismantle action counts. The building counter is bumped on each
			// press, even when no item is hovered.
			KeyCode[] controls = ActiveComponent.Model.GlobalData.InputController.GetControls("KEYS_DISMANTLE");
			foreach (KeyCode key in controls)
			{
				if (Input.GetKeyDown(key))
				{
					Logic.IncRemoveOrDestroyBuilding(1);
					isDismantling = true;
					break;
				}
			}
			// The delete prompt opens only if no input field is selected, the dismantle key was
			// pressed this frame and the tutorial is done.
			if (ActiveComponent.Model.InputFieldSelected != 0 || !isDismantling || !ActiveComponent.Model.CurrentData.TutorialDone)
			{
				return;
			}
			foreach (ItemButton button in _buttons)
			{
				// The first hovered non-empty button wins. Drag and drop is cleared before the
				// confirmation panel shows that item's sprite.
				if (button._count > 0 && button.Hovered)
				{
					ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false, 0f, false, "");
					CurDeleteButton = button;
					ActiveComponent.Controller.DragNDropController.Clear();
					DeleteItems.gameObject.SetActive(true);
					ItemImg.sprite = Logic.GetItemSprite(button._itemType, button.itemQuality);
					break;
				}
			}
		}

		private void DepositRatioChanged(float value)
		{
			// The label shows the free share first. With slider max 10 and value 3, it reads "7 /
			// 3", StaticMoneyRate becomes 3 and FreeMoneyRate 7.
			PercentageText.text = RatioSlider.maxValue - value + " / " + value;
			int num = Mathf.RoundToInt(value);
			ActiveComponent.Model.CurrentData.StaticMoneyRate = num;
			ActiveComponent.Model.CurrentData.FreeMoneyRate = Mathf.RoundToInt(RatioSlider.maxValue) - num;
		}

		/// <summary>
		/// Toggles the money panel. If any other building window is open, all of them are closed
		/// first and this window is reopened on the player pocket, so the panel appears beside the
		/// inventory.
		/// </summary>
		private void OpenCloseMoneySettings()
		{
			if (MoneySettings.gameObject.activeSelf)
			{
				ActiveComponent.Sound.Play("WINDOW_CLOSE_SOUND", SoundGroup.UI, false, 0f, false, "");
			}
			else
			{
				ActiveComponent.Sound.Play("WINDOW_OPEN_SOUND", SoundGroup.UI, false, 0f, false, "");
			}
			if (ActiveComponent.Controller.ShopWindow.gameObject.activeSelf || ActiveComponent.Controller.CraftWindow.gameObject.activeSelf || ActiveComponent.Controller.ZeppelinWindow.gameObject.activeSelf || ActiveComponent.Controller.DockWindow.gameObject.activeSelf || ActiveComponent.Controller.TradePortView.gameObject.activeSelf)
			{
				ActiveComponent.Controller.ShopWindow.Disable();
				ActiveComponent.Controller.TradePortView.Disable();
				ActiveComponent.Controller.CraftWindow.Disable();
				ActiveComponent.Controller.DockWindow.Disable();
				ActiveComponent.Controller.ZeppelinWindow.Disable();
				ActiveComponent.Controller.PocketWindow.Enable();
				ActiveComponent.Controller.PocketWindow.SetData(ActiveComponent.Model.CurrentData.PlayerPocket);
				ActiveComponent.Controller.PocketWindow.ForceRedraw();
			}
			MoneySettings.gameObject.SetActive(!MoneySettings.gameObject.activeSelf);
		}

		/// <summary>
		/// Besides hiding the window, it notifies the model's building-window-closed event.
		/// </summary>
		private void OnCloseClick()
		{
			ActiveComponent.Sound.Play("WINDOW_CLOSE_SOUND", SoundGroup.UI, false, 0f, false, "");
			Disable();
			ActiveComponent.Model.OnBuildingWindowClosed.Invoke();
		}

		/// <summary>
		/// The slider is synced on every call, which can fire DepositRatioChanged. Listeners are
		/// added only when the pocket changes, so repeated calls with the same pocket do not stack
		/// subscriptions.
		/// </summary>
		public void SetData(BasePocket pocket)
		{
			RatioSlider.value = ActiveComponent.Model.CurrentData.StaticMoneyRate;
			if (_pocket != pocket)
			{
				_pocket = pocket;
				_pocket.OnPocketUpdated.AddListener(OnPockedUpdated);
				_pocket.OnPocketUpdated.AddListener(RebuildButtons);
				RebuildButtons();
				Redraw();
			}
		}

		/// <summary>
		/// Ensures at least max(6, ceil(entries / 4)) rows of four buttons. For example, 30 entries
		/// give 8 rows and 32 buttons. Index 0 reuses the prototype itself, and the content height
		/// is resized only when buttons were added.
		/// </summary>
		private void RebuildButtons()
		{
			if (_pocket == null)
			{
				return;
			}
			int num = 4;
			int num2 = 6;
			Dictionary<string, int> itemCountWithKeys = _pocket.GetItemCountWithKeys();
			num2 = Mathf.Max(6, itemCountWithKeys.Count / num + ((itemCountWithKeys.Count % num == 0) ? 0 : 1));
			int num3 = num * num2;
			bool flag = false;
			for (int i = _buttons.Count; i < num3; i++)
			{
				ItemButton itemButton = ((i != 0) ? UnityUtils.CloneUIElement(_buttonPrototype.gameObject).GetComponent<ItemButton>() : _buttonPrototype);
				if (itemButton != null)
				{
					itemButton.Init();
					_buttons.Add(itemButton);
				}
				flag = true;
			}
			if (flag)
			{
				Vector2 sizeDelta = Content.sizeDelta;
				int num4 = num2;
				sizeDelta.y = (ContentGrid.spacing.y + ContentGrid.cellSize.y) * (float)num4;
				Content.sizeDelta = sizeDelta;
			}
		}

		/// <summary>
		/// Adds exactly one clone per call and resizes the content to fit the current button count.
		/// For example, 25 buttons need 7 rows.
		/// </summary>
		private void AddCloneButton(int count)
		{
			if (count % 4 > 0)
			{
				count = count / 4 + 4;
			}
			ItemButton itemButton = UnityUtils.CloneUIElement(_buttonPrototype.gameObject).GetComponent<ItemButton>();
			if (itemButton != null)
			{
				itemButton.Init();
				_buttons.Add(itemButton);
			}
			Vector2 sizeDelta = Content.sizeDelta;
			int num = 4;
			int num2 = Mathf.Max(6, _buttons.Count / num + ((_buttons.Count % num == 0) ? 0 : 1));
			sizeDelta.y = (ContentGrid.spacing.y + ContentGrid.cellSize.y) * (float)num2;
			Content.sizeDelta = sizeDelta;
		}

		private void OnPockedUpdated()
		{
			Redraw();
		}

		protected override void OnACEnabled()
		{
			// Marks a window as open and follows simulation ticks, so the money labels track the
			// simulation while the window is visible.
			ActiveComponent.Model.WindowOpened = true;
			ActiveComponent.Model.OnWindowOpened.Invoke("INVENTORY");
			DeleteItems.gameObject.SetActive(false);
			ActiveComponent.Model.OnSimulationTick.AddListener(Redraw);
			base.gameObject.SetActive(true);
			Redraw();
		}

		protected override void OnACDisabled()
		{
			if (_pocket != null)
			{
				_pocket.OnPocketUpdated.RemoveListener(OnPockedUpdated);
				_pocket = null;
			}
			ActiveComponent.Model.OnSimulationTick.RemoveListener(Redraw);
			// WindowOpened stays true only if the shop window is still active.
			ActiveComponent.Model.WindowOpened = ActiveComponent.Controller.ShopWindow.gameObject.activeSelf;
			base.gameObject.SetActive(false);
		}

		public void ForceRedraw()
		{
			Redraw();
		}

		protected override void Redraw()
		{
			// Does nothing while the window is disabled or before game data exists.
			if (!acEnabled)
			{
				return;
			}
			if (ActiveComponent.Model.CurrentData == null)
			{
				return;
			}
			if (OpenDeposit != null)
			{
				// The deposit button appears only after the CAPITALISM_INVENTED progression point
				// is unlocked.
				OpenDeposit.gameObject.SetActive(ActiveComponent.Model.CurrentData.UnlockedGlobalProgressionPoints.Contains("CAPITALISM_INVENTED"));
			}
			PercentageText.text = ActiveComponent.Model.CurrentData.FreeMoneyRate + " / " + ActiveComponent.Model.CurrentData.StaticMoneyRate;
			MoneyFromDepositToFreeDeposit.text = ActiveComponent.Model.CurrentData.StaticMoney.ToString();
			MoneyFromDepositToFreeFree.text = ActiveComponent.Model.CurrentData.Money.ToString();
			MoneyFromFreeToDepositDeposit.text = ActiveComponent.Model.CurrentData.StaticMoney.ToString();
			MoneyFromFreeToDepositFree.text = ActiveComponent.Model.CurrentData.Money.ToString();
			// The field is left alone while the user is typing, so an edit in progress is not
			// overwritten each tick.
			if (!DepositMaxField.isFocused)
			{
				DepositMaxField.text = ActiveComponent.Model.CurrentData.MaxDeposit.ToString();
			}
			if (money != null)
			{
				// Before the BUILD_CLOTH objective is done, a single total is shown instead of the
				// split between free and deposit money.
				if (ActiveComponent.Model.CurrentData.DoneObjectives.Contains("BUILD_CLOTH"))
				{
					money.text = ActiveComponent.Model.CurrentData.Money + " / " + ActiveComponent.Model.CurrentData.StaticMoney;
				}
				else
				{
					money.text = ActiveComponent.Model.CurrentData.FullMoney.ToString();
				}
			}
			int num = 0;
			if (_pocket != null)
			{
				Dictionary<string, int> itemCountWithKeys = _pocket.GetItemCountWithKeys();
				// Grows the grid one clone at a time until there is a button for every dictionary
				// entry.
				while (itemCountWithKeys.Count > _buttons.Count)
				{
					AddCloneButton(itemCountWithKeys.Count - _buttons.Count);
				}
				foreach (KeyValuePair<string, int> item in itemCountWithKeys)
				{
					string key = item.Key;
					int value = item.Value;
					// Skips entries with a zero count and the CAT key.
					if (value == 0 || !(key != "CAT"))
					{
						continue;
					}
					// Keys end in "_<quality>". For example, "WOOD_2" yields quality 2 and item
					// type "WOOD". int.Parse throws if the last segment is not a number.
					string[] array = key.Split('_');
					int quality = int.Parse(array.Last());
					_buttons[num].SetData(key.Replace("_" + quality, ""), value, true, _pocket, 0, quality, false);
					num++;
				}
			}
			// Buttons left over after the filled entries are reset to empty.
			for (int i = num; i < _buttons.Count; i++)
			{
				_buttons[i].SetData(string.Empty, 0, true, _pocket, 0, 0, false);
			}
		}
	}
