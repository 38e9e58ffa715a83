// Stand-in for the sensor maker's decoder SDK (SemParserLibrary), see the README: where diagnostics text goes.
namespace SemParserLibrary
{
    public interface ISemCoreDecoderOutputLogging
    {
        void Log(string message);
    }
}
