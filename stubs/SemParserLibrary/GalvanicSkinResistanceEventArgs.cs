// Stand-in for the sensor maker's decoder SDK (SemParserLibrary), see the README: one GSR reading.
namespace SemParserLibrary
{
    public class GalvanicSkinResistanceEventArgs : System.EventArgs
    {
        public double Reading100MicroSiemens { get; set; }
        public System.DateTime SessionTime { get; set; }
    }
}
