/*
 * Groups three integer counts and a floating-point length into one mutable value type.
 */
namespace VelreRel
{
    public struct AlignScore
    {
        public int Hits;
        public int Crossings;
        public int Clamped;
        public double Length;
    }
}
