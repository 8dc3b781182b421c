/*
 * Holds a pair of integer bounds, lo and hi; the parameterless constructor sets both to zero.
 */
namespace CALTADEX.ImageLib
{
    public class range_t
    {
        public range_t() : this(0, 0)
        { }
        public range_t(int lo, int hi)
        {
            this.lo = lo;
            this.hi = hi;
        }

        public int lo { get; set; }
        public int hi { get; set; }
    }
}
