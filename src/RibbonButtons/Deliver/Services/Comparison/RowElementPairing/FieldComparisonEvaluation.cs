/*
 * Records the result of comparing one schedule row's field values against an element: the row and
 * element identity, a score, counts of compared, matched, empty-matched, mismatched and missing
 * fields, and the result for each field.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace AlnoRex.RibbonButtons.Deliver.Services.Comparison.RowElementPairing
{
    internal sealed class FieldComparisonEvaluation
    {
        public int RowIndex { get; set; }
        public string UniqueId { get; set; } = string.Empty;
        public int ElementIdInteger { get; set; }
        public int Score { get; set; }
        public int ComparedFields { get; set; }
        public int MatchedFields { get; set; }
        public int EmptyMatchedFields { get; set; }
        public int MismatchedFields { get; set; }
        public int MissingFields { get; set; }
        /// <summary>
        /// The list starts empty.
        /// </summary>
        public List<DirectFieldMatchResult> FieldResults { get; set; } =
            new List<DirectFieldMatchResult>();
    }
}
