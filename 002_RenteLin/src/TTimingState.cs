/// <summary>
/// DrataDor's timing state between the host clock and the sensor's session clock.
/// </summary>
internal struct TTimingState
{
}
