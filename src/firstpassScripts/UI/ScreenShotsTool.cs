using System;
using System.IO;
using UnityEngine;

namespace Unity.Tools
{
    // Saves what is on the screen as a PNG with a time-stamped name into a folder.
    public static class ScreenShotsTool
    {
        public static string Shot(string path)
        {
            Directory.CreateDirectory(path);

            Texture2D texture = ScreenCapture.CaptureScreenshotAsTexture();
            byte[] png = texture.EncodeToPNG();
            UnityEngine.Object.Destroy(texture);

            string file = Path.Combine(path, "Screenshot_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss-fff") + ".png");
            File.WriteAllBytes(file, png);
            return file;
        }
    }
}
