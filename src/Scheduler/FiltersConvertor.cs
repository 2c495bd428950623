/*
 * Turns one Revit schedule filter into an element parameter filter that an element collector can
 * apply. ToElementFilters resolves the filter's field to the parameter that field reads, using the
 * schedule's definition. GetElementFilterForScheduleFilter then picks one private builder for the
 * filter's type. The comparison builders choose a rule overload by the filter's value kind:
 * element id, integer, string, or double with a fixed tolerance. The text and global-parameter
 * builders each read one value kind. A null result means no filter was built, and callers must be
 * ready for it.
 */
using Autodesk.Revit.DB;

namespace AlnoRex.Scheduler
{
    /// <summary>
    /// Keeps no state, so one instance can convert any number of filters taken from any number of
    /// schedules.
    /// </summary>
    internal class FiltersConvertor
    {
        public FiltersConvertor()
        {
        }

        /// <summary>
        /// Gives null for a null filter. Otherwise the filter's field id is resolved against this
        /// schedule's definition, so the filter is expected to come from the same schedule.
        /// </summary>
        public ElementFilter ToElementFilters(ScheduleFilter scheduleFilter, 
            ViewSchedule schedule)
        {
            if (scheduleFilter != null)
            {
                ScheduleDefinition scheduleDefinition = schedule.Definition;
                ScheduleFieldId fieldId = scheduleFilter.FieldId;
                // A schedule field points at the parameter it shows, and every rule built below
                // tests that parameter id.
                ElementId parameterId = scheduleDefinition.GetField(fieldId).ParameterId;
                return GetElementFilterForScheduleFilter(scheduleFilter, parameterId);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Chooses one builder for each filter type. Invalid, and any type not listed, give null
        /// instead of throwing, so a filter that cannot be mapped is dropped rather than stopping
        /// the conversion.
        /// </summary>
        private ElementFilter GetElementFilterForScheduleFilter(ScheduleFilter scheduleFilter, ElementId parameterId)
        {
            switch (scheduleFilter.FilterType)
            {
                case ScheduleFilterType.Invalid:
                    return null;
                // HasParameter is built with the same has-value rule that HasValue uses below, so
                // both filter types produce equivalent element filters.
                case ScheduleFilterType.HasParameter:
                    return CreateHasAParameterFilter(parameterId);
                case ScheduleFilterType.Equal:
                    return CreateEqualsFilter(scheduleFilter, parameterId);
                case ScheduleFilterType.NotEqual:
                    return CreateNotEqualsFilter(scheduleFilter, parameterId);
                case ScheduleFilterType.GreaterThan:
                    return CreateGreaterThanFilter(scheduleFilter, parameterId);
                case ScheduleFilterType.GreaterThanOrEqual:
                    return CreateGreaterThanOrEqualFilter(scheduleFilter, parameterId);
                case ScheduleFilterType.LessThan:
                    return CreateLessThanFilter(scheduleFilter, parameterId);
                case ScheduleFilterType.LessThanOrEqual:
                    return CreateLessThanOrEqualFilter(scheduleFilter, parameterId);
                case ScheduleFilterType.Contains:
                    return CreateContainsFilter(scheduleFilter, parameterId);
                case ScheduleFilterType.NotContains:
                    return CreateNotContainsFilter(scheduleFilter, parameterId);
                case ScheduleFilterType.BeginsWith:
                    return CreateBeginsWithFilter(scheduleFilter, parameterId);
                case ScheduleFilterType.NotBeginsWith:
                    return CreateNotBeginsWithFilter(scheduleFilter, parameterId);
                case ScheduleFilterType.EndsWith:
                    return CreateEndsWithFilter(scheduleFilter, parameterId);
                case ScheduleFilterType.NotEndsWith:
                    return CreateNotEndsWithFilter(scheduleFilter, parameterId);
                case ScheduleFilterType.IsAssociatedWithGlobalParameter:
                    return CreateIsAssociatedWithGlobalParameterFilter(scheduleFilter, parameterId);
                case ScheduleFilterType.IsNotAssociatedWithGlobalParameter:
                    return CreateIsNotAssociatedWithGlobalParameterFilter(scheduleFilter, parameterId);
                case ScheduleFilterType.HasValue:
                    return CreateHasValueFilter(parameterId);
                case ScheduleFilterType.HasNoValue:
                    return CreateHasNoValueFilter(parameterId);
                default:
                    return null;
            }
        }

        private ElementFilter CreateHasAParameterFilter(ElementId parameterId)
        {
            return new ElementParameterFilter(ParameterFilterRuleFactory.CreateHasValueParameterRule(parameterId));
        }

        /// <summary>
        /// Checks the value kind in a fixed order (element id, then integer, then string, then
        /// double) and uses the matching equals overload. A filter with none of these kinds gives
        /// null. The not-equals, greater and less builders below repeat this order and this null
        /// fallback.
        /// </summary>
        private ElementFilter CreateEqualsFilter(ScheduleFilter scheduleFilter,
            ElementId parameterId)
        {
            if (scheduleFilter.IsElementIdValue)
            {
                ElementId value = scheduleFilter.GetElementIdValue();

                return new ElementParameterFilter(ParameterFilterRuleFactory.CreateEqualsRule(parameterId,value));
            }
            else if (scheduleFilter.IsIntegerValue)
            {
                int value = scheduleFilter.GetIntegerValue();

                return new ElementParameterFilter(ParameterFilterRuleFactory.CreateEqualsRule(parameterId, value));
            }
            else if (scheduleFilter.IsStringValue)
            {
                string value = scheduleFilter.GetStringValue();

                return new ElementParameterFilter(ParameterFilterRuleFactory.CreateEqualsRule(parameterId, value));
            }
            else if (scheduleFilter.IsDoubleValue)
            {
                // Doubles are compared within a tolerance of 1e-6 rather than exactly. For
                // example, a stored 2.0000004 still equals a filter value of 2.0, because the
                // difference of 0.0000004 is below the tolerance.
                double epsilon = 1e-6;
                double value = scheduleFilter.GetDoubleValue();

                return new ElementParameterFilter(ParameterFilterRuleFactory.CreateEqualsRule(parameterId, value, epsilon));
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Works like CreateEqualsFilter but with the not-equals rule. For doubles, a value within
        /// 1e-6 of the filter value counts as equal and is therefore excluded.
        /// </summary>
        private ElementFilter CreateNotEqualsFilter(ScheduleFilter scheduleFilter, 
            ElementId parameterId)
        {
            if (scheduleFilter.IsElementIdValue)
            {
                ElementId value = scheduleFilter.GetElementIdValue();

                return new ElementParameterFilter(ParameterFilterRuleFactory.CreateNotEqualsRule(parameterId,value));
            }
            else if (scheduleFilter.IsIntegerValue)
            {
                int value = scheduleFilter.GetIntegerValue();

                return new ElementParameterFilter(ParameterFilterRuleFactory.CreateNotEqualsRule(parameterId, value));
            }
            else if (scheduleFilter.IsStringValue)
            {
                string value = scheduleFilter.GetStringValue();

                return new ElementParameterFilter(ParameterFilterRuleFactory.CreateNotEqualsRule(parameterId, value));
            }
            else if (scheduleFilter.IsDoubleValue)
            {
                double epsilon = 1e-6;
                double value = scheduleFilter.GetDoubleValue();

                return new ElementParameterFilter(ParameterFilterRuleFactory.CreateNotEqualsRule(parameterId, value, epsilon));
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Uses the same value-kind order as CreateEqualsFilter but builds the greater rule. A
        /// value kind that does not match any branch gives null.
        /// </summary>
        private ElementFilter CreateGreaterThanFilter(ScheduleFilter scheduleFilter, 
            ElementId parameterId)
        {
            if (scheduleFilter.IsElementIdValue)
            {
                ElementId value = scheduleFilter.GetElementIdValue();

                return new ElementParameterFilter(ParameterFilterRuleFactory.CreateGreaterRule(parameterId,value));
            }
            else if (scheduleFilter.IsIntegerValue)
            {
                int value = scheduleFilter.GetIntegerValue();

                return new ElementParameterFilter(ParameterFilterRuleFactory.CreateGreaterRule(parameterId, value));
            }
            else if (scheduleFilter.IsStringValue)
            {
                string value = scheduleFilter.GetStringValue();

                return new ElementParameterFilter(ParameterFilterRuleFactory.CreateGreaterRule(parameterId, value));
            }
            else if (scheduleFilter.IsDoubleValue)
            {
                // The same 1e-6 tolerance is passed to the greater rule, so the double comparison
                // is made with tolerance just as in the equality builders.
                double epsilon = 1e-6;
                double value = scheduleFilter.GetDoubleValue();
                return new ElementParameterFilter( ParameterFilterRuleFactory.CreateGreaterRule(parameterId, value, epsilon));
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Works like CreateGreaterThanFilter but with the greater-or-equal rule, and uses the same
        /// value-kind order and tolerance.
        /// </summary>
        private ElementFilter CreateGreaterThanOrEqualFilter(ScheduleFilter scheduleFilter, 
            ElementId parameterId)
        {
            if (scheduleFilter.IsElementIdValue)
            {
                ElementId value = scheduleFilter.GetElementIdValue();

                return new ElementParameterFilter(ParameterFilterRuleFactory.CreateGreaterOrEqualRule(parameterId,value));
            }
            else if (scheduleFilter.IsIntegerValue)
            {
                int value = scheduleFilter.GetIntegerValue();

                return new ElementParameterFilter(ParameterFilterRuleFactory.CreateGreaterOrEqualRule(parameterId, value));
            }
            else if (scheduleFilter.IsStringValue)
            {
                string value = scheduleFilter.GetStringValue();

                return new ElementParameterFilter(ParameterFilterRuleFactory.CreateGreaterOrEqualRule(parameterId, value));
            }
            else if (scheduleFilter.IsDoubleValue)
            {
                double epsilon = 1e-6;
                double value = scheduleFilter.GetDoubleValue();
               return new ElementParameterFilter( ParameterFilterRuleFactory.CreateGreaterOrEqualRule(parameterId, value, epsilon));
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Uses the less rule with the same value-kind order as the other comparison builders, and
        /// gives null when no kind matches.
        /// </summary>
        private ElementFilter CreateLessThanFilter(ScheduleFilter scheduleFilter,
            ElementId parameterId)
        {
            if (scheduleFilter.IsElementIdValue)
            {
                ElementId value = scheduleFilter.GetElementIdValue();

                return new ElementParameterFilter(ParameterFilterRuleFactory.CreateLessRule(parameterId,value));
            }
            else if (scheduleFilter.IsIntegerValue)
            {
                int value = scheduleFilter.GetIntegerValue();

                return new ElementParameterFilter(ParameterFilterRuleFactory.CreateLessRule(parameterId, value));
            }
            else if (scheduleFilter.IsStringValue)
            {
                string value = scheduleFilter.GetStringValue();

                return new ElementParameterFilter(ParameterFilterRuleFactory.CreateLessRule(parameterId, value));
            }
            else if (scheduleFilter.IsDoubleValue)
            {
                double epsilon = 1e-6;
                double value = scheduleFilter.GetDoubleValue();

                return new ElementParameterFilter(ParameterFilterRuleFactory.CreateLessRule(parameterId, value, epsilon));
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Uses the less-or-equal rule and the same four value kinds. The double branch again
        /// passes the tolerance of 1e-6.
        /// </summary>
        private ElementFilter CreateLessThanOrEqualFilter(ScheduleFilter scheduleFilter, 
            ElementId parameterId)
        {
            if (scheduleFilter.IsElementIdValue)
            {
                ElementId value = scheduleFilter.GetElementIdValue();

                return new ElementParameterFilter(ParameterFilterRuleFactory.CreateLessOrEqualRule(parameterId,value));
            }
            else if (scheduleFilter.IsIntegerValue)
            {
                int value = scheduleFilter.GetIntegerValue();

                return new ElementParameterFilter(ParameterFilterRuleFactory.CreateLessOrEqualRule(parameterId, value));
            }
            else if (scheduleFilter.IsStringValue)
            {
                string value = scheduleFilter.GetStringValue();

                return new ElementParameterFilter(ParameterFilterRuleFactory.CreateLessOrEqualRule(parameterId, value));
            }
            else if (scheduleFilter.IsDoubleValue)
            {
                double epsilon = 1e-6;
                double value = scheduleFilter.GetDoubleValue();

                return new ElementParameterFilter(ParameterFilterRuleFactory.CreateLessOrEqualRule(parameterId, value, epsilon));
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Each text builder reads the filter's value as a string and wraps it in the matching text
        /// rule. This builder and the five after it share this shape and differ only in the rule
        /// factory method they call.
        /// </summary>
        private ElementFilter CreateContainsFilter(ScheduleFilter scheduleFilter, 
            ElementId parameterId)
        {
            string value = scheduleFilter.GetStringValue();

            return new ElementParameterFilter(ParameterFilterRuleFactory.CreateContainsRule(parameterId,value));
        }

        private ElementFilter CreateNotContainsFilter(ScheduleFilter scheduleFilter, ElementId parameterId)
        {
            string value = scheduleFilter.GetStringValue();

            return new ElementParameterFilter(ParameterFilterRuleFactory.CreateNotContainsRule(parameterId,value));
        }

        private ElementFilter CreateBeginsWithFilter(ScheduleFilter scheduleFilter, ElementId parameterId)
        {
            string value = scheduleFilter.GetStringValue();

            return new ElementParameterFilter(ParameterFilterRuleFactory.CreateBeginsWithRule(parameterId, value));
        }

        private ElementFilter CreateNotBeginsWithFilter(ScheduleFilter scheduleFilter,ElementId parameterId)
        {
            string value = scheduleFilter.GetStringValue();

            return new ElementParameterFilter(ParameterFilterRuleFactory.CreateNotBeginsWithRule(parameterId,value));
        }

        private ElementFilter CreateEndsWithFilter(ScheduleFilter scheduleFilter, ElementId parameterId)
        {
            string value = scheduleFilter.GetStringValue();

            return new ElementParameterFilter(ParameterFilterRuleFactory.CreateEndsWithRule(parameterId,value));
        }

        private ElementFilter CreateNotEndsWithFilter(ScheduleFilter scheduleFilter, 
            ElementId parameterId)
        {
            string value = scheduleFilter.GetStringValue();

            return new ElementParameterFilter(ParameterFilterRuleFactory.CreateNotEndsWithRule(parameterId,value));
        }

        /// <summary>
        /// Reads the filter's value as an element id and passes it with the parameter id to the
        /// association rule, which tests whether the parameter is associated with that global
        /// parameter.
        /// </summary>
        private ElementFilter CreateIsAssociatedWithGlobalParameterFilter(ScheduleFilter scheduleFilter, 
            ElementId parameterId)
        {
            ElementId value = scheduleFilter.GetElementIdValue();

            return new ElementParameterFilter(ParameterFilterRuleFactory.CreateIsAssociatedWithGlobalParameterRule(parameterId, value));
        }

        /// <summary>
        /// Counterpart of the builder above: it reads the same element id value and builds the
        /// is-not-associated rule.
        /// </summary>
        private ElementFilter CreateIsNotAssociatedWithGlobalParameterFilter(ScheduleFilter scheduleFilter,
            ElementId parameterId)
        {
            ElementId value = scheduleFilter.GetElementIdValue();

            return new ElementParameterFilter(ParameterFilterRuleFactory.CreateIsNotAssociatedWithGlobalParameterRule(parameterId, value));
        }

        /// <summary>
        /// HasValue and HasNoValue need only the parameter id. The filter's own value is never read
        /// for them.
        /// </summary>
        private ElementFilter CreateHasValueFilter(ElementId parameterId)
        {
            return new ElementParameterFilter(ParameterFilterRuleFactory.CreateHasValueParameterRule(parameterId));
        }

        private ElementFilter CreateHasNoValueFilter(ElementId parameterId)
        {
            return new ElementParameterFilter(ParameterFilterRuleFactory.CreateHasNoValueParameterRule(parameterId));
        }
    }
}
