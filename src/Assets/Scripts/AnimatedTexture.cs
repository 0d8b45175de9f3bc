using UnityEngine;

/// <summary>
/// Shader-based texture animation.
/// Set frames and fps values in the inspector.
/// </summary>
public class AnimatedTexture : MonoBehaviour
{
  
  public Texture2D[] frames;  
  public float fps = 30f;


  
  private int             frameIndex;
  private MeshRenderer    rendererMy;
  
  void Start()
  {
    rendererMy = GetComponent<MeshRenderer>();
    
    NextFrame();
    // The first frame is applied here in Start, and later frames follow every 1/fps seconds.
    InvokeRepeating("NextFrame", 1/fps, 1/fps);
  }


  /// <summary>
  /// Animates the material.
  /// </summary>
  void NextFrame()
  {
    // This changes the shared material, so every renderer using that material animates too. frames
    // must hold at least one texture.
    rendererMy.sharedMaterial.SetTexture("_MainTex", frames[frameIndex]);
    frameIndex = (frameIndex + 1) % frames.Length;
  }

}
