/*
 * Builds one row for the failure report from an element, one of its parameters and the value that
 * could not be written, pairing the parameter's current display-formatted value with the attempted
 * one.
 */
using Autodesk.Revit.DB;
using AlnoRex.RibbonButtons.Flow.Services;
using AlnoRex.RibbonButtons.Flow.FailReporter;
using AlnoRex.Utils.Retrievers;

namespace AlnoRex.RibbonButtons.Flow.Processing
{
    public class FailReportProcessor
    {
        public FailReportProcessor() { }

        public FlowTable.TableRow ReportFailedParameters(Element element, Parameter parameter, string value)
        {
            string id = element.Id.ToString();
            string paraName = parameter.Definition.Name;
            string storageType = parameter.StorageType.ToString();
            string originalValue = parameter.AsValueString();
            string isReadOnly = parameter.IsReadOnly.ToString();

            // The constructor takes read-only state before storage type, which differs from the
            // order the locals are built in, so the arguments must stay in this order.
            return new FailReportRow(id, paraName, isReadOnly, storageType, originalValue, value);
        } 
    }
}
