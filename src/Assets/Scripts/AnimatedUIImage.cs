/*
 * Flips a UI Image through a sprite array at Fps frames per second. The Play methods show the
 * Image, enable this component and reset the frame. When the timer passes 1/Fps, Update shows
 * FrameIndex and then advances it, wrapping at the end. On the last frame it destroys the object
 * if DestroyOnEnd is set, or hides the Image and stops in one-shot mode.
 */
using UnityEngine;
using UnityEngine.UI;

public class AnimatedUIImage : MonoBehaviour
{
    public float Fps                = 30f;
    public bool FromRandomFrame     = false;
    public bool AutoPlay            = false;
    public bool PlayOneShotOnDemand = false;
    public bool DestroyOnEnd        = false;
    public Sprite[] frames;
    public int FrameIndex;
    
    private Image _img;
    public float _time = 0.0f;

    void Awake()
    {
        if (AutoPlay)
        {
            PlayLoop();
        }
        else
        {
            // Without AutoPlay, the Image starts hidden and Update does not run.
            Disable();
        }
    }

    public void SetSprites(Sprite[] sprites)
    {
        frames = sprites;
    }

    public  void Disable()
    {
        _img = GetComponent<Image>();
        enabled = false;
        _img.enabled = false;
    }

    public void PlayLoop(bool reset = true)
    {
        _img = GetComponent<Image>();

        PlayOneShotOnDemand = false;

        // With reset false, only the one-shot flag is cleared; frame, timer and visibility are
        // untouched.
        if(reset)
            ResetAndRun();
    }
    public void PlayLoop(Vector2 pos)
    {
        _img                                    = GetComponent<Image>();
        _img.rectTransform.position             = pos;
        PlayLoop();
    }

    /// <summary>
    /// Invokes PlayOnce after pauseTime seconds
    /// </summary>
    /// <param name="pauseTime"></param>
    public void PlayOnce(float pauseTime)
    {
        Invoke("PlayOnce", pauseTime);
    }

    public void SetRandomFrame()
    {
        // Changes only the index; the sprite appears at Update's next frame change.
        FrameIndex = Logic.Random(0, frames.Length);
    }

    public void PlayOnce()
    {
        PlayOneShotOnDemand     = true;

        ResetAndRun();
    }

    public void PlayOnce(Vector2 pos)
    {
        _img                                    = GetComponent<Image>();
        _img.rectTransform.position             = pos;
        PlayOnce();
    }

    void ResetAndRun()
    {
        _img.enabled = true;
        enabled                 = true;

        FrameIndex              = FromRandomFrame ? Logic.Random(0, frames.Length) : 0;

        // Starting the timer above 1/Fps makes the immediate Update draw the start frame at once.
        _time                   = 1.0f + 1/Fps;

        Update();
    }

    public void SetFirstFrame()
    {
        FrameIndex      = 0;
        _img.sprite     = frames[FrameIndex];
    }

    public void SetFrame(int id = 0)
    {
        FrameIndex      = id;

        // An index past the end is stored but not drawn; Update skips drawing it and wraps it with
        // the modulo on its next step.
        if(frames.Length <= FrameIndex) return;

        _img.sprite     = frames[FrameIndex];
    }

    public void SetFrameTime(float time)
    {
        _time    = time;
    }

    void Update()
    {
        if(frames.Length == 0)
        {
            return;
        }

        _time               += Time.deltaTime;
        if(_time > 1/Fps)
        {
            _time                   = 0.0f;

            // Draws the current index first and then advances it, so each frame stays for one
            // interval.
            if(FrameIndex < frames.Length)
            {
                _img.sprite         = frames[FrameIndex];
            }

            // One-shot end: the last frame is drawn, then the Image is hidden and Update stops,
            // while FrameIndex still wraps to 0.
            if(FrameIndex == frames.Length-1)
            {
                if(DestroyOnEnd)
                {
                    Destroy(gameObject);
                    return;
                }

                if(PlayOneShotOnDemand)
                {
                    _img.enabled = false;
                    enabled = false;
                }
            }

            FrameIndex          = (FrameIndex + 1) % frames.Length;
        }
    }
}
