namespace Nordetia.Core.Models
{
    /// <summary>
    /// Container for exporting Jalrolia JSON files
    /// </summary>
    public struct JalroliaPersonData
    {
        public string Name;
        /// <summary>
        /// Plain doubles. This struct enforces no unit or range on the region values.
        /// </summary>
        public double X;
        public double Y;
        public double W;
        public double H;
    }
}
