/*
 * Describes one column of a flow table: its position, its names, its Revit parameter link and its
 * flags. GetInfo renders some of these as text by reflecting over the public instance properties
 * and keeping only those whose names match FieldPropertiesToExport members.
 */
using AlnoRex.Utils.Enums;
using Autodesk.Revit.DB;
using System.Reflection;
using System.Text;

namespace AlnoRex.RibbonButtons.Flow.FlowTable
{
    public class TableField
    {
        public TableField()
        {
            IsBuiltIn = false;
            IsReadOnly = false;
            IsYesNo = false;
            IsShared = false;
            SharedGUID = null;
            UniqueId = null;
            ParameterId = null;
            IsMaterialField = false;
            ParameterSource = FlowParameterSource.Element;
            ValueKind = FlowParameterValueKind.Unknown;
            IsVirtualField = false;
            IsCombinedField = false;
        }
        /// <summary>
        /// Chains to the parameterless constructor first, so the defaults are set before index, id
        /// and the names are assigned.
        /// </summary>
        public TableField(int index, int id, string name, string displayName) : this()
        {
            Index = index;
            Id = id;
            Name = name;
            DisplayName = displayName;
        }

        private static bool IsToExport(string value)
        {
            // Matching ignores case, and the parsed value is thrown away because only whether
            // parsing succeeds matters.
            return System.Enum.TryParse(value, true, out FieldPropertiesToExport _);
        }

        public string GetInfo()
        {
            var result = new StringBuilder();
            PropertyInfo[] properties = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
            foreach (PropertyInfo fieldProperty in properties)
            {
                if (!IsToExport(fieldProperty.Name))
                    continue;

                // Each line has the form "Name: value " followed by CRLF, and a null value prints
                // as nothing after the colon.
                string str = $"{fieldProperty.Name}: {fieldProperty.GetValue(this)} \r\n";
                result.Append(str);
            }
            // Trim removes the trailing space and line break of the last line. When no property
            // matches, the result is an empty string.
            return result.ToString().Trim();
        }

        public int Index { get; set; }
        public string DisplayName { get; set; }
        public int Id { get; set; }
        public bool IsBuiltIn { get; set; }
        public bool IsReadOnly { get; set; }
        public bool IsShared { get; set; }
        public bool IsYesNo { get; set; }
        public string Name { get; set; }
        public ElementId ParameterId { get; set; }
        public string SharedGUID { get; set; }
        public string UniqueId { get; set; }
        public ParameterElement ParameterElement { get; set; }
        public ScheduleFieldType FieldType { get; set; }
        public bool IsMaterialField { get; set; }
        public FlowParameterSource ParameterSource { get; set; }
        public FlowParameterValueKind ValueKind { get; set; }
        public bool IsVirtualField { get; set; }
        public bool IsCombinedField { get; set; }
    }
}
