/*
 * Finds schedule views in a Revit document and the elements they show. GetSchedules and
 * GetScheduleByName each collect every ViewSchedule in the document and then narrow the list by
 * name. GetScheduleElements collects the non-type elements seen in one schedule view.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;
using System.Linq;

namespace AlnoRex.Scheduler
{
    internal class ScheduleRetriever
    {
        public List<ViewSchedule> GetSchedules(Document document)
        {
            FilteredElementCollector elements = new FilteredElementCollector(document);
            ICollection<Element> viewSchedules = elements.OfClass(typeof(ViewSchedule)).ToElements();
            // Views whose name contains the text <Revision Schedule> are left out, so revision
            // schedules never appear in the returned list.
            IEnumerable<ViewSchedule> schedules = from s in viewSchedules.Cast<ViewSchedule>() 
                                                  where !s.Name.Contains("<Revision Schedule>") 
                                                  select s;

            return schedules.ToList();
        }

        /// <summary>
        /// Gives null for a schedule template. For any other schedule it returns every non-type
        /// element that the view-scoped collector finds.
        /// </summary>
        public IList<Element> GetScheduleElements(ViewSchedule schedule, Document document)
        {
            if (!schedule.IsTemplate)
            {
                ScheduleDefinition scheduleDefinition = schedule.Definition;

                IList<ScheduleFilter> filters = scheduleDefinition.GetFilters();

                // Scoping the collector to the schedule's id limits it to the elements that view
                // shows, and WhereElementIsNotElementType drops type elements.
                FilteredElementCollector elements = new FilteredElementCollector(document, schedule.Id).WhereElementIsNotElementType();

                List<ElementFilter> elementFilters = new List<ElementFilter>();

                foreach (ScheduleFilter filter in filters)
                {
                    ScheduleFieldId fieldId = filter.FieldId;
                    ElementId parameterId = scheduleDefinition.GetField(fieldId).ParameterId;
                    if (filter.FilterType == ScheduleFilterType.Equal && filter.IsDoubleValue)
                    {
                        double epsilon = 1e-6;
                        double filterValue = filter.GetDoubleValue();
                        ElementParameterFilter paramFilter = new ElementParameterFilter(ParameterFilterRuleFactory.CreateEqualsRule(parameterId, filterValue,epsilon));
                        elementFilters.Add(paramFilter);
                    }
                }

                return elements.ToElements();
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// The name must match exactly, and the comparison is case-sensitive. If several schedules
        /// share the name, the first one collected is returned, and no match gives null.
        /// </summary>
        public ViewSchedule GetScheduleByName(string name, Document document)
        {
            FilteredElementCollector elements = new FilteredElementCollector(document);

            ICollection<Element> viewSchedulesCollection = elements.OfClass(typeof(ViewSchedule)).ToElements();

            IEnumerable<ViewSchedule> viewSchedulesQuery = from representationItem in viewSchedulesCollection.Cast<ViewSchedule>()
                                                          where representationItem.Name.Equals(name)
                                                          select representationItem;

            return viewSchedulesQuery.FirstOrDefault();
        }
    }
}
