// Stand-in for the sensor maker's decoder SDK (SemParserLibrary), see the README: the sensor's operating modes.
namespace SemParserLibrary
{
    public enum SemOperatingModeType
    {
        EcgMode,
        AccelerometerMode,
        RespirationMode
    }
}
