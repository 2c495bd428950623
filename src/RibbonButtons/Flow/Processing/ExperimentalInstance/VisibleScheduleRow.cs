/*
 * Describes one visible schedule row and the elements it stands for. VirtualFieldResolver writes
 * DirectValues keyed by field.Index and FallbackValues keyed by column index. Each collection
 * starts out empty, not null.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace AlnoRex.RibbonButtons.Flow.Processing.ExperimentalInstance
{
    public class VisibleScheduleRow
    {
        public int VisibleRowIndex { get; set; }
        public bool IsGrouped { get; set; }
        public List<Element> Elements { get; set; } = new List<Element>();
        public List<ElementId> ElementIds { get; set; } = new List<ElementId>();
        public string GroupingKey { get; set; } = string.Empty;
        public Dictionary<int, string> DirectValues { get; set; } = new Dictionary<int, string>();
        public Dictionary<int, string> FallbackValues { get; set; } = new Dictionary<int, string>();
    }
}
