/*
 * Zooms the orthographic map camera with the mouse wheel and the zoom key groups. After each
 * change, TryUpdateMapVisualSize passes the visible half-size, in whole cells, to the player.
 * Start sets the first size and the zoom limits. Update runs each frame but returns early while
 * the model is missing, the scene is being destroyed, an input field is marked selected or any of
 * the listed full-screen windows is open. The raycaster and event system are found on first use
 * and cached for both the wheel check and GetRayCaster.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System.Collections.Generic;

public class CameraController : ActiveComponent
{
	public Camera CameraComponent;
	public float SizeMin = 3;
	public float SizeMax = 14;
    /// <summary>
    /// Offset from the camera position to the world point under screen pixel (1,1); its x and y are
    /// about half the visible width and height.
    /// </summary>
    public Vector3 CurrentHalfScreenSize = Vector3.zero;

    private Vector3 touchStart;
    private GraphicRaycaster m_Raycaster;
	private PointerEventData m_PointerEventData;
	private EventSystem m_EventSystem;

	private void Start()
	{
		CameraComponent = GetComponent<Camera>();
		// The limits are not applied here; they clamp only from the next zoom change or
		// UpdateMaxZoom on.
		CameraComponent.orthographicSize = 8;

        //Ищем стартовую позицию экрана
        CurrentHalfScreenSize = CameraComponent.ScreenToWorldPoint(Vector3.one);
        CurrentHalfScreenSize = transform.position - CurrentHalfScreenSize;

        // The limits keep their inspector values unless static data and its settings are loaded.
        if (StaticData != null && StaticData.Settings != null)
        {
            SizeMax = Model.GlobalData.MaxZoom;
            SizeMin = StaticData.Settings.MinZoom;
        }
    }

    public float GetZoom()
    {
        return CameraComponent.orthographicSize;
    }

    /// <summary>
    /// Looks up the raycaster and event system together only while the raycaster is null. Either
    /// entry of the returned pair is null if the scene has none.
    /// </summary>
    public Pair<GraphicRaycaster, EventSystem> GetRayCaster()
    {
        if (m_Raycaster == null)
        {
            m_Raycaster = GameObject.FindObjectOfType<GraphicRaycaster>();
            m_EventSystem = GameObject.FindObjectOfType<EventSystem>();
        }

        return new Pair<GraphicRaycaster, EventSystem>(m_Raycaster, m_EventSystem);
    }

    private void Update()
    {
        if (Model == null)
        {
            return;
        }

        if (Model.DestroyingScene)
        {
            return;
        }

        if (Controller == null)
        {
            return;
        }
        
        // Windows with a focused text field set this to a non-zero value (CatDockWindow sets 2),
        // so typing never zooms.
        if (Model.InputFieldSelected != 0)
        {
            return;
        }

        if (Controller.ResearchView == null)
        {
            return;
        }

        if (Controller.ResearchView.gameObject.activeSelf)
        {
            return;
        }

        if (Controller.WikiViewController.gameObject.activeSelf)
        {
            return;
        }

        if (Controller.ShopWindow.gameObject.activeSelf)
        {
            return;
        }

        if (Controller.ResearchLabWindow.gameObject.activeSelf)
        {
            return;
        }

        if (Controller.InGameMenu.gameObject.activeSelf)
        {
            return;
        }

        if (Controller.PricePredictionWindow.gameObject.activeSelf)
        {
            return;
        }

        if (Controller.AdvertisementWindow.gameObject.activeSelf)
        {
            return;
        }

        if (Controller.CharacterCreation.gameObject.activeSelf)
        {
            return;
        }

        if (Controller.TradePortView.gameObject.activeSelf)
        {
            return;
        }
        
        if (Controller.ZeppelinWindow.gameObject.activeSelf)
        {
            return;
        }

        // The wheel takes priority over the zoom keys, and every zoom branch returns, so at most
        // one zoom step is applied per frame.
        if (Input.mouseScrollDelta != Vector2.zero)
        {
            if (m_Raycaster == null)
            {
                m_Raycaster = GameObject.FindObjectOfType<GraphicRaycaster>();
                m_EventSystem = GameObject.FindObjectOfType<EventSystem>();
            }

            if (m_Raycaster != null)
            {
                // These windows hold scrollable lists: when the wheel is over a UI element tagged
                // ScrollView, that list scrolls and the camera does not zoom.
                if (Controller.PocketWindow.gameObject.activeSelf ||
                    Controller.ReceiptsWindow.gameObject.activeSelf ||
                    Controller.TerritoryBuyout.gameObject.activeSelf ||
                    Controller.BlueprintLibrary.gameObject.activeSelf)
                {
                    // While the blueprint detail panel is open, the wheel never zooms, wherever
                    // the pointer is.
                    if (Controller.BlueprintLibrary.gameObject.activeSelf && Controller.BlueprintLibrary.DetailPanel.gameObject.activeSelf)
                        return;

                    m_PointerEventData = new PointerEventData(m_EventSystem);
                    m_PointerEventData.position = Input.mousePosition;

                    List<RaycastResult> results = new List<RaycastResult>();
                    m_Raycaster.Raycast(m_PointerEventData, results);

                    foreach (RaycastResult raycastResult in results)
                    {
                        if (raycastResult.gameObject.tag == "ScrollView")
                        {
                            return;
                        }
                    }
                }
            }

            // Scrolling up (positive y) shrinks the orthographic size, which zooms in. For
            // example, size 8 with y = 1 becomes 6, clamped to SizeMin..SizeMax.
            CameraComponent.orthographicSize = Mathf.Clamp(CameraComponent.orthographicSize - 2.0f * Input.mouseScrollDelta.y, SizeMin, SizeMax);
            TryUpdateMapVisualSize();
            return;
        }

        if (Helper.CheckGroupPressed("KEYS_ZOOM_CLOSE"))
        {
            // Each frame the helper reports the group pressed, the size moves by a fixed 0.5 step,
            // clamped like the wheel.
            CameraComponent.orthographicSize = Mathf.Clamp(CameraComponent.orthographicSize - 0.5f, SizeMin, SizeMax);
            TryUpdateMapVisualSize();
            return;
        }

        if (Helper.CheckGroupPressed("KEYS_ZOOM_FAR"))
        {
            CameraComponent.orthographicSize = Mathf.Clamp(CameraComponent.orthographicSize + 0.5f, SizeMin, SizeMax);
            TryUpdateMapVisualSize();
            return;
        }

    }

    public void UpdateMaxZoom(float maxZoom)
    {
        SizeMax = maxZoom;
        // Re-clamping makes a lowered maximum pull the camera in at once: size 14 with a new
        // maximum of 10 becomes 10.
        CameraComponent.orthographicSize = Mathf.Clamp(CameraComponent.orthographicSize, SizeMin, SizeMax);
        TryUpdateMapVisualSize();
    }

    public void TryUpdateMapVisualSize()
    {
        CurrentHalfScreenSize = CameraComponent.ScreenToWorldPoint(Vector3.one);
        CurrentHalfScreenSize = transform.position - CurrentHalfScreenSize;

        //Обновляем размер визуального слоя
        float screenHeight = Camera.main.orthographicSize * 2.0f;
        float screenWidth = screenHeight * Camera.main.aspect;
        // Rounding up counts partly visible cells. For example, size 8 at aspect 16:9 gives a
        // height of 16 and a width of about 28.44, so the half height is 8 and the half width is
        // 15.
        int halfScreenHeight = Mathf.CeilToInt(screenHeight / 2);
        int halfScreenWidth = Mathf.CeilToInt(screenWidth / 2);

        Controller.Player.SetVisualSize(halfScreenWidth, halfScreenHeight);
    }
}
