/*
 * Lists the two orders schedules can be sorted in: alphabetical or browser organization.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using AlnoRex.RibbonButtons.Flow.Settings;
using Autodesk.Revit.DB;

namespace AlnoRex.RibbonButtons.Flow.Services;

public enum ScheduleSortMode
{
    Alphabetical,
    BrowserOrganization
}
