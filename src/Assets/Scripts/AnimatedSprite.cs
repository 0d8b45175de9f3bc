/*
 * Flips a SpriteRenderer through an array of sprites and scales it to a building's width, height
 * and angle. SetSprites, SetFps and SetFullCycleTime fill frames and derive the timing fields. The
 * Play methods set playing, speed, the start frame and the one-shot flags, then call Update once
 * straight away. Update then runs each Unity frame: it either steps FrameIndex by speed or, in
 * one-shot mode, derives it from the time since the one-shot began, and at the ends of a pass it
 * stops, reverses or destroys the object. Nothing advances while ActiveComponent.Model is null, or
 * while it is paused and IgnorePause is off, and in editor mode SetFps, SetFullCycleTime and
 * PlayLoop stop playback.
 */
using System.Linq;
using UnityEngine;

public class AnimatedSprite : MonoBehaviour
{
    public float fps               = 30f;
    public bool  IgnorePause       = false;
    public bool  FromRandomFrame   = false;
    public bool  AutoPlay          = false;
    public bool  PlayOneShotOnDemand = false;
    public bool  DestroyOnEnd      = false;
    public Sprite[] frames;
    public int FrameIndex;

    public int buildingWidth  = -1;
    public int buildingHeight = -1;
    public int angle          = 0;

    public SpriteRenderer Img;

    /// <summary>
    /// Seconds per frame; both setters derive it as fullCycleTime / frames.Length, which equals 1 /
    /// fps. Update changes the frame only once _time exceeds it.
    /// </summary>
    float oneFrameTime      = -1.0f;
    /// <summary>
    /// Duration of one pass over all frames in seconds. SetSprites keeps it when the frame count
    /// changes, so fps is recalculated: with 1 s and 20 new frames, fps becomes 20.
    /// </summary>
    float fullCycleTime     = 1.0f;
    Vector3 defaultScale    = Vector3.one;
    /// <summary>
    /// Step direction, 1 forward or -1 backward; the one-shot end checks in Update test its sign.
    /// </summary>
    int     speed           = 1;
    Vector3 lastScale       = Vector3.zero;
    int     lastWidth       = -1;
    int     lastHeight      = -1;
    string  lastScaledSpriteName = string.Empty;
    /// <summary>
    /// Set from SetSprites' ignoreScale; when false, Update skips SetScale after changing frames.
    /// </summary>
    bool    useScale        = true;
    /// <summary>
    /// Time.time when the current one-shot began; Update derives one-shot frames from the time
    /// elapsed since then.
    /// </summary>
    float   playOnceTimeStart = -1;
    /// <summary>
    /// Time accumulated since the last frame change.
    /// </summary>
    float   _time;

    public bool playing;
    public bool DivideByParentScale = false;
    /// <summary>
    /// Set by PlayOnceBackward while a forward one-shot is under way; Update then starts the
    /// backward run from the forward run's last frame instead of stopping.
    /// </summary>
    public bool waitForBackwards    = false;

    /// <summary> Smoothly set animation fps value </summary>
    public void SetFps(int fps)
    {
        if (ActiveComponent.Model == null)
        {
            return;
        }

        this.fps           = fps;
        // Example: 10 frames at 30 fps give a cycle of 0.333 s and 0.0333 s per frame.
        fullCycleTime      = (float)frames.Length/fps;
        oneFrameTime       = fullCycleTime/frames.Length;

        if (ActiveComponent.Model.IsEditor)
        {
            Stop();
        }
    }

    public void SetFullCycleTime(float fullCycleTime)
    {
        if (ActiveComponent.Model == null)
        {
            return;
        }
        // The inverse of SetFps: 10 frames over 0.5 s give 20 fps and 0.05 s per frame.
        fps            = frames.Length/fullCycleTime;
        this.fullCycleTime = fullCycleTime;
        oneFrameTime       = fullCycleTime/frames.Length;

        if (ActiveComponent.Model.IsEditor)
        {
            Stop();
        }
    }

    public void Clear()
    {
        // With the size back at -1, SetScale does nothing until SetSprites supplies a new size.
        buildingWidth   = -1;
        buildingHeight  = -1;
        lastWidth       = -1;
        lastHeight      = -1;
        lastScaledSpriteName = string.Empty;
    }

    void SetScale()
    {
        // Scaling needs a positive size and a sprite; otherwise the current scale is kept.
        if(buildingWidth <= 0 || buildingHeight <= 0) return;
        if(Img.sprite == null) return;

        int frameWidth  = (int)Img.sprite.rect.width;
        int frameHeight = (int)Img.sprite.rect.height;

        float magic = 64;

        // Even angles keep the width on x, and odd angles swap the building's width and height.
        // Example: a 128-pixel-wide frame with a width of 2 gets an x scale of 64/128*2 = 1.
        if (angle % 2 == 0)
        {
            Img.transform.localScale = new Vector3(magic/frameWidth*buildingWidth, magic/frameHeight*buildingHeight, 1);
        }
        else
        {
            Img.transform.localScale = new Vector3(magic/frameWidth*buildingHeight, magic/frameHeight*buildingWidth, 1);
        }
        
        if (DivideByParentScale)
        {
            // Divides all three axes by the parent's x scale alone, so this needs a parent
            // transform.
            Img.transform.localScale /= transform.parent.localScale.x;
        }

        // Records the size, scale and sprite name this scale was computed for.
        lastWidth  = buildingWidth;
        lastHeight = buildingHeight;
        lastScale  = Img.transform.localScale;
        lastScaledSpriteName = Img.sprite.name;
    }

    public void SetSprites(Sprite[] sprites, int buildingWidth, int buildingHeight, int angle = 0, bool force = false, bool ignoreScale = false)
    {
        // Without force, an array whose first sprite is null is ignored. So is one whose first
        // sprite has the same name as the current first frame, which leaves timing, size and scale
        // unchanged.
        if (!force)
        {
            if (sprites != null && sprites.Length != 0 && sprites[0] == null)
            {
                return;
            }
            if (frames != null && sprites != null && frames.Length != 0 && sprites.Length != 0 
                && frames[0] != null   && frames[0].name == sprites[0].name)
            {
                return;
            }
        }

        // Stored before the empty check, so a null or empty array still changes useScale and
        // clears frames while keeping the old size and angle.
        useScale = !ignoreScale;
        
        frames = sprites;
        if (frames == null || frames.Length == 0)
        {
            return;
        }

        this.angle = angle;
        this.buildingWidth  = buildingWidth;
        this.buildingHeight = buildingHeight;

        // Reapplies the current cycle length to the new frame count, recomputing fps and
        // oneFrameTime.
        SetFullCycleTime(fullCycleTime);
        if (Img != null)
        {
            Img.sprite = frames[0];

            if (!ignoreScale)
            {
                SetScale();
            }
        }
    }

    void Awake()
    {
        // If frames is null, Awake returns here and neither plays nor disables the component.
        Img = GetComponent<SpriteRenderer>();
        if (frames == null)
        {
            return;
        }

        // Derives the cycle from the inspector fps; for example, 12 frames at 30 fps give 0.4 s.
        SetFullCycleTime(frames.Length > 0 ? frames.Length / fps : fullCycleTime);
        if (frames.Length == 0)
        {
            if (Img.sprite != null)
            {
                SetScale();
            }
        }
        else
        {
            // Swaps and rescales only when the renderer is not already showing the first frame.
            if (Img.sprite != frames[0])
            {
                Img.sprite     = frames[0];
                SetScale();
            }
        }

        if (AutoPlay)
        {
            PlayLoop();
        }
        else
        {
            Disable();
        }
    }

    public void Disable()
    {
        Img      = GetComponent<SpriteRenderer>();
        // Turning the component off stops Update; playing and the renderer are left as they are.
        enabled  = false;
    }

    public void PlayLoop()
    {
        if (ActiveComponent.Model == null)
        {
            return;
        }

        if (ActiveComponent.Model.IsEditor)
        {
            Stop();
            return;
        }

        // An animation that is already playing, including a one-shot, is neither restarted nor
        // turned into a loop.
        if (playing)
        {
            return;
        }

        speed   = 1;
        enabled = true;
        
        if (Img == null)
        {
            Img = GetComponent<SpriteRenderer>();
        }

        Img.enabled             = true;

        // Clearing the one-shot flag makes Update wrap at the end instead of stopping.
        PlayOneShotOnDemand     = false;

        ResetAndRun();
    }

    public void PlayLoop(Vector2 pos)
    {
        if (Img == null)
        {
            Img = GetComponent<SpriteRenderer>();
        }

        // Moves the renderer's transform before starting.
        Img.transform.position = pos;

        PlayLoop();
    }

    /// <summary>
    /// Starts playing and invokes PlayOnce after pauseTime seconds
    /// </summary>
    /// <param name="pauseTime"></param>
    public void PlayOnce(float pauseTime)
    {
        // Setting playing here lets Update keep stepping with the current speed and mode while the
        // delayed call waits.
        playing = true;
        enabled = true;

        Invoke("PlayOnce", pauseTime);
    }

    public void PlayBackward()
    {
        playing = true;
        enabled = true;

        // Continues from the current frame and time; in stepping mode the modulo in Update wraps
        // frame 0 to the last frame.
        speed   = -1;
    }

    public void SetRandomFrame()
    {
        FrameIndex      = Logic.Random(0, frames.Length);
        Img.sprite      = frames[FrameIndex];
        Img.enabled     = true;

        SetScale();
    }

    public void SetLastFrame()
    {
        // Both frame setters need at least one frame, and they leave playing and renderer
        // visibility unchanged.
        FrameIndex      = frames.Length - 1;
        Img.sprite      = frames[FrameIndex];

        SetScale();
    }

    public void SetFirstFrame()
    {
        FrameIndex      = 0;
        Img.sprite      = frames[FrameIndex];

        SetScale();
    }

    public void PlayOnce(bool disableAfterAnim = true)
    {
        speed                   = 1;
        FrameIndex              = 0;
        Img.sprite              = frames[0];
        // When true, Update picks frames from elapsed time and stops on the last frame, leaving it
        // shown. When false, the run loops unless DestroyOnEnd is set.
        PlayOneShotOnDemand     = disableAfterAnim;
        playOnceTimeStart       = Time.time;
        
        // Cleared so that ResetAndRun starts at frame 0.
        FromRandomFrame         = false;
        Img.enabled             = true;

        ResetAndRun();
    }

    public void PlayOnceBackward(bool disableAfterAnim = true, bool force = false)
    {
        // A forward one-shot that is running, or has ended, still has speed 1, so the backward run
        // is deferred. Update starts it, forced, once the forward run sits on its last frame.
        if(!force && PlayOneShotOnDemand && disableAfterAnim && speed > 0)
        {
            waitForBackwards    = true;
            playing             = true;
            
            return;
        }

        speed                   = -1;
        FrameIndex              = frames.Length-1;
        Img.sprite              = frames[frames.Length-1];
        PlayOneShotOnDemand     = disableAfterAnim;
        playOnceTimeStart       = Time.time;

        FromRandomFrame         = false;
        Img.enabled             = true;
        playing                 = true;

        // The renderer is shown only when the grandparent is the buildings root of the current
        // depth; objects without a grandparent stay visible.
        if(transform.parent != null && transform.parent.parent != null)
        {
            if(transform.parent.parent ==
                ActiveComponent.Controller.MapController.
                BuildingsRoots[ActiveComponent.Model.CurrentData.CurDepth])
            {
                Img.enabled     = true;
            }
            else
            {
                Img.enabled     = false;
            }
        }
        enabled                 = true;

        // Update runs once immediately, but it only steps if Time.deltaTime already exceeds
        // oneFrameTime.
        _time                   = 0.0f;

        Update();
    }

    public void PlayOnce(Vector2 pos)
    {
        Img = GetComponent<SpriteRenderer>();
        Img.transform.position  = pos;

        PlayOnce();
    }

    void ResetAndRun()
    {
        playing                 = true;
        Img.enabled             = true;

        if(transform.parent != null && transform.parent.parent != null)
        {
            if(transform.parent.parent ==
                ActiveComponent.Controller.MapController.BuildingsRoots[ActiveComponent.Model.CurrentData.CurDepth])
            {
                Img.enabled = true;
            }
            else
            {
                Img.enabled = false;
            }
        }

        enabled                 = true;

        // The start index is not drawn here; Update's first step shows the frame after it.
        FrameIndex              = FromRandomFrame ? Logic.Random(0, frames.Length) : 0;

        _time                   = 0.0f;

        Update();
    }

    public void Stop()
    {
        if(!playing)
            return;

        // Only clears playing: the component stays enabled and the current frame stays on screen.
        playing                 = false;
    }

    void Update()
    {
        if(frames == null)
        {
            return;
        }

        if(frames.Length == 0)
        {
            return;
        }
        if (ActiveComponent.Model == null)
        {
            return;
        }

        // While paused without IgnorePause, _time does not accumulate.
        if (ActiveComponent.Model.Paused && !IgnorePause)
        {
            return;
        }

        if (playing)
        {
            
            _time               += Time.deltaTime;
            // At most one frame changes per Update, because _time is reset to zero rather than
            // reduced by oneFrameTime, so leftover time is dropped.
            if(_time > oneFrameTime)
            {
                // playeronce
                if((DestroyOnEnd || PlayOneShotOnDemand))
                {
                    // The end is detected on the tick after the last frame was shown, before any
                    // further step.
                    if(FrameIndex == frames.Length-1 && speed > 0)
                    {
                        if (DestroyOnEnd)
                        {
                            // DestroyOnEnd removes the GameObject at the end of a single pass in
                            // either direction.
                            Destroy(gameObject);
                            return;
                        }

                        _time           = 0.0f;
                        if(waitForBackwards)
                        {
                            waitForBackwards = false;
                            PlayOnceBackward(true, true);
                            return;
                        }
                        
                        // Stops on the last frame with the component still enabled, so a later
                        // PlayOnceBackward can resume from here.
                        playing         = false;

                        if(useScale)
                        {
                            SetScale();
                        }

                        return;
                    }
                    if(FrameIndex == 0 && speed < 0)
                    {
                        if (DestroyOnEnd)
                        {
                            Destroy(gameObject);
                            return;
                        }

                        playing     = false;
                        if(useScale)
                        {
                            SetScale();
                        }

                        _time       = 0.0f;

                        return;
                    }
                }
 
                // Stepping mode moves one frame in the direction of speed.
                int i               = FrameIndex + speed;

                if(PlayOneShotOnDemand)
                {
                    // One-shot mode picks the frame from elapsed time instead. Example: with 10
                    // frames, a 1 s cycle and 0.33 s elapsed, the index is round(3.3) = 3, clamped
                    // to at most 9; backward, it becomes 10 - 1 - 3 = 6.
                    i               = Mathf.RoundToInt(frames.Length * (Time.time - playOnceTimeStart) / fullCycleTime);
                    i               = Mathf.Min(frames.Length-1, i);
                    if(speed < 0)
                    {
                        i           = frames.Length - 1 - i;
                    }
                }

                _time               = 0.0f;
                // Adding frames.Length wraps -1 to the last index, for example 9 of 10.
                FrameIndex          = (i + frames.Length) % frames.Length;
                Img.sprite          = frames[FrameIndex];
                if(useScale)
                {
                    SetScale();
                }
            }
        }
    }
}
