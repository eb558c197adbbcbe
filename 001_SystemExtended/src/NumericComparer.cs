/*
 * Compares two values as Int32 numbers parsed from their ToString text, so "10" follows "9". Text
 * that does not parse sorts before numbers and ties with other such text.
 */
using System;
using System.Collections;

namespace System.Extended
{
    public class NumericComparer : IComparer
    {
        public int Compare(object x, object y)
        {
            int dx;
            int dy;
            if (!Int32.TryParse(x.ToString(), out dx)) {
                return Int32.TryParse(y.ToString(), out dy) ? -1 : 0;
            }
            if (!Int32.TryParse(y.ToString(), out dy)) {
                return 1;
            }
            return dx.CompareTo(dy);
        }
    }
}
