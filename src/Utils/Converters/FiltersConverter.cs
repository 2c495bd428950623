/*
 * Turns a Revit schedule filter into an ElementParameterFilter that applies the same condition to
 * elements. ToElementFilters resolves the schedule field the filter points at to a parameter id.
 * GetElementFilterForScheduleFilter then picks one builder per filter type, and each builder reads
 * the filter's stored value and passes it to ParameterFilterRuleFactory. TryToElementFilter wraps
 * that path and turns a null result or an exception into a failed result with a reason. The
 * schedule's document is kept in a static field that ToElementFilters sets on every call and the
 * has-parameter builder reads, so the builders must only run after ToElementFilters.
 */
using Autodesk.Revit.DB;

namespace AlnoRex.Utils.Converters
{
    public static class FiltersConverter
    {
        /// <summary>
        /// Set at the start of every ToElementFilters call, before any builder runs, and read only
        /// by CreateHasAParameterFilter. Because it is static, it holds the document of the most
        /// recent call and is shared by all callers.
        /// </summary>
        private static Document _document;

        /// <summary>
        /// Extension entry point. It returns null for a null filter, and also when the filter type
        /// or its value kind has no matching rule. Exceptions from the Revit calls reach the
        /// caller; use TryToElementFilter to get them as a result instead.
        /// </summary>
        public static ElementFilter ToElementFilters(this ScheduleFilter scheduleFilter, ViewSchedule schedule)
        {
            // Stored before the null check, so even a call with a null filter replaces the
            // previously stored document.
            _document = schedule.Document;

            if (scheduleFilter is not null)
            {
                var definition = schedule.Definition;
                var fieldId = scheduleFilter.FieldId;
                // A schedule filter names a field of the schedule, not a parameter. The field's
                // ParameterId is the id that every rule below is built on.
                var parameterId = definition.GetField(fieldId).ParameterId;
                return GetElementFilterForScheduleFilter(scheduleFilter, parameterId);
            }
            // Reached only when scheduleFilter is null.
            return null;
        }

        /// <summary>
        /// Outcome of TryToElementFilter: the filter on success, otherwise the reason.
        /// </summary>
        public sealed class FilterConversionResult
        {
            /// <summary>
            /// True only when ElementFilter holds a filter. On failure Reason carries the
            /// explanation and ElementFilter stays null.
            /// </summary>
            public bool Success { get; set; }
            public string Reason { get; set; }
            public ElementFilter ElementFilter { get; set; }
        }

        /// <summary>
        /// ToElementFilters that reports instead of returning null or throwing.
        /// </summary>
        public static FilterConversionResult TryToElementFilter(ScheduleFilter scheduleFilter, ViewSchedule schedule)
        {
            // An exception from the field lookup, the value getters or rule construction lands in
            // the catch below as a failed result instead of escaping.
            try
            {
                var elementFilter = ToElementFilters(scheduleFilter, schedule);
                // A null filter with no exception covers three cases: a null scheduleFilter, an
                // Invalid or unmatched filter type, and a comparison filter whose value is not an
                // ElementId, integer, string or double. The ?. on FilterType keeps the message
                // from throwing when scheduleFilter is null.
                return elementFilter != null
                    ? new FilterConversionResult { Success = true, ElementFilter = elementFilter }
                    : new FilterConversionResult { Success = false, Reason = $"Filter type {scheduleFilter?.FilterType} has no element filter." };
            }
            catch (Exception ex)
            {
                // Only the exception message is kept; the exception type and stack trace are
                // dropped.
                return new FilterConversionResult { Success = false, Reason = ex.Message };
            }
        }

        /// <summary>
        /// Maps each filter type to exactly one builder. Invalid and unmatched types yield null
        /// rather than throwing, and callers treat null as "no equivalent element filter".
        /// </summary>
        private static ElementFilter GetElementFilterForScheduleFilter(ScheduleFilter scheduleFilter, ElementId parameterId)
        {
            switch (scheduleFilter.FilterType)
            {
                case ScheduleFilterType.Invalid:
                    return null;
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
                // Both global-parameter cases pass the filter's ElementId value to the factory as
                // the global parameter to test association with.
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


        #region ElementParameterFilter
        /// <summary>
        /// This builder matches by parameter name, not by id. It resolves the id to a
        /// ParameterElement in the stored document and passes its Name to
        /// SharedParameterApplicableRule. If the id resolves to no ParameterElement, the ?. passes
        /// a null name.
        /// </summary>
        private static ElementParameterFilter CreateHasAParameterFilter(ElementId parameterId)
        {
            return new ElementParameterFilter(new SharedParameterApplicableRule((_document.GetElement(parameterId) as ParameterElement)?.Name));
        }

        /// <summary>
        /// Value kinds are checked in a fixed order: ElementId, integer, string, double. The first
        /// kind the filter holds picks the CreateEqualsRule overload, and if it holds none the
        /// builder returns null. The other comparison builders below use the same order.
        /// </summary>
        private static ElementParameterFilter CreateEqualsFilter(ScheduleFilter scheduleFilter, ElementId parameterId)
        {
            if (scheduleFilter.IsElementIdValue)
            {
                var lowerValue = scheduleFilter.GetElementIdValue();
                return new ElementParameterFilter(ParameterFilterRuleFactory.CreateEqualsRule(parameterId, lowerValue));
            }
            else if (scheduleFilter.IsIntegerValue)
            {
                var lowerValue = scheduleFilter.GetIntegerValue();
                return new ElementParameterFilter(ParameterFilterRuleFactory.CreateEqualsRule(parameterId, lowerValue));
            }
            else if (scheduleFilter.IsStringValue)
            {
                var lowerValue = scheduleFilter.GetStringValue();
                return new ElementParameterFilter(ParameterFilterRuleFactory.CreateEqualsRule(parameterId, lowerValue));
            }
            else if (scheduleFilter.IsDoubleValue)
            {
                var lowerValue = scheduleFilter.GetDoubleValue();
                // Doubles are compared with a tolerance of 0.000001. For a filter value of 2.5, a
                // parameter value of 2.5000004 counts as equal, while 2.50001 does not.
                return new ElementParameterFilter(ParameterFilterRuleFactory.CreateEqualsRule(parameterId, lowerValue, 0.000001));
            }
            // Reached when the filter holds none of the four value kinds; the null travels back up
            // as "no element filter".
            return null;
        }

        /// <summary>
        /// Same value dispatch as CreateEqualsFilter, with the not-equals rule. The double case
        /// uses the same 0.000001 tolerance, so values within it of the filter value count as equal
        /// and are excluded.
        /// </summary>
        private static ElementParameterFilter CreateNotEqualsFilter(ScheduleFilter scheduleFilter, ElementId parameterId)
        {
            if (scheduleFilter.IsElementIdValue)
            {
                var lowerValue = scheduleFilter.GetElementIdValue();
                return new ElementParameterFilter(ParameterFilterRuleFactory.CreateNotEqualsRule(parameterId, lowerValue));
            }
            else if (scheduleFilter.IsIntegerValue)
            {
                var lowerValue = scheduleFilter.GetIntegerValue();
                return new ElementParameterFilter(ParameterFilterRuleFactory.CreateNotEqualsRule(parameterId, lowerValue));
            }
            else if (scheduleFilter.IsStringValue)
            {
                var lowerValue = scheduleFilter.GetStringValue();
                return new ElementParameterFilter(ParameterFilterRuleFactory.CreateNotEqualsRule(parameterId, lowerValue));
            }
            else if (scheduleFilter.IsDoubleValue)
            {
                var lowerValue = scheduleFilter.GetDoubleValue();
                return new ElementParameterFilter(ParameterFilterRuleFactory.CreateNotEqualsRule(parameterId, lowerValue, 0.000001));
            }
            return null;
        }

        /// <summary>
        /// Strict greater-than against the filter value, using the same value-kind order. The
        /// double case passes the same 0.000001 tolerance to the factory as the equality builders.
        /// </summary>
        private static ElementParameterFilter CreateGreaterThanFilter(ScheduleFilter scheduleFilter, ElementId parameterId)
        {
            if (scheduleFilter.IsElementIdValue)
            {
                var lowerValue = scheduleFilter.GetElementIdValue();
                return new ElementParameterFilter(ParameterFilterRuleFactory.CreateGreaterRule(parameterId, lowerValue));
            }
            else if (scheduleFilter.IsIntegerValue)
            {
                var lowerValue = scheduleFilter.GetIntegerValue();
                return new ElementParameterFilter(ParameterFilterRuleFactory.CreateGreaterRule(parameterId, lowerValue));
            }
            else if (scheduleFilter.IsStringValue)
            {
                var lowerValue = scheduleFilter.GetStringValue();
                return new ElementParameterFilter(ParameterFilterRuleFactory.CreateGreaterRule(parameterId, lowerValue));
            }
            else if (scheduleFilter.IsDoubleValue)
            {
                var lowerValue = scheduleFilter.GetDoubleValue();
                return new ElementParameterFilter(ParameterFilterRuleFactory.CreateGreaterRule(parameterId, lowerValue, 0.000001));
            }
            return null;
        }

        /// <summary>
        /// Inclusive counterpart of CreateGreaterThanFilter, with the same dispatch and tolerance.
        /// </summary>
        private static ElementParameterFilter CreateGreaterThanOrEqualFilter(ScheduleFilter scheduleFilter, ElementId parameterId)
        {
            if (scheduleFilter.IsElementIdValue)
            {
                var lowerValue = scheduleFilter.GetElementIdValue();
                return new ElementParameterFilter(ParameterFilterRuleFactory.CreateGreaterOrEqualRule(parameterId, lowerValue));
            }
            else if (scheduleFilter.IsIntegerValue)
            {
                var lowerValue = scheduleFilter.GetIntegerValue();
                return new ElementParameterFilter(ParameterFilterRuleFactory.CreateGreaterOrEqualRule(parameterId, lowerValue));
            }
            else if (scheduleFilter.IsStringValue)
            {
                var lowerValue = scheduleFilter.GetStringValue();
                return new ElementParameterFilter(ParameterFilterRuleFactory.CreateGreaterOrEqualRule(parameterId, lowerValue));
            }
            else if (scheduleFilter.IsDoubleValue)
            {
                var lowerValue = scheduleFilter.GetDoubleValue();
                return new ElementParameterFilter(ParameterFilterRuleFactory.CreateGreaterOrEqualRule(parameterId, lowerValue, 0.000001));
            }
            return null;
        }

        /// <summary>
        /// Strict less-than, mirroring CreateGreaterThanFilter with the bound on the other side.
        /// </summary>
        private static ElementParameterFilter CreateLessThanFilter(ScheduleFilter scheduleFilter, ElementId parameterId)
        {
            if (scheduleFilter.IsElementIdValue)
            {
                var lowerValue = scheduleFilter.GetElementIdValue();
                return new ElementParameterFilter(ParameterFilterRuleFactory.CreateLessRule(parameterId, lowerValue));
            }
            else if (scheduleFilter.IsIntegerValue)
            {
                var lowerValue = scheduleFilter.GetIntegerValue();
                return new ElementParameterFilter(ParameterFilterRuleFactory.CreateLessRule(parameterId, lowerValue));
            }
            else if (scheduleFilter.IsStringValue)
            {
                var lowerValue = scheduleFilter.GetStringValue();
                return new ElementParameterFilter(ParameterFilterRuleFactory.CreateLessRule(parameterId, lowerValue));
            }
            else if (scheduleFilter.IsDoubleValue)
            {
                var lowerValue = scheduleFilter.GetDoubleValue();
                return new ElementParameterFilter(ParameterFilterRuleFactory.CreateLessRule(parameterId, lowerValue, 0.000001));
            }
            return null;
        }

        /// <summary>
        /// Inclusive counterpart of CreateLessThanFilter, with the same dispatch and tolerance.
        /// </summary>
        private static ElementParameterFilter CreateLessThanOrEqualFilter(ScheduleFilter scheduleFilter, ElementId parameterId)
        {
            if (scheduleFilter.IsElementIdValue)
            {
                var lowerValue = scheduleFilter.GetElementIdValue();
                return new ElementParameterFilter(ParameterFilterRuleFactory.CreateLessOrEqualRule(parameterId, lowerValue));
            }
            else if (scheduleFilter.IsIntegerValue)
            {
                var lowerValue = scheduleFilter.GetIntegerValue();
                return new ElementParameterFilter(ParameterFilterRuleFactory.CreateLessOrEqualRule(parameterId, lowerValue));
            }
            else if (scheduleFilter.IsStringValue)
            {
                var lowerValue = scheduleFilter.GetStringValue();
                return new ElementParameterFilter(ParameterFilterRuleFactory.CreateLessOrEqualRule(parameterId, lowerValue));
            }
            else if (scheduleFilter.IsDoubleValue)
            {
                var lowerValue = scheduleFilter.GetDoubleValue();
                return new ElementParameterFilter(ParameterFilterRuleFactory.CreateLessOrEqualRule(parameterId, lowerValue, 0.000001));
            }
            return null;
        }

        /// <summary>
        /// The text-match builders read the string value without first testing IsStringValue, so
        /// they rely on the filter holding a string. If reading it throws, TryToElementFilter
        /// reports the message.
        /// </summary>
        private static ElementParameterFilter CreateContainsFilter(ScheduleFilter scheduleFilter, ElementId parameterId)
        {
            var lowerValue = scheduleFilter.GetStringValue();
            return new ElementParameterFilter(ParameterFilterRuleFactory.CreateContainsRule(parameterId, lowerValue));
        }

        private static ElementParameterFilter CreateNotContainsFilter(ScheduleFilter scheduleFilter, ElementId parameterId)
        {
            var lowerValue = scheduleFilter.GetStringValue();
            return new ElementParameterFilter(ParameterFilterRuleFactory.CreateNotContainsRule(parameterId, lowerValue));
        }

        private static ElementParameterFilter CreateBeginsWithFilter(ScheduleFilter scheduleFilter, ElementId parameterId)
        {
            var lowerValue = scheduleFilter.GetStringValue();
            return new ElementParameterFilter(ParameterFilterRuleFactory.CreateBeginsWithRule(parameterId, lowerValue));
        }

        /// <summary>
        /// The negated text builders take the same string as their positive twins and only switch
        /// the factory method.
        /// </summary>
        private static ElementParameterFilter CreateNotBeginsWithFilter(ScheduleFilter scheduleFilter, ElementId parameterId)
        {
            var lowerValue = scheduleFilter.GetStringValue();
            return new ElementParameterFilter(ParameterFilterRuleFactory.CreateNotBeginsWithRule(parameterId, lowerValue));
        }

        private static ElementParameterFilter CreateEndsWithFilter(ScheduleFilter scheduleFilter, ElementId parameterId)
        {
            var lowerValue = scheduleFilter.GetStringValue();
            return new ElementParameterFilter(ParameterFilterRuleFactory.CreateEndsWithRule(parameterId, lowerValue));
        }

        private static ElementParameterFilter CreateNotEndsWithFilter(ScheduleFilter scheduleFilter, ElementId parameterId)
        {
            var lowerValue = scheduleFilter.GetStringValue();
            return new ElementParameterFilter(ParameterFilterRuleFactory.CreateNotEndsWithRule(parameterId, lowerValue));
        }

        /// <summary>
        /// Reads the filter's ElementId value without a kind check and uses it as the global
        /// parameter id.
        /// </summary>
        private static ElementParameterFilter CreateIsAssociatedWithGlobalParameterFilter(ScheduleFilter scheduleFilter, ElementId parameterId)
        {
            var lowerValue = scheduleFilter.GetElementIdValue();
            return new ElementParameterFilter(ParameterFilterRuleFactory.CreateIsAssociatedWithGlobalParameterRule(parameterId, lowerValue));
        }

        private static ElementParameterFilter CreateIsNotAssociatedWithGlobalParameterFilter(ScheduleFilter scheduleFilter, ElementId parameterId)
        {
            var lowerValue = scheduleFilter.GetElementIdValue();
            return new ElementParameterFilter(ParameterFilterRuleFactory.CreateIsNotAssociatedWithGlobalParameterRule(parameterId, lowerValue));
        }

        /// <summary>
        /// The "has value" rule keeps elements that have the parameter with a value set, for any
        /// storage type.
        /// </summary>
        private static ElementParameterFilter CreateHasValueFilter(ElementId parameterId)
        {
            // No value is read from the schedule filter; the rule depends only on the parameter
            // id, which is why the dispatcher passes parameterId alone here and in the
            // has-no-value case.
            return new ElementParameterFilter(ParameterFilterRuleFactory.CreateHasValueParameterRule(parameterId));
        }

        /// <summary>
        /// The "has no value" rule keeps elements that have the parameter but no value set, for any
        /// storage type.
        /// </summary>
        private static ElementParameterFilter CreateHasNoValueFilter(ElementId parameterId)
        {
            return new ElementParameterFilter(ParameterFilterRuleFactory.CreateHasNoValueParameterRule(parameterId));
        }
        #endregion
    }
}
