/*
 * Names the two fixed column kinds: UniqueID and ElementID.
 */
using System.Collections.Concurrent;

namespace AlnoRex.Utils.Enums
{
    public enum FixedColumnTypes
    {
        UniqueID,
        ElementID
    }
}
