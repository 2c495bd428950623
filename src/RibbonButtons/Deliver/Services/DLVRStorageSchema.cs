using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace AlnoRex.RibbonButtons.Deliver.Services
{
    /// <summary>
    /// Names and identifiers for the newer storage layout, with the older GUIDs kept only to locate
    /// data to migrate.
    /// </summary>
    internal static class DLVRStorageSchema
    {
        public const int CurrentDataVersion = 1;
        public const string ProjectSchemaName = "AlnoRexDeliverProjectSettings";
        public const string ScheduleSchemaName = "AlnoRex_DLVR_ScheduleSettings_v1";

        // Intentionally random GUIDs selected for new schemas without reusing any
        // legacy or public schema identifier.
        public static readonly Guid ProjectSchemaGuid = new Guid("44d36fde-f4f2-4ae3-9d80-cf74d66d32f4");
        public static readonly Guid ScheduleSchemaGuid = new Guid("99180d47-c92f-4f09-9093-68b8617e6a11");

        // Explicit migration sources only.
        public static readonly Guid LegacyProjectInfoSchemaGuid = new Guid("2b8fb369-6bc2-40b5-b70a-63ff7bca8c2b");
        /// <summary>
        /// The same GUID DLVRProjectSettingsStorageService still writes with, so its entities are
        /// the legacy source.
        /// </summary>
        public static readonly Guid LegacyDataStorageSchemaGuid = new Guid("3c8f1d24-a7b5-4e9f-b3c0-1f2e4a8d6c73");

        public const string DataVersionField = "DataVersion";
        public const string PayloadField = "PayloadJson";
        public const string UpdatedAtUtcField = "UpdatedAtUtc";
        public const string StorageKeyField = "StorageKey";
        public const string ProductField = "Product";
        public const string StorageVersionField = "Version";
        /// <summary>
        /// Differs from the older key "AlnoRexDeliverProjectSettings", so old and new storage
        /// elements never match each other's key lookup.
        /// </summary>
        public const string StorageKeyValue = "AlnoRex.Deliver.ProjectSettings";
        public const string ProductValue = "AlnoRex.Deliver";
    }
}
