namespace SequencingFiles
{
    /// <summary>
    /// A stretch of one sequence from Start to End. The holder of the interval knows the sequence
    /// and whether the ends are inclusive; callers adjust Start and End in place.
    /// </summary>
    public class GenomicInterval
    {
        public int Start;
        public int End;

        public GenomicInterval(int start, int end)
        {
            Start = start;
            End = end;
        }
    }

    /// <summary>
    /// When two intervals count as overlapping: sharing any position, having the same ends, or
    /// sharing at least a given fraction of each.
    /// </summary>
    public enum OverlapBehavior
    {
        Any,
        Perfect,
        CustomPercent
    }
}
