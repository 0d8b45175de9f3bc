/// <summary>
/// An empty subclass of BaseKeyData that adds no members of its own.
/// </summary>
public class CharacterAnimation : BaseKeyData
{
}
