using UnityEngine;

public class TURING_TREE_ViewController : BuildingViewController
{
    private Color c = Color.white;
    private float startFadeTimer;
    private float fadeTime;
    private bool useFade;

    public void StartFade()
    {
        startFadeTimer = Time.time;

        // The fade lasts 0.075 s and alpha rises linearly with elapsed time; 0.0375 s after start
        // gives alpha 0.5.
        fadeTime = 0.075f;
        useFade = true;
        c = Color.white;
        c.a = 0.0f;
    }

    public override void Clear()
    {
        base.Clear();

        enabled = true; // need in case of clear before fade completed
        
        // With useFade false, Update and LateUpdate leave the sprite colour alone until StartFade
        // runs again.
        useFade = false;
    }

    private void Update()
    {
        if (!useFade)
            return;

        if ((Time.time - startFadeTimer) > fadeTime)
        {
            enabled = false;
            // temp hack to fix the white fade bug
            _sprite.color = Color.white;
            useFade = false;
        }
        else
        {
            // Required due to, for example, On/Off toggle while fade in progress
            c.a = (Time.time - startFadeTimer) / fadeTime; 
            _sprite.color = c;
        }
    }

    /// <summary>
    /// Runs after every Update in the frame, so the fade colour is applied last.
    /// </summary>
    private void LateUpdate()
    {
        if (!useFade)
            return;

        // Required due to, for example, On/Off toggle while fade in progress
        if ((Time.time - startFadeTimer) > fadeTime)
        {
            enabled = false;
            // temp hack to fix the white fade bug
            _sprite.color = Color.white;
            useFade = false;
        }
        else
        {
            c.a = (Time.time - startFadeTimer) / fadeTime;
           _sprite.color = c;
        } 
    }
}
