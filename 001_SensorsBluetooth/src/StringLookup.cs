namespace Sensors.Bluetooth
{
    /// <summary>
    /// Looks up the program's hidden strings by key. The strings are not held here, so the key
    /// itself is the text.
    /// </summary>
    internal static class StringLookup
    {
        public static string fo(int key)
        {
            return key.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
