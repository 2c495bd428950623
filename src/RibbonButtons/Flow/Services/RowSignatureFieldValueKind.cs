/*
 * Names three kinds of value a row signature field can hold: Unknown, YesNo or FunctionEnum.
 */
using System.Collections.Concurrent;
using AlnoRex.RibbonButtons.Flow.FlowTable;
using AlnoRex.Utils.Enums;
using Autodesk.Revit.DB;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Wordprocessing;

namespace AlnoRex.RibbonButtons.Flow.Services;

internal enum RowSignatureFieldValueKind
{
    Unknown,
    YesNo,
    FunctionEnum
}
