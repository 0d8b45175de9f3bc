/*
 * Draws full-screen colour overlays after a camera renders: a fixed one that stays until removed,
 * and a timed fade that rises and falls. Play runs as a coroutine that moves the fade's alpha each
 * frame. OnPostRender draws the active overlays with the fixed one first, so the fade lies on top.
 * Both materials are loaded once from Resources and shared by every instance.
 */
using System.Collections;
using UnityEngine;

namespace Unity.Utils
{
    public class ScreenEffect : MonoBehaviour
    {
        protected Color _fadeColor = new Color(0f, 0f, 0f, 0f);
        private static Material _fadeMaterial;
        private static Material FadeMaterial
        {
            get
            {
                if (_fadeMaterial == null)
                    _fadeMaterial = Resources.Load("ScreenEffect") as Material;

                return _fadeMaterial;
            }
        }

        private static Material _fixedMaterial;
        private static Material FixedMaterial
        {
            get
            {
                if (_fixedMaterial == null)
                    _fixedMaterial = Resources.Load("ScreenEffectFixed") as Material;

                return _fixedMaterial;
            }
        }

        bool _isFixed;
        public bool IsFixed
        {
            get { return _isFixed; }
        }

        bool _isFading;
        bool _isShowing;

        void OnDestroy()
        {
            // The materials are shared assets, so their colour would otherwise keep the last tint
            // set by any instance.
            FadeMaterial.color = Color.white;
            FixedMaterial.color = Color.white;
        }

        public void RemoveFix()
        {
            _isFixed = false;
        }

        public void ShowAndFix(Color clr)
        {
            FixedMaterial.color = clr;
            _isFixed = true;
        }

        public IEnumerator Play(float fadeTime, Color clr)
        {
            // A second call during a fade only hands its colour, alpha included, to the running
            // fade and sends that fade back into its rising phase; the second call then returns at
            // once.
            if (_isFading)
            {
                _fadeColor = clr;
                _isShowing = true;
                yield break;
            }

            _fadeColor = clr;
            _fadeColor.a = 0f;
            FadeMaterial.color = _fadeColor;
            _isFading = true;
            _isShowing = true;
            // The first 20% of the time fades in and the rest fades out. With fadeTime 1, alpha
            // climbs at 5 per second for 0.2 s, then falls at 1.25 per second for 0.8 s. With
            // fadeTime 0 the step is infinite, so alpha jumps to 1 on one frame and back to 0 on
            // the next.
            float stime = fadeTime * 0.2f;
            float htime = fadeTime - stime;

            while (_isFading)
            {
                if (_isShowing)
                {
                    _fadeColor.a = Mathf.MoveTowards(_fadeColor.a, 1f, Time.deltaTime / stime);
                    if (_fadeColor.a == 1f)
                        _isShowing = false;
                }
                else
                {
                    _fadeColor.a = Mathf.MoveTowards(_fadeColor.a, 0f, Time.deltaTime / htime);
                    if (_fadeColor.a == 0f)
                        _isFading = false;
                }

                FadeMaterial.color = _fadeColor;

                yield return new WaitForEndOfFrame();
            }
        }

        void OnPostRender()
        {
            if (_isFixed)
            {
                FixedMaterial.SetPass(0);
                GL.PushMatrix();
                // LoadOrtho maps the viewport to 0..1, so this quad covers the whole screen.
                GL.LoadOrtho();
                GL.Begin(GL.QUADS);
                GL.TexCoord2(0, 1);
                GL.Vertex3(0, 1, -1);
                GL.TexCoord2(1, 1);
                GL.Vertex3(1, 1, -1);
                GL.TexCoord2(1, 0);
                GL.Vertex3(1, 0, -1);
                GL.TexCoord2(0, 0);
                GL.Vertex3(0, 0, -1);
                GL.End();
                GL.PopMatrix();
            }

            if (_isFading)
            {
                FadeMaterial.SetPass(0);
                GL.PushMatrix();
                GL.LoadOrtho();
                GL.Begin(GL.QUADS);
                GL.TexCoord2(0, 1);
                GL.Vertex3(0, 1, -1);
                GL.TexCoord2(1, 1);
                GL.Vertex3(1, 1, -1);
                GL.TexCoord2(1, 0);
                GL.Vertex3(1, 0, -1);
                GL.TexCoord2(0, 0);
                GL.Vertex3(0, 0, -1);
                GL.End();
                GL.PopMatrix();
            }
        }
    }
}
