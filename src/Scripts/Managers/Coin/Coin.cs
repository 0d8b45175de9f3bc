/*
 * Shows a sprite or UI image, with optional child text, as a pickup that appears after a delay,
 * drifts from its start position by Target and fades out. Start picks the renderer, hides it and
 * records InitialPos. Update counts time, reveals the visual once Delay has passed, then moves and
 * fades it over LifeTime and destroys the object. SetDelayCounter scales BasicDelay to set Delay.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class Coin : MonoBehaviour
{
    public float BasicDelay = 0.5f;
    public float LifeTime = 1f;
    public bool DynamicScale = true;
    public float Delay;
    public Vector3 Target;

    private float _time;
    private SpriteRenderer _sprite;
    private Image img;
    private TMP_Text text;

    public Vector3 InitialPos;

    public void SetDelayCounter(float cou)
    {
        // Delay is BasicDelay times the counter; for example, BasicDelay 0.5 and cou 3 give 1.5
        // seconds before the coin appears.
        Delay = BasicDelay * cou;
    }

    private void Start()
    {
        _sprite = GetComponent<SpriteRenderer>();
        img = GetComponent<Image>();

        if (_sprite == null)
        {
            _sprite = gameObject.GetComponentInChildren<SpriteRenderer>();
        }

        if (_sprite == null)
        {
            if (img == null)
            {
                // With neither a SpriteRenderer (own or child) nor an Image, there is nothing to
                // show, so the object is removed at once.
                DestroyImmediate(gameObject);
                return;
            }
        }
        
        text = GetComponentInChildren<TMP_Text>();

        // The visual starts hidden and is revealed in Update once Delay has elapsed.
        if(_sprite!=null)
            _sprite.enabled = false;
        else
            img.enabled = false;

        if (text != null)
        {
            text.enabled = false;
            if (DynamicScale && _sprite != null)
            {
                // Text is scaled against a 64-pixel-wide sprite; for example, a 32-pixel sprite
                // gives 64/32 = 2, halving the text scale.
                text.transform.localScale /= 64f / _sprite.sprite.rect.width;
            }
        }
        InitialPos = transform.position;
    }

    private void Update()
    {
        _time += Time.deltaTime;

        if (_sprite != null)
        {
            if (!_sprite.enabled)
            {
                if (_time > Delay)
                {
                    _sprite.enabled = true;
                    if (text != null)
                    {
                        text.enabled = true;
                    }
                    // The timer restarts so that LifeTime counts from the moment the coin appears,
                    // not from its creation.
                    _time = 0;
                }
                return;
            }


            // val runs from 0 to 1 over LifeTime; for example, with LifeTime 1 and _time 0.5, the
            // coin is halfway to Target and its alpha is 0.5.
            var val = _time / LifeTime;
            transform.position = Vector3.Lerp(InitialPos, InitialPos + Target, val);

            Color color = _sprite.color;
            color.a = 1f - val;
            _sprite.color = color;

            if (text != null)
            {
                color = text.color;
                color.a = 1f - val;
                text.color = color;
            }
        }
        else
        {
            if (!img.enabled)
            {
                if (_time > Delay)
                {
                    img.enabled = true;
                    if (text != null)
                    {
                        text.enabled = true;
                    }
                    _time = 0;
                }
                return;
            }


            var val = _time / LifeTime;
            transform.position = Vector3.Lerp(InitialPos, InitialPos + Target, val);

            Color color = img.color;
            color.a = 1f - val;
            img.color = color;

            if (text != null)
            {
                color = text.color;
                color.a = 1f - val;
                text.color = color;
            }
        }

        // This check is reached only after the visual is shown, so the object is destroyed once
        // LifeTime has passed since it appeared.
        if (_time > LifeTime)
            Destroy(gameObject);
    }
}
