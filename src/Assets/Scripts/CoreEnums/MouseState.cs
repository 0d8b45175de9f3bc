/// <summary>
/// Two states, Left and Right, with default values 0 and 1.
/// </summary>
public enum MouseState
{
    Left, 
    Right,
}
