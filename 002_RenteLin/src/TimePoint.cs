/// <summary>
/// A point on the ECG sample clock; DrataDor keeps a queue of them for timing.
/// </summary>
internal struct TimePoint
{
}
