using System.Runtime.InteropServices;
using UnityEngine;

public static class MonitorUtils
{
    public static Vector2 WorldToMonitorPoint(Vector3Int cell, Camera camera)
    {
        // The cursor is moved with the Windows API (MapController.SetCursorPos): elsewhere there is no monitor point.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return new Vector2(-1, -1);
        Vector3 screen = camera.WorldToScreenPoint(Logic.GetWorldPosition(cell));
        if (screen.x < 0 || screen.y < 0 || screen.x > Screen.width || screen.y > Screen.height)
            return new Vector2(-1, -1);
        return new Vector2(screen.x, Screen.height - screen.y);
    }
}
