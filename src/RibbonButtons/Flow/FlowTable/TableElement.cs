/*
 * Holds one exported row: its Revit element, an optional material, its identity and its
 * parameters. When created with fixed parameters, the first two carry the row's unique key and
 * element key. RefreshIdentityParameters rewrites those two after RowIdentity changes.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace AlnoRex.RibbonButtons.Flow.FlowTable
{
    public class TableElement
    {
        /// <summary>
        /// Stays -1 until a row index is assigned.
        /// </summary>
        public int SourceRowIndex { get; set; } = -1;

        public TableElement()
        {
            TableParameters = new List<TableElementParameter>();
            ParameterIds = new List<ElementId>();
            RevitParameters = new List<Parameter>();
        }

        /// <summary>
        /// RowIdentity is set before CreateFixedParameters because the fixed values are read from
        /// it. Without createFixed, TableParameters stays empty.
        /// </summary>
        public TableElement(string uniqueId, ElementId elementId, bool createFixed)
            : this()
        {
            UniqueId = uniqueId;
            ElementId = elementId;
            RowIdentity = new FlowRowIdentity
            {
                ElementUniqueId = uniqueId,
                ElementId = elementId
            };
            if (createFixed)
                CreateFixedParameters();
        }

        private void CreateFixedParameters()
        {
            TableParameters.Add(UniqueIdParameter());
            TableParameters.Add(ElementIdParameter());
        }

        /// <summary>
        /// Assumes positions 0 and 1 hold the fixed parameters, and does nothing when there are
        /// fewer than two. For example, once RowIdentity of element 123 gets material 456, the
        /// second value becomes "123:456".
        /// </summary>
        public void RefreshIdentityParameters()
        {
            if (TableParameters == null || TableParameters.Count < 2)
                return;

            TableParameters[0].Value = RowIdentity?.ToUniqueKey() ?? UniqueId;
            TableParameters[1].Value = RowIdentity?.ToElementKey() ?? ElementId?.Value.ToString();
        }

        private TableElementParameter ElementIdParameter()
        {
            var parameter = new TableElementParameter(null, "ElementId")
            {
                Value = RowIdentity?.ToElementKey() ?? ElementId.Value.ToString(),
                IsReadOnly = true,
                StorageType = StorageType.String
            };
            return parameter;
        }

        private TableElementParameter UniqueIdParameter()
        {
            var parameter = new TableElementParameter(null, "UniqueId")
            {
                Value = RowIdentity?.ToUniqueKey() ?? UniqueId,
                IsReadOnly = true,
                StorageType = StorageType.String
            };
            return parameter;
        }

        public string UniqueId { get; set; }

        public ElementId ElementId { get; set; }

        public FlowRowIdentity RowIdentity { get; set; }

        public Element RevitElement { get; set; }

        public Material RevitMaterial { get; set; }

        public IList<ElementId> ParameterIds { get; set; }

        public IList<TableElementParameter> TableParameters { get; set; }

        public IList<Parameter> RevitParameters { get; set; }
    }
}
