namespace Nordetia.Core.Imaging.Metadata
{
    /// <summary>
    /// The rating stored in an image (xap:Rating): a number of stars, 0 to 5, or -1 for rejected.
    /// </summary>
    public class Rating
    {
        public Rating()
        {
        }

        public Rating(double value)
        {
            Value = value;
        }

        public double Value { get; set; }
    }
}
