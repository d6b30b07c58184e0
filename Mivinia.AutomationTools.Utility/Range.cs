namespace Mivinia.AutomationTools.Utility
{
    /// <summary>
    /// A range of values. Min and Max can be changed in place; ExcludeMin and ExcludeMax tell
    /// whether each bound belongs to the range.
    /// </summary>
    public class Range<T>
    {
        public Range(T min, T max, bool excludeMin, bool excludeMax)
        {
            Min = min;
            Max = max;
            ExcludeMin = excludeMin;
            ExcludeMax = excludeMax;
        }

        public T Min { get; set; }

        public T Max { get; set; }

        public bool ExcludeMin { get; }

        public bool ExcludeMax { get; }
    }
}
