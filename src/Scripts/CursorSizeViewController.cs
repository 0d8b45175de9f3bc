/*
 * Keeps a single persistent cursor image on screen that follows the mouse. Start registers the
 * first instance in Program.CursorView and keeps it across scene loads, while any later instance
 * destroys itself. ResetCursor hides the image unless BigCursor is set; otherwise it loads the
 * sprite for CursorType and scales it.
 */
using UnityEngine;
using UnityEngine.UI;

public class CursorSizeViewController : ActiveComponent
{
    #pragma warning disable CS0649
    [SceneBind("Cursor", true)]
    public Image CursorImage;
    #pragma warning restore CS0649


    void Start()
    {
        if (Program == null)
        {
            return;
        }
        if (Program.CursorView != null)
        {
            DestroyImmediate(gameObject);
            return;
        }
        Program.CursorView = this;
        DontDestroyOnLoad(gameObject);
        SceneBindContainer.BindObjects(this, transform);
        ResetCursor();
    }

    /// <summary>
    /// The position is refreshed in Update, LateUpdate and FixedUpdate alike.
    /// </summary>
    void Update()
    {
        if (CursorImage != null)
        {
            CursorImage.transform.position = Input.mousePosition;
        }
    }
    void LateUpdate()
    {
        if (CursorImage != null)
        {
            CursorImage.transform.position = Input.mousePosition;
        }
    }
    void FixedUpdate()
    {
        if (CursorImage != null)
        {
            CursorImage.transform.position = Input.mousePosition;
        }
    }


    public void ResetCursor()
    {
        if (!Model.GlobalData.BigCursor)
        {
            CursorImage.enabled = false;
            return;
        }
        CursorImage.enabled = true;
        CursorImage.sprite = Logic.GetSprite("Cursors/"+Model.GlobalData.CursorType+"_ICON");

        CursorImage.transform.localScale = Vector3.one * Model.GlobalData.CursorSize;
        // The scale is divided by the display-width ratio. For example, CursorSize 1 on a
        // 3960-pixel-wide display gives prop 2, so the scale becomes 0.5.
        float prop = Display.main.systemWidth / 1980f;

        CursorImage.transform.localScale /= prop;
    }
}
