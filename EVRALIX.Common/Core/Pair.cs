namespace EVRALIX.Common
{
    /// <summary>
    /// Two values kept together.
    /// </summary>
    public class Pair<TFirst, TSecond>
    {
        public Pair()
        {
        }

        public Pair(TFirst first, TSecond second)
        {
            First = first;
            Second = second;
        }

        public TFirst First { get; set; }

        public TSecond Second { get; set; }

        public override string ToString()
        {
            return string.Format("({0}, {1})", First, Second);
        }
    }
}
