/*
 * Plain settings objects that describe an app for about-style UI: its identity, links, folders,
 * author and a list of third-party libraries. Each library's ToString gives a one-line notice
 * label. The app version can be read from the assembly's informational version attribute, with a
 * fixed string as the fallback.
 */
using System.Collections.Generic;
using System.Reflection;

namespace AlnoRex.RibbonButtons.Shared.Settings
{
    public sealed class ThirdPartyLibraryInfo
    {
        public string Name { get; set; }
        public string Version { get; set; }
        public string License { get; set; }
        public string WebsiteUrl { get; set; }

        /// <summary>
        /// Joins the parts and skips blank ones. Name "Lib", Version "X" and License "Y" give "Lib
        /// X - Y"; with no version the result is "Lib - Y"; a null name becomes empty.
        /// </summary>
        public override string ToString()
        {
            var versionPart = string.IsNullOrWhiteSpace(Version) ? string.Empty : " " + Version;
            var licensePart = string.IsNullOrWhiteSpace(License) ? string.Empty : " - " + License;
            return (Name ?? string.Empty) + versionPart + licensePart;
        }
    }

    public sealed class AppUiInfo
    {
        public string AppId { get; set; }
        public string AppName { get; set; }
        public string AppDisplayName { get; set; }
        public string AppDescription { get; set; }
        public string Version { get; set; }
        public string Build { get; set; }
        public string IconPath { get; set; }
        public string WebsiteUrl { get; set; }
        public string SupportUrl { get; set; }
        public string LogsFolder { get; set; }
        public string AppDataFolder { get; set; }
        public string Author { get; set; }

        /// <summary>
        /// Reads the attribute from the assembly that contains this class, not from the caller's
        /// assembly. It returns the literal below only when the attribute is missing or blank.
        /// </summary>
        public static string ResolveInformationalVersion()
        {
            var attr = Assembly.GetExecutingAssembly()
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>();
            if (!string.IsNullOrWhiteSpace(attr?.InformationalVersion))
                return attr.InformationalVersion;

            // Last-resort fallback (still not hardcoded localized text)
            return "1.6.2";
        }
        public string ThirdPartyNoticesFileName { get; set; } = "THIRD_PARTY_NOTICES.md";
        public List<ThirdPartyLibraryInfo> ThirdPartyLibraries { get; set; } = new List<ThirdPartyLibraryInfo>();
    }
}
