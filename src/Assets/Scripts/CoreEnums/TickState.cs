/// <summary>
/// Three states, StartTick, Tick and EndTick, valued 0 to 2.
/// </summary>
public enum TickState
{
    StartTick,
    Tick,
    EndTick,
}
