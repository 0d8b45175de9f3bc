/// <summary>
/// Holds a single string, LayerOrder, which starts empty rather than null.
/// </summary>
public class AnimationDirection
{
    public string LayerOrder = string.Empty;
}
