/*
 * Builds a world-space preview of a blueprint: one building view per building on the chosen layer,
 * placed at the centre of its tiles and moved to the Overlay sorting layer. BlueprintSchemeToImage
 * reads BuildingViews from it, and SetColor and DropToDefaultColors recolour the stored views.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Tilemaps;
	
public class BlueprintSchemeView : ActiveComponent
	{
		[SceneBind("Area")]
		public SpriteRenderer area;
		public Dictionary<Building, BuildingViewController> BuildingViews = new Dictionary<Building, BuildingViewController>();
		private List<SpriteRenderer> WrongTiles = new List<SpriteRenderer>();

		protected override void OnInit()
		{
			SceneBindContainer.BindObjects(this, transform);
		}
		
		public void SetData(BlueprintScheme scheme, int depth = -1)
		{
			// -1 means the current map depth.
			if(depth == -1)
				depth = Model.CurrentData.CurDepth;
			
			BuildingViews.Clear();
			
			var size = 64;
			// The area sprite is scaled to span 64 pixels for each of the scheme's Size cells.
			area.transform.localScale = new Vector3(size / (float)area.sprite.rect.width * scheme.Size, size / (float)area.sprite.rect.height * scheme.Size, 1);
			
			foreach(var b in scheme.Buildings)
			{
				// && binds tighter than ||, so a building passes when it is on the requested
				// layer, or when the scheme is not BothLayers and the building's Data.Depth is not
				// 1.
				if(!scheme.BothLayers && b.Data.Depth != 1 || b.Coordinate.z == depth)
				{	
					b.ShowDepth = depth;
					var view = Logic.CreateBuildingSceneView(b.Data, true, depth)[depth];

					view.Scheme = scheme;
					view.AssociateWithBuilding(b);
					
					view.ForceRedraw();
					
					view.transform.SetParent(transform);
					
					var minPosition = new Vector3(int.MaxValue, int.MaxValue, 0);
					var maxPosition = new Vector3(int.MinValue, int.MinValue, 0);
					foreach(var t in b.tiles)
					{
						minPosition.x = Mathf.Min(minPosition.x, t.x);
						minPosition.y = Mathf.Min(minPosition.y, t.y);
						maxPosition.x = Mathf.Max(maxPosition.x, t.x);
						maxPosition.y = Mathf.Max(maxPosition.y, t.y);
					}
					// Half of min plus half of max is the midpoint of the tiles: x from 2 to 4
					// gives 1 + 2 = 3. An even Size then shifts the view by half a cell.
					minPosition.x /= 2;
					minPosition.y /= 2;
					maxPosition.x /= 2;
					maxPosition.y /= 2;
					
					view.transform.localPosition = maxPosition+minPosition;
					if(scheme.Size % 2 == 0)
						view.transform.localPosition -= new Vector3(0.5f, 0.5f, 0);
					
					view.gameObject.SetActive(true);
					
					if(b.IsStock())
						(view as STOCK_ViewController).CheckSprites();
					
					view.Highlight(false, b.Coordinate);
					
					var sprites = view.GetComponentsInChildren<SpriteRenderer>();
					
					// Each animated sprite is played once and then stopped.
					foreach(var sprite in view.GetComponentsInChildren<AnimatedSprite>())
					{
						sprite.PlayOnce(true);
						sprite.Stop();
					}

					foreach(var sprite in sprites)
					{						
						// Moving every sprite to Overlay and raising its order by 25 draws the
						// preview above map sprites.
						sprite.sortingLayerName = "Overlay";
						sprite.sortingOrder += 25;
						sprite.enabled = true;
					}
					
					BuildingViews.Add(b, view);
				}
			}
		}
		
		public void DropToDefaultColors()
		{
			foreach(var i in BuildingViews)
				i.Value.Highlight(false, i.Value.Building.Coordinate);		
		}
		
		public void ShowWrongTiles(List<Vector3Int> tiles)
		{
			for(var i = WrongTiles.Count - 1; i >= 0; i--) 
			{
				DestroyImmediate(WrongTiles[i].gameObject);
			}
			
			WrongTiles.Clear();
		}
		
		public void SetColor(Building b, Color c)
		{
			if(!BuildingViews.ContainsKey(b))
				return;

			BuildingViews[b].SetColor(c);
		}
	}
