namespace AlnoRex.App
{
    /// <summary>
    /// Names of the AlnoRex ribbon tab, panel and buttons, and the add-in version.
    /// </summary>
    public static class RibbonName
    {
        public const string VERSION = AlnoRexBuildInfo.Version;
        public const string TAB = AlnoRexBuildInfo.Product;
        public const string PANEL = "AlnoRex";
        public const string FLOW = "AlnoRexFlow";
        public const string DELIVER = "AlnoRexDeliver";
        public const string SILENCER = "AlnoRexSilencer";
    }
}
