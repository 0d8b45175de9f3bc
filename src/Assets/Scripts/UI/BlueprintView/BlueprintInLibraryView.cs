/*
 * A library entry for one blueprint scheme. SetData fills its layer, ground and lava markers, its
 * warnings, hotkey digits, name field and visible buttons, depending on whether the entry belongs
 * to the current save's library (local) or the global one. Clicks go to shared controllers:
 * picking the scheme puts a clone of it on the map brush, the details button toggles the library's
 * detail panel, and export writes a gzip and base64 string to the clipboard. Update binds digit
 * keys to favourite slots while the entry is hovered, and LateUpdate recomputes the selection
 * marker every frame. OnInit fills the SceneBind fields and must run before SetData.
 */
using System.Collections.Generic;
using System.Linq;
using System.IO.Compression;
using System.IO;
using System;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Events;
using TMPro;

public class BlueprintInLibraryView : ActiveComponent, IPointerEnterHandler, IPointerExitHandler
	{
		/// <summary>
		/// Set only while the object is active in the hierarchy; Update needs it before it will
		/// assign any hotkey.
		/// </summary>
		public bool Hovered;
		
		[SceneBind("Selected")]
		public Image Selected; //маркер, что это выделенный фигура
		
		[SceneBind("StatusGroup/Layers")]
		public Image Layers; //маркер, на чем должна быть фигура
		
		[SceneBind("StatusGroup/Lands")]
		public Image Lands; //маркер, для земли или воды
		
		[SceneBind("StatusGroup/Lava")]
		public Image Lava; //маркер для лавы
		
		/// <summary>
		/// These three tooltip fields bind to the same objects as the Layers, Lands and Lava
		/// images, and SetData sets their keys.
		/// </summary>
		[SceneBind("StatusGroup/Layers")]
		public TooltipHelper LayersTooltip;
		
		[SceneBind("StatusGroup/Lands")]
		public TooltipHelper LandsTooltip;
		
		[SceneBind("StatusGroup/Lava")]
		public TooltipHelper LavaTooltip;
		
		
		[SceneBind("Map")]
		public Button Map; //картинка схемы, клик показывает ее в панели предпросмотра

		[SceneBind("Map/HotKey")]
		public RectTransform HotKey;
		
		[SceneBind("Map/Favorite")]
		public RectTransform Favorite; //маркер, что схема в избранных
		
		[SceneBind("Map/HotKey/HotKeyText")]
		public TMP_Text HotKeyText;

		
		[SceneBind("Map/Warnings/Warning")]
		public TooltipHelper Warning; //маркер, что какие-то здания схемы еще не изучены в библиотеке
		
		[SceneBind("Map/Warnings/RedWarning")]
		public TooltipHelper RedWarning; //маркер, что какие-то для каких-то зданий схемы нет возможности разместить
		
		[SceneBind("NameField")]
		public TMP_InputField NameField; //поле имени, инпутфилд, каждое изменение сохраняется в Data.Name
		
		[SceneBind("Name")]
		public TMP_Text Name; //поле имени, текст, здесь показывается после инициализации или потери фокуса

		
		
		[SceneBind("Export")]
		public Button ExportBtn; //экспорт в буфер обмена
		
		[SceneBind("RemoveFromLocal")]
		public Button RemoveFromLocal; //удаляет из локальной библиотеки
		
		[SceneBind("Delete")]
		public Button Delete; //удаляет насовсем из панели предзагрузок
		
		[SceneBind("ToGlobalBtn")]
		public Button ToGlobal; //добавить в глобальную библиотеку

		[SceneBind("ToCurrentBtn")]
		public Button ToLocal; //добавить в локальную библиотеку

		[SceneBind("ToGlobal")]
		public RectTransform ToGlobalBack; //вывести кнопку добавить в глобальную библиотеку, если она локальная

		[SceneBind("ToCurrent")]
		public RectTransform ToLocalBack; //вывести кнопку добавить в локальную библиотеку, если она в глобальной

		[SceneBind("Details")]
		public Button Details; //вывести кнопку открыть плоскую карту детали
		
		public BlueprintScheme CurScheme;
		
		
		
		public void OnPointerEnter(PointerEventData eventData)
		{
			if(gameObject.activeInHierarchy)
				Hovered = true;
		}
		
		public void OnPointerExit(PointerEventData eventData)
		{
			if(gameObject.activeInHierarchy)
				Hovered = false;
		}
		
		protected override void OnInit()
		{
			SceneBindContainer.BindObjects(this, transform);
		
			RemoveFromLocal.onClick.AddListener(Remove);
			ExportBtn.onClick.AddListener(Export);
			Map.onClick.AddListener(SetScheme);
			// The entry's own root Button is wired to SetScheme as well, so a click anywhere on
			// the entry behaves like a click on Map.
			gameObject.GetComponent<Button>().onClick.AddListener(SetScheme);
			Details.onClick.AddListener(OpenDetails);
			ToGlobal.onClick.AddListener(AddToGlobal);
			ToLocal.onClick.AddListener(AddToLocal);
			// Nothing is deleted here: this opens the library's confirmation panel, copies the
			// preview sprite into it and stores this scheme as DeleteScheme.
			Delete.onClick.AddListener(() => {
				Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
				Controller.Tooltip.Disable();
				Controller.BlueprintLibrary.DeleteBlueprint.gameObject.SetActive(true);
				Controller.BlueprintLibrary.DeleteBlueprintBlueprintImg.sprite = Map.image.sprite;
				Controller.BlueprintLibrary.DeleteScheme = CurScheme;
			});
		}

		void Update()
		{
			if(!isInited)
				return;
			
			// This runs before the activity and hover checks, so a focused name field sets the
			// flag even when the entry is not hovered.
			if(NameField.isFocused)
				Model.InputFieldSelected = 2;
			
			if(!gameObject.activeInHierarchy)
				return;
			
			if(!Hovered)
				return;
			
			if(!Input.GetKey(KeyCode.LeftControl) && !Input.GetKey(KeyCode.LeftAlt))
				return;

			// Key names "0" to "9" map to slots 0 to 9. Holding left Ctrl or Alt over the entry
			// and pressing 3 writes this Id into FavoritesBuildings[3] and replaces the Id stored
			// there before. The list must hold at least ten slots.
			for(int i = 0; i < 10; i++)
			{
				if(Input.GetKeyDown(i.ToString()))
				{
					Model.CurrentData.FavoritesBuildings[i] = CurScheme.Id;
                    Controller.ToolsView.ForceRedraw();
					Controller.ToolsView.RedrawFavorites();
					Controller.BlueprintLibrary.ForceRedraw();
				}
			}
		}

		void LateUpdate()
		{
			if(!isInited)
				return;
			
			if(NameField.isFocused)
				Model.InputFieldSelected = 2;
			
			// Both checks compare Ids rather than references because the map brush holds a clone
			// made in SetScheme. The marker is on if the open detail panel shows this scheme or
			// the brush was built from it.
			Selected.gameObject.SetActive((Controller.BlueprintLibrary.DetailPanel.gameObject.activeSelf	&& 
										   Controller.BlueprintLibrary.BaseDetailScheme != null && 
										   Controller.BlueprintLibrary.BaseDetailScheme.Id == CurScheme.Id) || 
										  (Controller.MapController.CurBlueprintScheme != null && 
										   Controller.MapController.CurBlueprintScheme.Id == CurScheme.Id));
		}

		private void OpenDetails()
		{
			Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
			
			Controller.MapController.ClearBlueprintSchemeBrush();
			
			// If the panel already shows this very object, a second click closes the panel and
			// clears the marker. Otherwise the marker moves off the entry that showed the previous
			// scheme.
			if(Controller.BlueprintLibrary.DetailPanel.gameObject.activeSelf)
			{
				if(Controller.BlueprintLibrary.BaseDetailScheme == CurScheme) 
				{
					foreach(BlueprintInLibraryView view in Controller.BlueprintLibrary.Blueprints)
					{
						if(view.CurScheme == CurScheme)
						{
							view.Selected.gameObject.SetActive(false);
						}
					}
					
					Sound.Play("WINDOW_CLOSE_SOUND", SoundGroup.UI);
					Controller.BlueprintLibrary.DetailPanel.gameObject.SetActive(false);
					return;
				}
				else 
				{
					foreach(BlueprintInLibraryView view in Controller.BlueprintLibrary.Blueprints)
					{
						if(view.CurScheme == Controller.BlueprintLibrary.BaseDetailScheme)
						{
							view.Selected.gameObject.SetActive(false);
						}
					}
				}
			}
			
			Selected.gameObject.SetActive(true);
			
			Controller.MapController.ClearBlueprintSchemeBrush();
			
			// ShowDepth is reset to 0 before the new scheme is handed to the panel.
			Controller.BlueprintLibrary.ShowDepth = 0;
			Controller.BlueprintLibrary.SetDetailsScheme(CurScheme);
			Controller.BlueprintLibrary.ForceRedraw();
		}
		
		private void SetScheme()
		{
			// Without a modifier key, a click made while the detail panel is open switches the
			// details instead of picking a brush.
			if(!Input.GetKey(KeyCode.LeftControl) && !Input.GetKey(KeyCode.LeftAlt) && Controller.BlueprintLibrary.DetailPanel.gameObject.activeSelf)
			{
				OpenDetails();
				return;
			}

			// A scheme with any visible warning (unresearched buildings, wrong layer, empty)
			// cannot be picked; only the fail sound plays.
			if(RedWarning.gameObject.activeSelf || Warning.gameObject.activeSelf)
			{
				Sound.Play("FAIL_SOUND", SoundGroup.UI);
				return;
			}
			
			Sound.Play("SELECT_SOUND", SoundGroup.UI);
			
			Logic.SetBuildBrush(string.Empty);
			
			Controller.MapController.ClearBlueprintSchemeBrush();
			// The brush gets the object returned by Logic.Clone, not CurScheme itself.
			// Unresearched buildings are pruned from that object before BuildBlueprintBrush reads
			// it.
			var newData = Logic.Clone(CurScheme);
			Controller.MapController.CurBlueprintScheme = newData;
			newData.RemoveNotResearchedBlueprints();
			Controller.MapController.BuildBlueprintBrush();
			Controller.BlueprintLibrary.DetailPanel.gameObject.SetActive(false);

			// With Ctrl or Alt held, the windows also close so the map with the brush is left in
			// view.
			if(Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.LeftAlt))
				Controller.CloseWindows();
			
			Selected.gameObject.SetActive(true);
		}
		
		private void NameChanged(string s)
		{
			// Returns early when the text equals the stored name. A real change also clears
			// PrevSaveValid.
			if(CurScheme.Name == s)
				return;
			
			Name.text = s;
			CurScheme.Name = s;
			CurScheme.PrevSaveValid = false;
		}
		
		public void CopyTo(System.IO.Stream src, System.IO.Stream dest) {
			// 0x80000 bytes is a 512 KiB buffer; the loop stops when Read returns 0.
			byte[] bytes = new byte[0x80000];
			int cnt;
			while((cnt = src.Read(bytes, 0, bytes.Length)) != 0)
				dest.Write(bytes, 0, cnt);
		}

		public byte[] Zip(string str)
		{
			var bytes = ClientDataController.GetSaveEncoding().GetBytes(str);

			using (var msi = new MemoryStream(bytes))
			using (var mso = new MemoryStream())
			{
				// The gzip stream must be disposed before ToArray so its trailer is written into
				// mso. ToArray still works after that disposal closes mso.
				using (var gs = new GZipStream(mso, CompressionMode.Compress))
				{
					CopyTo(msi, gs);
				}

				return mso.ToArray();
			}
		}
		
		private void Export()
		{
			Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
			// Output is the serialized scheme, gzipped, then base64: the same shape
			// BlueprintSchemeToImage decodes for premade keys.
			var data = Logic.SerializeObject(CurScheme);
			var content = System.Convert.ToBase64String(Zip(data));
			GUIUtility.systemCopyBuffer = content;
		}

		private void Remove()
		{
			Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
			
			Model.CurrentData.BlueprintLibrary.Remove(CurScheme);
			Controller.Tooltip.Disable();
			
			// The panel closes only when it shows a scheme with this Id.
			if(Controller.BlueprintLibrary.BaseDetailScheme != null && Controller.BlueprintLibrary.BaseDetailScheme.Id == CurScheme.Id)
				Controller.BlueprintLibrary.DetailPanel.gameObject.SetActive(false);
			
			Controller.BlueprintLibrary.ForceRedraw();
		}
		
		private void AddToGlobal()
		{
			Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
			
			Model.GlobalData.BlueprintLibrary.Add(Logic.Clone(CurScheme));
			// The button hides because SetData shows it only while the global library lacks this
			// Id.
			ToGlobal.gameObject.SetActive(false);
			Controller.Tooltip.Disable();
		}
		
		private void AddToLocal()
		{
			Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
			var schemeToAdd = Logic.Clone(CurScheme);

			// When the clone is null nothing is added and the button stays visible.
			if (schemeToAdd != null)
			{
				Model.CurrentData.BlueprintLibrary.Add(schemeToAdd);
				ToLocal.gameObject.SetActive(false);
			}

			Controller.Tooltip.Disable();
		}

		public void SetData(BlueprintScheme scheme, bool local = true, bool favGroup = false)
		{
			CurScheme = scheme;
			
			Map.image.sprite = scheme.GetSchemeIcon();

			Dictionary<string, int> trueBlueprints = Logic.GetBlueprints();
			Warning.gameObject.SetActive(false);
			var lostBuildings = new List<string>();
			// Every building whose Data.Id is not a key of Logic.GetBlueprints() counts as
			// unresearched; the warning text shows the list's count.
			foreach(var b in scheme.Buildings)
				if(!trueBlueprints.ContainsKey(b.Data.Id))
					lostBuildings.TryAdd(b.Data.Id);

			if(lostBuildings.Count > 0)
			{
				Warning.gameObject.SetActive(true);
				Warning.Text = Localization.TextResources.GetString("BUILDINGS_NOT_RESEARCHED", true) + ": " + lostBuildings.Count.ToString();
			}
			
			// The check applies only to single-layer schemes: if the first building's z is 1 and
			// CurDepth is 0, the red warning shows.
			RedWarning.gameObject.SetActive(!scheme.BothLayers 
			                                && !scheme.Multilayer 
			                                && scheme.Buildings.Count > 0
			                                && scheme.Buildings[0].Coordinate.z != Model.CurrentData.CurDepth);
			// The key is set even when the warning is hidden. WrongLayersPlacement applies only if
			// the first check did not fire, and the empty check runs last, so EMPTY_BLUEPRINT wins
			// over the other keys.
			RedWarning.Key = "WRONG_LAYER";
			if(!RedWarning.gameObject.activeSelf && scheme.WrongLayersPlacement)
			{
				RedWarning.gameObject.SetActive(true);
				RedWarning.Key = "WRONG_LAYER_FOR_SOME_BUILDINGS";
			}
			if(scheme.Buildings.Count == 0)
			{
				RedWarning.gameObject.SetActive(true);
				RedWarning.Key = "EMPTY_BLUEPRINT";
			}
			
			// Lists every slot that holds this Id: slots 2 and 5 give "2,5".
			HotKey.gameObject.SetActive(Model.CurrentData.FavoritesBuildings.Contains(scheme.Id));
			if(HotKey.gameObject.activeSelf)
			{
				string text = "";
				for(int i = 0; i < Model.CurrentData.FavoritesBuildings.Count; i++) {
					if(Model.CurrentData.FavoritesBuildings[i] == scheme.Id) {
						if(text.Length == 0)
							text = i.ToString();
						else
							text += ","+i.ToString();
					}
				}
				
				HotKeyText.text = text;
			}
			
			// The star is hidden when the entry is shown inside the favourites group.
			Favorite.gameObject.SetActive(scheme.Favorite && !favGroup);

			// Local entries offer removal and, if the global library has no scheme with this Id,
			// copying it there. Global entries offer copying to the current library if that Id is
			// missing there, and deletion only for schemes without a PreMadeId.
			if(local)
			{
				Delete.gameObject.SetActive(false);
				ToGlobalBack.gameObject.SetActive(true);
				ToLocalBack.gameObject.SetActive(false);
				ToLocal.gameObject.SetActive(false);
				RemoveFromLocal.gameObject.SetActive(true);
				ToGlobal.gameObject.SetActive(Model.GlobalData.BlueprintLibrary.Find(i => i.Id == scheme.Id) == null);
			}
			else
			{
				ToLocalBack.gameObject.SetActive(true);
				ToGlobalBack.gameObject.SetActive(false);
				Delete.gameObject.SetActive(string.IsNullOrEmpty(CurScheme.PreMadeId));
				RemoveFromLocal.gameObject.SetActive(false);
				ToLocal.gameObject.SetActive(Model.CurrentData.BlueprintLibrary.Find(i => i.Id == scheme.Id) == null);
				ToGlobal.gameObject.SetActive(false);
			}
			
			// The marker is picked in priority order: Invertable, BothLayers, Multilayer, then the
			// z of the first building. An empty scheme falls through to the underground marker.
			if(scheme.Invertable)
			{
				Layers.sprite = Logic.GetSprite("UI/LibraryMarkers/INVERTABLE");
				LayersTooltip.Key = "INVERTIBLE_LAYERS_BLUEPRINT";
			}
			else if(scheme.BothLayers)
			{
				Layers.sprite = Logic.GetSprite("UI/LibraryMarkers/BOTH");
				LayersTooltip.Key = "BOTH_LAYERS_BLUEPRINT";
			}
			else if(scheme.Multilayer)
			{
				Layers.sprite = Logic.GetSprite("UI/LibraryMarkers/MULTI");
				LayersTooltip.Key = "MULTI_LAYERS_BLUEPRINT";
			}
			else if(scheme.Buildings.Count > 0 && scheme.Buildings[0].Coordinate.z == 0)
			{
				Layers.sprite = Logic.GetSprite("UI/LibraryMarkers/SURFACE");
				LayersTooltip.Key = "SURFACE_LAYERS_BLUEPRINT";
			}
			else
			{
				Layers.sprite = Logic.GetSprite("UI/LibraryMarkers/UNDERGROUND");
				LayersTooltip.Key = "UNDERGROUND_LAYERS_BLUEPRINT";
			}

			// The tooltip is re-enabled first because only the no-requirement branch turns it off.
			LandsTooltip.enabled = true;
			if(scheme.GroundRequired && scheme.WaterRequired)
			{
				Lands.sprite = Logic.GetSprite("UI/LibraryMarkers/GROUND_WATER");
				LandsTooltip.Key = "LAND_AND_WATER_BLUEPRINT";
			}
			else if(scheme.GroundRequired)
			{
				Lands.sprite = Logic.GetSprite("UI/LibraryMarkers/GROUND");
				LandsTooltip.Key = "LAND_BLUEPRINT";
			}
			else if(scheme.WaterRequired)
			{
				Lands.sprite = Logic.GetSprite("UI/LibraryMarkers/WATER");
				LandsTooltip.Key = "WATER_BLUEPRINT";
			}
			else
			{
				Lands.sprite = Logic.GetSprite("UI/LibraryMarkers/EMPTY");
				LandsTooltip.enabled = false;
			}

			// Without lava, the marker is hidden by a null sprite and fully transparent white, and
			// its tooltip is disabled.
			var colorTransparent = Color.white;
			colorTransparent.a = 0f;

			Lava.sprite = scheme.LavaRequired ? Logic.GetSprite("UI/LibraryMarkers/LAVA") : null;
			Lava.color = scheme.LavaRequired ? Color.white : colorTransparent;
			LavaTooltip.enabled = scheme.LavaRequired;
			
			// Listeners are removed before the text is assigned so that setting NameField.text
			// does not fire NameChanged.
			NameField.onValueChanged.RemoveAllListeners();
			NameField.text = scheme.Name;
			Name.text = scheme.Name;
			NameField.onValueChanged.AddListener(NameChanged);
			// Premade schemes cannot be renamed; only the Name text shows for them.
			NameField.gameObject.SetActive(string.IsNullOrEmpty(scheme.PreMadeId));
		}
	}
