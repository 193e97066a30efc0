using System;

namespace Measurement.Tolerance
{
    /// <summary>
    ///     Holds four stored values and compares candidate values against them with a relative tolerance.
    /// </summary>
    internal class FourValueTolerance
    {
        /// <summary>
        ///     The allowed deviation, relative to the stored value.
        /// </summary>
        private const double TolerancePercentage = 0.05;

        private int _valueA;

        private int _valueB;

        private int _valueC;

        private int _valueD;

        public int GetValueA()
        {
            return _valueA;
        }

        public void SetValueA(int value)
        {
            _valueA = value;
        }

        public int GetValueB()
        {
            return _valueB;
        }

        public void SetValueB(int value)
        {
            _valueB = value;
        }

        public int GetValueC()
        {
            return _valueC;
        }

        public void SetValueC(int value)
        {
            _valueC = value;
        }

        public int GetValueD()
        {
            return _valueD;
        }

        public void SetValueD(int value)
        {
            _valueD = value;
        }

        /// <summary>
        ///     Returns true when any of the given values deviates from its stored counterpart
        ///     by more than five percent of the stored value; otherwise false.
        /// </summary>
        public bool IsWithinTolerance(int valueA, int valueB, int valueC, int valueD)
        {
            // This returns true as soon as any pair is out of range. The remaining pairs are then
            // not checked.
            return ExceedsTolerance(GetValueA(), valueA)
                || ExceedsTolerance(GetValueB(), valueB)
                || ExceedsTolerance(GetValueC(), valueC)
                || ExceedsTolerance(GetValueD(), valueD);
        }

        private static bool ExceedsTolerance(int storedValue, int candidateValue)
        {
            // Equal values are never out of range. This also covers a stored value of zero.
            if (storedValue == candidateValue)
                return false;

            int difference = Math.Abs(storedValue - candidateValue);
            // The allowed difference is rounded to an integer, with midpoints going to even. For
            // example, stored 200 gives 10, so 209 is within range and 211 is not. Stored 10 gives
            // 0.5, which rounds to 0, so any difference at all is out of range.
            int allowedDifference = Convert.ToInt32(Math.Abs(storedValue * TolerancePercentage));
            return difference > allowedDifference;
        }
    }
}
