/// <summary>
/// Three sound categories, UI, MUSIC and ENVIRONMENT, valued 0 to 2.
/// </summary>
public enum SoundGroup
{
    UI, MUSIC, ENVIRONMENT
}
