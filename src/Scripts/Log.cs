/// <summary>
/// Logs to the Unity console and runs string.Format only when arguments are given, so a message
/// without them keeps its braces.
/// </summary>
public static class Log
{
    public static void Debug(string message, params object[] args)
    {
        UnityEngine.Debug.Log(args.Length == 0 ? message : string.Format(message, args));
    }
}
