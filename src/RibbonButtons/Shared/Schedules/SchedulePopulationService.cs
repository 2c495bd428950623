using System;
using System.Collections.Generic;
using System.Linq;
using AlnoRex.RibbonButtons.Flow.Services;
using AlnoRex.Utils;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace AlnoRex.RibbonButtons.Shared.Schedules;

/// <summary>
/// Provides schedule population semantics without changing Revit's native schedule collector.
/// </summary>
public sealed class SchedulePopulationService
{
    /// <summary>
    /// Collects all non-type elements the same way Revit FilteredElementCollector for the schedule view would.
    /// </summary>
    /// <param name="schedule">Schedule whose native collector defines the document subset to seed from.</param>
    /// <returns>Native schedule collector results, with railings filtered by the schedule's filters.</returns>
    public IReadOnlyList<Element> Collect(ViewSchedule schedule)
    {
        // Throws on a null schedule before touching the document.
        if (schedule is null)
        {
            throw new ArgumentNullException(nameof(schedule));
        }

        // Collecting with the view id limits results to elements the schedule view covers.
        var nativeCollector = new FilteredElementCollector(schedule.Document, schedule.Id)
            .WhereElementIsNotElementType();

        var nativeElements = nativeCollector.ToElements().ToList();
        return FilterRailings(schedule, nativeElements);
    }

    /// <summary>
    /// Applies the schedule's filters to railing candidates.
    /// </summary>
    /// <param name="schedule">Schedule whose filters validate railings.</param>
    /// <param name="candidates">Wider collection from <see cref="Collect(Autodesk.Revit.DB.ViewSchedule)"/>.</param>
    /// <returns>Candidates with railings removed unless they pass the schedule's filters.</returns>
    public IReadOnlyList<Element> FilterRailings(ViewSchedule schedule, IEnumerable<Element> candidates)
    {
        if (schedule is null)
        {
            throw new ArgumentNullException(nameof(schedule));
        }

        if (candidates is null)
        {
            throw new ArgumentNullException(nameof(candidates));
        }

        // Materialized once, so the input is enumerated only a single time and order is preserved.
        var candidateList = candidates.ToList();
        var railingCandidates = candidateList
            .Where(element => element is Railing)
            .ToList();

        // Without railings the native list is returned unchanged.
        if (railingCandidates.Count == 0)
        {
            ArcLogger.Action(
                $"Schedule population: schedule='{schedule.Name}', native={candidateList.Count}, railings=0, strategy=native.");
            return candidateList;
        }

        // Only railings go through the schedule filters; every other element passes through
        // untouched.
        var accepted = new HashSet<long>(
            new ScheduleElementFilterService().ApplyScheduleFilters(
                schedule.Document,
                schedule,
                railingCandidates)
                .Select(element => element.Id.Value));

        // Keeps the original order; a railing stays only if its id was accepted.
        var filtered = candidateList
            .Where(element => element is not Railing || accepted.Contains(element.Id.Value))
            .ToList();

        ArcLogger.Action(
            $"Schedule population: schedule='{schedule.Name}', native={candidateList.Count}, " +
            $"railings={railingCandidates.Count}, acceptedRailings={accepted.Count}, final={filtered.Count}.");

        return filtered;
    }
}
