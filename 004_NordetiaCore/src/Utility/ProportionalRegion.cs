/*
 * Mutable struct of four doubles, copied by value on assignment.
 */
namespace Nordetia.Core.Utility
{
    public struct ProportionalRegion
    {
        public double Cx;
        public double Cy;
        public double Width;
        public double Height;
    }
}
