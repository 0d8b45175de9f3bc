using UnityEngine;
using UnityEngine.UI;

// Fades the sprite (or UI graphic) on this object from DefaultColor to transparent over Lifetime
// seconds, then destroys the object (the player's footsteps).
public class ReduceOpacityAndDestroy : MonoBehaviour
{
    public Color DefaultColor = Color.white;
    public float Lifetime = 1f;

    private SpriteRenderer spriteRenderer;
    private Graphic graphic;
    private float passed;

    private void Update()
    {
        if (spriteRenderer == null && graphic == null)
        {
            spriteRenderer = GetComponent<SpriteRenderer>();
            graphic = GetComponent<Graphic>();
        }

        passed += Time.deltaTime;
        float left = Lifetime > 0f ? Mathf.Clamp01(1f - passed / Lifetime) : 0f;

        Color c = DefaultColor;
        c.a = DefaultColor.a * left;
        if (spriteRenderer != null)
        {
            spriteRenderer.color = c;
        }
        if (graphic != null)
        {
            graphic.color = c;
        }

        if (left <= 0f)
        {
            Destroy(gameObject);
        }
    }
}
