/*
 * Sorts one check into Open, Stuck, Bounce or GiveUp from a time and two distances. The repeat
 * count is kept in the caller's bounces.
 */
namespace PenPosts
{
    internal static class BounceRules
    {
        internal const int Open = 0;
        internal const int Stuck = 1;
        internal const int Bounce = 2;
        internal const int GiveUp = 3;

        internal static int Look(float since, float fromTaken, float fromPut, ref int bounces, float within, float near, float far, int most)
        {
            if (since < 0f) return Open;
            if (since > within)
            {
                bounces = 0;
                return Stuck;
            }
            if (fromTaken > near || fromPut < far) return Open;
            // With most 3, two qualifying checks in a row return Bounce, and the third returns
            // GiveUp and resets the count to 0.
            if (++bounces < most) return Bounce;
            bounces = 0;
            return GiveUp;
        }
    }
}
