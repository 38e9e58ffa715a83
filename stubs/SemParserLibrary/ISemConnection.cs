// Stand-in for the sensor maker's decoder SDK (SemParserLibrary), see the README: the byte link a SemDevice decodes.
namespace SemParserLibrary
{
    public interface ISemConnection
    {
        /// <summary>
        /// Waits a short while for data: returns the bytes copied, 0 when nothing came yet, -1 once
        /// the link is closed for good.
        /// </summary>
        int Read(byte[] buffer, int offset, int count);

        bool Send(string text);

        void Close();
    }
}
