/*
 * Compile-time product constants; Version is the build version that update checks compare against
 * server releases.
 */
namespace AlnoRex
{
    internal static class AlnoRexBuildInfo
    {
        public const string Version = "1.4.0";
        public const string Author = "Jan Novak | Torvirel";
        public const string Product = "AlnoRex";
    }
}
