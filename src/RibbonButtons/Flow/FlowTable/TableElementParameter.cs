/*
 * Holds one Revit parameter of an element as table data. Its id and name are fixed at
 * construction, and callers fill in the value and flags afterwards.
 */
using AlnoRex.Utils.Enums;
using Autodesk.Revit.DB;

namespace AlnoRex.RibbonButtons.Flow.FlowTable
{
    public class TableElementParameter
    {
        public TableElementParameter(ElementId parameterId, string name)
        {
            ParameterId = parameterId;
            Name = name;
            // Until they are set, Value and SharedGUID are null, StorageType is None, DataType is
            // Default, every flag is false and ValueKind is Unknown. Readers should treat these as
            // not yet known.
            Value = null;
            StorageType = StorageType.None;
            DataType = ParameterDataType.Default;
            IsReadOnly = false;
            IsType = false;
            IsYesNo = false;
            SharedGUID = null;
            IsShared = false;
            IsMaterial = false;
            IsImagePath = false;
            IsSelectableList = false;
            ValueKind = FlowParameterValueKind.Unknown;
        }

        /// <summary>
        /// ParameterId and Name have no setter and cannot change after construction.
        /// </summary>
        public ElementId ParameterId { get; }
        public string SharedGUID { get; set; }
        public string Name { get; }
        public string Value { get; set; }
        public ParameterDataType DataType { get; set; }
        public StorageType StorageType { get; set; }
        public bool IsReadOnly { get; set; }
        public bool IsType { get; set; }
        public bool IsYesNo { get; set; }
        public bool IsShared { get; set; }
        public bool IsMaterial { get; set; }
        public bool IsImagePath { get; set; }
        public bool IsSelectableList { get; set; }
        public FlowParameterValueKind ValueKind { get; set; }
    }
}
