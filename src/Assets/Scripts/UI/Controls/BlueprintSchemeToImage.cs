/*
 * Draws a UI thumbnail of a blueprint scheme. SetScheme builds a temporary BlueprintSchemeView,
 * copies each visible building's sprite and offset into child Images scaled to fit this
 * RectTransform, and then destroys the temporary view. When ShowPremadeKey is set, OnInit decodes
 * that premade scheme from base64 gzip data and draws it. The optional copy button puts a clone of
 * the drawn scheme on the map brush.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using System;

	public class BlueprintSchemeToImage: ActiveComponent
	{
		[SceneBind("CopyBPOnCursor",permanent: true)]
		private Button CopyBPOnCursor;
		/// <summary>
		/// Holds the child Images made by the last SetScheme; the next call destroys them.
		/// </summary>
		public Dictionary<Building, Image> BuildingViews = new Dictionary<Building, Image>();
		public int MinSizeX = 6;
		public int MinSizeY = 6;
		public int BorderSize = 1;
		private RectTransform selfRect;
		public int ShowPremadeLayer = 0;
		public string ShowPremadeKey = string.Empty;
		private BlueprintScheme CurScheme;

		protected override void OnInit()
		{
			base.OnInit();
			SceneBindContainer.BindObjects (this, transform);
			selfRect = GetComponent<RectTransform> ();
			if (!string.IsNullOrEmpty(ShowPremadeKey)){
				BlueprintScheme scheme = null;
				try {
					// A missing key makes Find return null, and that failure is caught along with
					// bad data, so scheme stays null and nothing is drawn.
					scheme = Logic.DeserializeObject<BlueprintScheme>(Logic.Unzip(Convert.FromBase64String(StaticData.PreMadeBlueprints.Find(i => i.Id == ShowPremadeKey).Key)));
				}
				catch {
				}
				if (scheme != null){
					SetScheme(scheme, ShowPremadeLayer, false);
				}
			}

			if (CopyBPOnCursor != null){
				CopyBPOnCursor.onClick.AddListener(
				()=>
				{ 
					Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
					Controller.CloseWindows();
					var newData = Logic.Clone(CurScheme);
					// An invertable clone is inverted when the layer it was drawn for differs from
					// the current depth.
					if (newData.Invertable && ShowPremadeLayer != Model.CurrentData.CurDepth){
						newData.Invert();
					}
					Controller.MapController.CurBlueprintScheme = newData;
					Controller.MapController.BuildBlueprintBrush();
				} 
				);
			}
		}

		public void SetScheme(BlueprintScheme scheme, int depth = 0, bool createButtons = true)
		{
			CurScheme = scheme;
			
			foreach (var b in BuildingViews)
				Destroy(b.Value.gameObject);

			BuildingViews.Clear();
			
			foreach(var i in scheme.Buildings)
			{
				// The flag is set and the buildings dictionary recalculated before the temporary
				// view reads the scheme.
				i.InsideBlueprintScheme = true;
			}
			
			scheme.RecalcBuildingsDict();

			var imgZoom = Instantiate(Logic.GetPrefab("BlueprintPrefab")).GetComponent<BlueprintSchemeView>();
			imgZoom.Init();
			imgZoom.SetData(scheme, depth);
			imgZoom.transform.SetParent(Map.CurLayer.BuildingsRoot);
			imgZoom.transform.position = transform.position;
			
			// The grid is the scheme size plus the border, at least the minimum per axis, and the
			// scale is the smaller pixels-per-cell. A 120×60 rect with a 10×4 scheme gives x=11
			// and y=6; 120/11≈10.9 and 60/6=10, so the scale is 10.
			var pair = scheme.GetWidthHeight(depth);
			var x = Mathf.Max(MinSizeX, pair.First + BorderSize);
			var y = Mathf.Max(MinSizeY, pair.Second + BorderSize);
			var availableX = selfRect.rect.width / x;
			var availableY = selfRect.rect.height / y;
			var scale = Mathf.Min(availableX, availableY);

			foreach (var view in imgZoom.BuildingViews)
			{
				// Buildings with Data.Depth 2 are drawn on any layer; others only on the requested
				// one.
				if(view.Key.Data.Depth == 2 || view.Key.Coordinate.z == depth)
				{
					var go = new GameObject();
					go.name = view.Key.Data.Id;
					go.transform.SetParent(transform);
					var position = view.Value.transform.localPosition;

					TooltipHelper helper = null;

					// The image of a manipulator is moved to its sprite's offset. An invisible
					// square child, offset back to the building's origin, carries the tooltip
					// instead.
					if(view.Key.IsManipulator)
					{
						position += view.Value._sprite.transform.localPosition;
					}

					go.transform.localPosition = new Vector3(position.x * scale, position.y * scale, 0);
					var image = go.AddComponent<Image>();
					
					if(view.Key.IsManipulator)
					{
						GameObject reverse = new GameObject();
						reverse.transform.SetParent(go.transform);
						var sp = -view.Value._sprite.transform.localPosition;
						reverse.transform.localPosition = new Vector3(sp.x*scale, sp.y*scale, 0);
						Image im = reverse.AddComponent<Image>();
						reverse.transform.GetComponent<RectTransform>().sizeDelta = new Vector2 (scale, scale);
						Color col = Color.white;
						col.a = 0f;
						im.color = col;
						helper = reverse.AddComponent<TooltipHelper>();
					}
					else
						helper = go.AddComponent<TooltipHelper>();

					helper.Key = view.Key.Data.Id + "_NAME";
					if (createButtons){
						var deletehlp = helper.gameObject.AddComponent<BlueprintDeleteHelper>();
						var b = view.Key;
						deletehlp.scheme = CurScheme;
						deletehlp.b = b;
					}
					// An odd Angle swaps the visual width and height.
					if(view.Key.Angle % 2 == 0)
						go.transform.GetComponent<RectTransform> ().sizeDelta = new Vector2 (view.Key.Data.VisualWidth * scale, view.Key.Data.VisualHeight * scale);
					else
						go.transform.GetComponent<RectTransform> ().sizeDelta = new Vector2 (view.Key.Data.VisualHeight * scale, view.Key.Data.VisualWidth * scale);
					
					if(!view.Key.IsStock())
						image.sprite = view.Value._sprite.sprite;
					else
					{
						// Stock buildings use their logical Width and Height and the first sprite
						// in their sprites dictionary.
						go.transform.GetComponent<RectTransform> ().sizeDelta = new Vector2 (view.Key.Data.Width * scale, view.Key.Data.Height * scale);
						var keys = (view.Value as STOCK_ViewController).sprites.Keys.ToList();
						image.sprite = (view.Value as STOCK_ViewController).sprites[keys[0]].sprite;
					}

					BuildingViews.Add(view.Key, image);
				}
			}
			
			foreach(var view in BuildingViews) 
			{
				// Manipulator images go last so they draw on top, and they stop catching raycasts
				// so the tooltips beneath stay reachable.
				if(view.Value.gameObject.name.Contains("MANIPULATOR"))
				{
					view.Value.transform.SetAsLastSibling ();
					view.Value.raycastTarget = false;
				}
			}
			
			Destroy(imgZoom.gameObject);
			if (CopyBPOnCursor != null){
				CopyBPOnCursor.transform.SetAsLastSibling();
			}
		}
	}
