/*
 * The alpha of a UI Graphic, a SpriteRenderer, or both on the same object, swings between MinAlpha
 * and MaxAlpha, leaving the colour's RGB untouched.
 */
using UnityEngine;
using UnityEngine.UI;

// While enabled, makes the graphic on this object pulse: its alpha follows a sine wave.
public class OpacitySin : MonoBehaviour
{
    public float Speed = 3f;
    public float MinAlpha = 0.3f;
    public float MaxAlpha = 1f;

    private Graphic graphic;
    private SpriteRenderer spriteRenderer;
    private float phase;

    private void Awake()
    {
        graphic = GetComponent<Graphic>();
        spriteRenderer = GetComponent<SpriteRenderer>();
    }

    private void OnEnable()
    {
        // Each enable restarts at sin 0 = 0, the midpoint of the range: with the defaults, alpha
        // 0.65.
        phase = 0f;
    }

    private void Update()
    {
        phase += Time.deltaTime * Speed;
        // The sine is mapped from [-1, 1] to [0, 1]; at Speed 3 a full cycle takes 2π/3 ≈ 2.1 s.
        float alpha = Mathf.Lerp(MinAlpha, MaxAlpha, (Mathf.Sin(phase) + 1f) / 2f);

        if (graphic != null)
        {
            Color c = graphic.color;
            c.a = alpha;
            graphic.color = c;
        }
        if (spriteRenderer != null)
        {
            Color c = spriteRenderer.color;
            c.a = alpha;
            spriteRenderer.color = c;
        }
    }
}
