// Stand-in for the sensor maker's decoder SDK (SemParserLibrary), see the README: reads a recorded
// SEM file as a connection that closes at the end of the file.
namespace SemParserLibrary
{
    public sealed class SemFileConnection : ISemConnection
    {
        private readonly System.IO.FileStream file;

        public SemFileConnection(string path)
        {
            this.file = System.IO.File.OpenRead(path);
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            int read = this.file.Read(buffer, offset, count);
            return read == 0 ? -1 : read;
        }

        public bool Send(string text)
        {
            return false;
        }

        public void Close()
        {
            this.file.Dispose();
        }
    }
}
