/*
 * Holds two values in a generic pair that cannot be changed after construction. Equality compares
 * string components without regard to case, and the hash code is built the same way, so pairs that
 * are equal land in the same bucket of a dictionary or set.
 */
using System;

namespace Tordalor.Utils
{
    public class Pair<FirstType, SecondType> : IEquatable<Pair<FirstType, SecondType>>
    {
        public FirstType First { get; private set; }
        public SecondType Second { get; private set; }

        public Pair(FirstType firstItem, SecondType secondItem)
        {
            First = firstItem;
            Second = secondItem;
        }

        public bool Equals(Pair<FirstType, SecondType> other)
        {
            bool firstResult = false;
            bool secondResult = false;

            if (other != null)
            {
                // The runtime type of the other pair's component picks the comparison. Strings use
                // ordinal case-insensitive matching, so ("Key", 1) equals ("KEY", 1), while other
                // values use their own Equals.
                if (other.First is string)
                {
                    string otherFirstString = (string)(object)other.First;
                    firstResult = otherFirstString.Equals((object)this.First as string, StringComparison.OrdinalIgnoreCase);
                }
                else
                {
                    firstResult = other.First != null && other.First.Equals(this.First);
                }

                if (other.Second is string)
                {
                    string otherSecondString = (string)(object)other.Second;
                    secondResult = otherSecondString.Equals((object)this.Second as string, StringComparison.OrdinalIgnoreCase);
                }
                else
                {
                    secondResult = other.Second != null && other.Second.Equals(this.Second);
                }
            }

            return firstResult && secondResult;
        }

        /// <summary>
        /// An object of any other type casts to null and compares unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            return this.Equals(obj as Pair<FirstType, SecondType>);
        }

        public override int GetHashCode()
        {
            // The first component's hash is multiplied by 31 and the second's is added, so the
            // pair (2, 5) gives 2 * 31 + 5 = 67. unchecked lets large products wrap around instead
            // of throwing.
            return unchecked(ComponentHash(First) * 31 + ComponentHash(Second));
        }

        private static int ComponentHash(object value)
        {
            if (value == null)
            {
                return 0;
            }
            string text = value as string;
            // Strings are hashed through StringComparer.OrdinalIgnoreCase to match the
            // case-insensitive Equals.
            return text != null ? StringComparer.OrdinalIgnoreCase.GetHashCode(text) : value.GetHashCode();
        }

    }
}
