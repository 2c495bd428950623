/*
 * Holds a fixed client version string as a compile-time constant.
 */
namespace AlnoRex.Licensing
{
    internal static class EvreNexClientVersion
    {
        public const string Value = "1.2.0";
    }
}
