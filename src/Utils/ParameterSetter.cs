/*
 * Writes imported table values into Revit parameters. SetParameters is a bulk pass over a
 * TableElement: it pairs each table value with the Revit parameter at the same index and sets it
 * by storage type. SetParameterWithReport handles a single parameter, skips writes that would not
 * change the value, and returns a failure row from FailReportProcessor instead of throwing.
 * Workset, material, level and phase references are resolved from names or ids through
 * per-document lookups. These lookups sit in static caches, each guarded by its own lock and
 * rebuilt once when a name is not found. The function parameter is mapped through enum names,
 * aliases and numeric ids, then checked against the functions allowed for the element's category.
 */
using AlnoRex.RibbonButtons.Flow.FlowTable;
using AlnoRex.RibbonButtons.Flow.Processing;
using AlnoRex.Utils.Converters;
using AlnoRex.Utils.Enums;
using AlnoRex.Utils.Retrievers;
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Threading;

namespace AlnoRex.Utils
{
    /// <summary>
    /// Provides methods for setting Revit parameters based on table data.
    /// </summary>
    public static class ParameterSetter
    {
        /// <summary>
        /// Maps function labels to enum members with case-insensitive keys. Input reaches this
        /// table only after NormalizeKey, so a key matches in its lowercase, diacritic-free form.
        /// The multi-word key keeps its space, because NormalizeKey does not remove spaces.
        /// </summary>
        private static readonly Dictionary<string, FunctionsList> FunctionAliases = new Dictionary<string, FunctionsList>(StringComparer.OrdinalIgnoreCase)
        {
            {"interior", FunctionsList.Interior},
            {"vnitrni", FunctionsList.Interior},
            {"exterior", FunctionsList.Exterior},
            {"vnejsi", FunctionsList.Exterior},
            {"foundation", FunctionsList.Foundation},
            {"zaklady", FunctionsList.Foundation},
            {"retaining", FunctionsList.Retaining},
            {"operna", FunctionsList.Retaining},
            {"nosna", FunctionsList.Retaining},
            {"soffit", FunctionsList.Soffit},
            {"podbiti", FunctionsList.Soffit},
            {"podhled", FunctionsList.Soffit},
            {"coreshaft", FunctionsList.Coreshaft},
            {"core shaft", FunctionsList.Coreshaft},
            {"jadro", FunctionsList.Coreshaft},
            {"sachta", FunctionsList.Coreshaft}
        };
        /// <summary>
        /// Each cache below has its own lock object. All four caches are keyed by the string from
        /// BuildWorksetCacheKey, so a document gets one entry per cache.
        /// </summary>
        private static readonly object WorksetCacheLock = new object();
        private static readonly Dictionary<string, WorksetLookup> WorksetLookupCache = new Dictionary<string, WorksetLookup>();
        private static readonly object MaterialCacheLock = new object();
        private static readonly Dictionary<string, MaterialLookup> MaterialLookupCache = new Dictionary<string, MaterialLookup>();
        private static readonly object LevelCacheLock = new object();
        private static readonly Dictionary<string, LevelLookup> LevelLookupCache = new Dictionary<string, LevelLookup>();
        private static readonly object PhaseCacheLock = new object();
        private static readonly Dictionary<string, PhaseLookup> PhaseLookupCache = new Dictionary<string, PhaseLookup>();
        /// <summary>
        /// Two-way index of element ids and names for one document. ById answers whether an id
        /// exists. ByName keeps a list per name because several elements can share a name, and
        /// TryResolveId treats that case as ambiguous. Name keys compare ignoring case.
        /// </summary>
        private sealed class NameIdLookup
        {
            public Dictionary<int, string> ById { get; } = new Dictionary<int, string>();
            public Dictionary<string, List<int>> ByName { get; } = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Typed wrapper around a NameIdLookup so each cache holds its own kind of entry. The
        /// material, level and phase wrappers below have the same shape.
        /// </summary>
        private sealed class WorksetLookup
        {
            public NameIdLookup Lookup { get; } = new NameIdLookup();
        }

        private sealed class MaterialLookup
        {
            public NameIdLookup Lookup { get; } = new NameIdLookup();
        }

        private sealed class LevelLookup
        {
            public NameIdLookup Lookup { get; } = new NameIdLookup();
        }

        private sealed class PhaseLookup
        {
            public NameIdLookup Lookup { get; } = new NameIdLookup();
        }

        /// <summary>
        /// Sets parameters on an element using a list of TableElementParameters.
        /// </summary>
        /// <param name="element">The table element containing parameters to set.</param>
        public static void SetParameters(this TableElement element)
        {
            // RevitParameters is read by the same index as TableParameters, so it must hold at
            // least as many items as the table list, or the indexer throws.
            var parameters = element.TableParameters;

            // The count is read once before the loop, so the list must not change length while the
            // loop runs.
            for (int i = parameters.Count, index = 0; index < i; index++)
            {
                var parameter = parameters[index];
                var revitParameter = element.RevitParameters[index];
                string value = parameter.Value;

                // A null parameter or null value skips only that parameter, and the rest of
                // the row is still processed.
                if (revitParameter == null || value == null)
                {
                    continue;
                }

                // Only string, integer and double storage are written here. Any other storage
                // type, including element ids, falls through the switch with no change and no
                // report.
                switch (revitParameter.StorageType)
                {
                    case StorageType.String:
                        // Strings are written as given, even when unchanged; this bulk path makes
                        // no comparison.
                        revitParameter.Set(value);
                        break;
                    // Values that do not parse are skipped without a report. The double parse uses
                    // the current culture and the value is converted from display to internal units.
                    case StorageType.Integer when int.TryParse(value, out var intValue):
                        // int.TryParse here uses the current culture and the default integer
                        // style, so text such as '1,000' or '1.5' is skipped.
                        revitParameter.Set(intValue);
                        break;
                    case StorageType.Double when double.TryParse(value, out var doubleValue):
                        SetDoubleValueAsInternal(revitParameter, doubleValue);
                        break;
                }
            }
        }

        /// <summary>
        /// Sets the value of a parameter based on the provided value and returns a failed parameter report if the operation fails.
        /// </summary>
        /// <param name="parameter">The parameter to set.</param>
        /// <param name="value">The value to set for the parameter.</param>
        /// <returns>Failed parameter report if data are not passed</returns>
        public static TableRow? SetParameterWithReport(this Parameter parameter, string value)
        {
            // A new report processor is created per call. Every failure path returns its row,
            // while success, unchanged values and skipped input return null.
            var failReportProcessor = new FailReportProcessor();
            // Read-only parameters and null input return null, the same as success, so the caller
            // gets no failure row for them.
            if (parameter == null || value == null || parameter.IsReadOnly)
            {
                return null;
            }

            // The current value is read once up front and used later to skip writes that would
            // change nothing.
            var currentValue = ParameterValueRetriever.GetValueObject(parameter);
            var storageType = parameter.StorageType;

            try
            {
                // For element-id parameters, display text equal to the incoming value after
                // trimming and ignoring case counts as unchanged, so no lookup or write happens.
                // Example: current text 'Level 1' and input ' level 1 ' match.
                if (storageType == StorageType.ElementId &&
                    AreDisplayValuesEquivalent(parameter.AsValueString(), value))
                {
                    return null;
                }

                // ---- Workset ----
                if (parameter.Id.Value == -1002053L)
                {
                    // The workset and function parameters are matched by parameter id before the
                    // material, level and phase checks. Whatever their storage type, these two
                    // parameters go to their own resolvers.
                    if (!parameter.SetWorksetName(value))
                    {
                        return failReportProcessor.ReportFailedParameters(parameter.Element, parameter, value);
                    }
                    return null;
                }

                // ---- Arq Function ----
                if (parameter.Id.Value == -1001006L)
                {
                    // SetFunctionName also returns true when the display text already matches, so
                    // an unchanged function yields no report.
                    if (!parameter.SetFunctionName(value))
                        return failReportProcessor.ReportFailedParameters(parameter.Element, parameter, value);
                    return null;
                }

                // ---- Material ByName ----
                if (storageType == StorageType.ElementId && ParameterTypeChecker.IsMaterial(parameter, parameter.Element.Document))
                {
                    // The material, level and phase checks run in this order and the first match
                    // wins. An element-id parameter that matches none of them falls through to the
                    // non-string branch. Since it has neither integer nor double storage, it is
                    // then reported as failed.
                    if (!parameter.SetMaterialName(value))
                    {
                        return failReportProcessor.ReportFailedParameters(parameter.Element, parameter, value);
                    }
                    return null;
                }

                if (storageType == StorageType.ElementId && ParameterTypeChecker.IsLevelReferenceParameter(parameter, parameter.Element.Document))
                {
                    if (!parameter.SetLevelName(value))
                    {
                        return failReportProcessor.ReportFailedParameters(parameter.Element, parameter, value);
                    }
                    return null;
                }

                if (storageType == StorageType.ElementId && ParameterTypeChecker.IsPhaseReferenceParameter(parameter, parameter.Element.Document))
                {
                    if (!parameter.SetPhaseName(value))
                    {
                        return failReportProcessor.ReportFailedParameters(parameter.Element, parameter, value);
                    }
                    return null;
                }

                // ----- STRING -----
                if (storageType == StorageType.String)
                {
                    // A null current value compares as empty text, so writing an empty string onto
                    // an empty parameter is skipped.
                    var currentString = currentValue?.ToString() ?? "";
                    if (currentString != value)
                    {
                        parameter.Set(value);
                    }
                }

                else
                {
                    // ---- NULL → 0 jako default ----
                    if (string.IsNullOrEmpty(value))
                        value = "0";

                    // Blank input for non-string storage has already become '0' at this point. IFC
                    // toggle integers are normalised by IfcToggleValueConverter, and text it
                    // cannot parse is reported here rather than being left to the integer parse.
                    if (storageType == StorageType.Integer && ParameterTypeChecker.IsIfcToggleParameter(parameter) && !string.IsNullOrEmpty(value))
                    {
                        if (!IfcToggleValueConverter.TryParse(value, out var normalizedInt))
                        {
                            return failReportProcessor.ReportFailedParameters(parameter.Element, parameter, value);
                        }
                        value = normalizedInt.ToString(CultureInfo.InvariantCulture);
                    }

                    // Yes/No words in English or Czech become '1' or '0', matched ignoring case.
                    // Other text is kept as is. For an integer parameter, '2' reaches the integer
                    // parse unchanged, while a word such as 'true' fails that parse and is
                    // reported.
                    if (ParameterTypeChecker.IsYesNo(parameter) && !string.IsNullOrEmpty(value))
                    {
                        if (value.Equals("Yes", StringComparison.OrdinalIgnoreCase) ||
                            value.Equals("Ano", StringComparison.OrdinalIgnoreCase))
                        {
                            value = "1";
                        }
                        else if (value.Equals("No", StringComparison.OrdinalIgnoreCase) ||
                                 value.Equals("Ne", StringComparison.OrdinalIgnoreCase))
                        {
                            value = "0";
                        }
                    }

                    // ---- INTEGER ----
                    if (storageType == StorageType.Integer && int.TryParse(value, out var intValue))
                    {
                        // A missing current value is treated as 0 so the comparison can run. An
                        // equal value skips the write and returns null.
                        if (currentValue == null) currentValue = 0;

                        if ((int)currentValue != intValue)
                        {
                            // Type parameters must be YesNo 0 or 1.
                            if (ParameterTypeChecker.IsType(parameter) && ParameterTypeChecker.IsYesNo(parameter) && intValue > 1)
                            {
                                return failReportProcessor.ReportFailedParameters(parameter.Element, parameter, value);
                            }

                            // An empty parameter stays empty when the input is 0, for example a
                            // blank cell turned into '0' above, so cleared cells do not start
                            // writing zeros.
                            if (!parameter.HasValue && intValue == 0)
                            {
                                return null;
                            }

                            parameter.Set(intValue);
                        }
                    }
                    else if (storageType == StorageType.Double)
                    {
                        // The current culture is tried first and the invariant culture second. For
                        // example, if the current culture rejects '2.5', the invariant retry reads
                        // it as 2.5. NumberStyles.Any also accepts thousands separators, signs,
                        // currency symbols and exponents.
                        if (double.TryParse(value, NumberStyles.Any, CultureInfo.CurrentCulture, out var doubleValue) ||
                            double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out doubleValue))
                        {
                            if (currentValue == null)
                                currentValue = 0.0;

                            // currentValue už bereme přímo z API
                            double currentDouble = (double)currentValue;

                            // The comparison uses the parsed display value before it is converted
                            // to internal units.
                            if (currentDouble != doubleValue)
                            {
                                // As with integers, an empty parameter stays empty for an input of
                                // zero.
                                if (!parameter.HasValue && doubleValue == 0.0)
                                {
                                    return null;
                                }

                                // Nastavení v internímu formátu Revitu
                                SetDoubleValueAsInternal(parameter, doubleValue);
                            }
                        }
                        else
                        {
                            // Text that neither culture can parse is reported as failed.
                            return failReportProcessor.ReportFailedParameters(parameter.Element, parameter, value);
                        }
                    }
                    else
                    {
                        // Reached for integer storage whose text does not parse. Also reached for
                        // any storage other than integer and double that no earlier branch took,
                        // such as an unmatched element-id parameter.
                        return failReportProcessor.ReportFailedParameters(parameter.Element, parameter, value);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception while resolving or setting is logged with the parameter name,
                // value and element id. It is then turned into a failure row, so the method
                // returns a row instead of throwing.
                ArcLogger.Error($"SetParameter exception: param='{parameter.Definition?.Name}' value='{value}' element={parameter.Element?.Id?.Value}", ex);
                return failReportProcessor.ReportFailedParameters(parameter.Element, parameter, value);
            }

            // Reached after a successful write, or when the stored value already equalled the
            // input.
            return null;
        }
        /// <summary>
        /// Converts a display-unit number to Revit internal units through RevitValueConverter
        /// before setting it. Both SetParameters and SetParameterWithReport write doubles this way.
        /// </summary>
        private static void SetDoubleValueAsInternal(Parameter parameter, double displayValue)
        {
            double internalValue = RevitValueConverter.ToInternal(parameter, displayValue);
            parameter.Set(internalValue);
        }

        /// <summary>
        /// Resolves the workset by id or unique name and writes the integer id. On a first miss it
        /// drops this document's cache entry and rebuilds it once, so a workset created after the
        /// cache was filled can still be found. A second miss returns false for the caller to
        /// report.
        /// </summary>
        private static bool SetWorksetName(this Parameter parameter, string worksetName)
        {
            if (parameter == null)
            {
                throw new ArgumentNullException(nameof(parameter), "Parameter cannot be null.");
            }

            var worksetLookup = GetOrCreateWorksetLookup(parameter.Element.Document);
            if (!TryResolveId(worksetName, worksetLookup.Lookup, out int targetWorksetId))
            {
                lock (WorksetCacheLock) { WorksetLookupCache.Remove(BuildWorksetCacheKey(parameter.Element.Document)); }
                worksetLookup = GetOrCreateWorksetLookup(parameter.Element.Document);
                if (!TryResolveId(worksetName, worksetLookup.Lookup, out targetWorksetId))
                {
                    return false;
                }
            }

            // Returns the result of Set, so a refused write also counts as a failure.
            return parameter.Set(targetWorksetId);
        }

        /// <summary>
        /// Same resolve-and-retry pattern as SetWorksetName, applied to the material lookup. The
        /// resolved id is wrapped in an ElementId before the write.
        /// </summary>
        private static bool SetMaterialName(this Parameter parameter, string materialName)
        {
            if (parameter == null)
            {
                throw new ArgumentNullException(nameof(parameter), "Parameter cannot be null.");
            }

            var materialLookup = GetOrCreateMaterialLookup(parameter.Element.Document);
            if (!TryResolveId(materialName, materialLookup.Lookup, out int targetMaterialId))
            {
                // The key comes from BuildWorksetCacheKey, the same builder
                // GetOrCreateMaterialLookup uses, so this removes exactly the entry that the
                // rebuild below replaces.
                lock (MaterialCacheLock) { MaterialLookupCache.Remove(BuildWorksetCacheKey(parameter.Element.Document)); }
                materialLookup = GetOrCreateMaterialLookup(parameter.Element.Document);
                if (!TryResolveId(materialName, materialLookup.Lookup, out targetMaterialId))
                {
                    return false;
                }
            }

            return parameter.Set(new ElementId(targetMaterialId));
        }

        /// <summary>
        /// Level counterpart of SetMaterialName, with the same single retry on a missed name.
        /// </summary>
        private static bool SetLevelName(this Parameter parameter, string levelName)
        {
            if (parameter == null)
            {
                throw new ArgumentNullException(nameof(parameter), "Parameter cannot be null.");
            }

            var levelLookup = GetOrCreateLevelLookup(parameter.Element.Document);
            if (!TryResolveId(levelName, levelLookup.Lookup, out int targetLevelId))
            {
                lock (LevelCacheLock) { LevelLookupCache.Remove(BuildWorksetCacheKey(parameter.Element.Document)); }
                levelLookup = GetOrCreateLevelLookup(parameter.Element.Document);
                if (!TryResolveId(levelName, levelLookup.Lookup, out targetLevelId))
                {
                    return false;
                }
            }

            return parameter.Set(new ElementId(targetLevelId));
        }

        /// <summary>
        /// Phase values get extra handling before the lookup. Blank text and text matching the
        /// current display value both return true without writing. The none-words set the reference
        /// to InvalidElementId.
        /// </summary>
        private static bool SetPhaseName(this Parameter parameter, string phaseName)
        {
            if (parameter == null)
            {
                throw new ArgumentNullException(nameof(parameter), "Parameter cannot be null.");
            }

            if (string.IsNullOrWhiteSpace(phaseName))
            {
                return true;
            }

            if (AreDisplayValuesEquivalent(parameter.AsValueString(), phaseName))
            {
                return true;
            }

            var normalized = NormalizeKey(phaseName);
            if (normalized == "zadna" || normalized == "none" || normalized == "<none>")
            {
                return parameter.Set(ElementId.InvalidElementId);
            }

            var phaseLookup = GetOrCreatePhaseLookup(parameter.Element.Document);
            if (!TryResolveId(phaseName, phaseLookup.Lookup, out int targetPhaseId))
            {
                lock (PhaseCacheLock) { PhaseLookupCache.Remove(BuildWorksetCacheKey(parameter.Element.Document)); }
                phaseLookup = GetOrCreatePhaseLookup(parameter.Element.Document);
                if (!TryResolveId(phaseName, phaseLookup.Lookup, out targetPhaseId))
                {
                    return false;
                }
            }

            return parameter.Set(new ElementId(targetPhaseId));
        }

        /// <summary>
        /// Resolution order is: a bare integer present in ById, then the number after the last '|',
        /// then a name match that ignores case. Example: with level id 311 present, '311' and
        /// 'Level 1|311' both give 311, while 'Level 1' gives 311 only if no other element has that
        /// name. A number missing from ById falls through to the name lookup. resolvedId is 0 on
        /// every false return.
        /// </summary>
        private static bool TryResolveId(string value, NameIdLookup lookup, out int resolvedId)
        {
            resolvedId = 0;

            if (lookup == null || string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            var raw = value.Trim();
            if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int id) &&
                lookup.ById.ContainsKey(id))
            {
                resolvedId = id;
                return true;
            }

            // Only the last segment is parsed, so a name containing '|' still resolves when the id
            // follows the final pipe; 'A|B|42' gives 42 if that id exists.
            var pipeParts = raw.Split('|');
            if (pipeParts.Length > 1 &&
                int.TryParse(pipeParts[pipeParts.Length - 1].Trim(),
                             NumberStyles.Integer,
                             CultureInfo.InvariantCulture,
                             out id) &&
                lookup.ById.ContainsKey(id))
            {
                resolvedId = id;
                return true;
            }

            // The name match trims the text and ignores case but keeps diacritics, unlike the
            // function aliases.
            if (!lookup.ByName.TryGetValue(raw, out var matches) || matches.Count == 0)
            {
                return false;
            }

            if (matches.Count > 1)
            {
                // Ambiguous name, skip assignment
                return false;
            }

            resolvedId = matches[0];
            return true;
        }

        /// <summary>
        /// Only user worksets are indexed, so other workset kinds never resolve by name or id.
        /// </summary>
        private static WorksetLookup GetOrCreateWorksetLookup(Document document)
        {
            if (document == null)
            {
                throw new ArgumentNullException(nameof(document));
            }

            var cacheKey = BuildWorksetCacheKey(document);
            // The whole build runs under the lock, so concurrent callers for one document build
            // the lookup only once. Entries are rebuilt when a value fails to resolve, so items
            // added later are found.
            lock (WorksetCacheLock)
            {
                if (WorksetLookupCache.TryGetValue(cacheKey, out var cachedLookup))
                {
                    return cachedLookup;
                }

                var builtLookup = new WorksetLookup();
                var worksets = new FilteredWorksetCollector(document)
                    .OfKind(WorksetKind.UserWorkset)
                    .Cast<Workset>();

                foreach (var workset in worksets)
                {
                    // Workset ids come from IntegerValue, while the other lookups go through
                    // ToIntId.
                    int id = workset.Id.IntegerValue;
                    string name = workset.Name ?? string.Empty;
                    AddToLookup(builtLookup.Lookup, id, name);
                }

                // The built lookup is stored under the key and is only removed by the retry in
                // SetWorksetName.
                WorksetLookupCache[cacheKey] = builtLookup;
                return builtLookup;
            }
        }

        /// <summary>
        /// Builds or returns the per-document material index in the same way as the workset index.
        /// MaterialCacheLock is held for the whole collection pass, so a second caller waits
        /// instead of building a duplicate.
        /// </summary>
        private static MaterialLookup GetOrCreateMaterialLookup(Document document)
        {
            if (document == null)
            {
                throw new ArgumentNullException(nameof(document));
            }

            var cacheKey = BuildWorksetCacheKey(document);
            lock (MaterialCacheLock)
            {
                if (MaterialLookupCache.TryGetValue(cacheKey, out var cachedLookup))
                {
                    return cachedLookup;
                }

                var builtLookup = new MaterialLookup();
                var materials = new FilteredElementCollector(document)
                        .OfClass(typeof(Material))
                        .Cast<Material>();

                foreach (var material in materials)
                {
                    if (material == null)
                    {
                        continue;
                    }

                    AddToLookup(
                        builtLookup.Lookup,
                        ToIntId(material.Id),
                        material.Name ?? string.Empty);
                }

                MaterialLookupCache[cacheKey] = builtLookup;
                return builtLookup;
            }
        }

        /// <summary>
        /// Level index built from every Level element in the document and cached under
        /// LevelCacheLock.
        /// </summary>
        private static LevelLookup GetOrCreateLevelLookup(Document document)
        {
            if (document == null)
            {
                throw new ArgumentNullException(nameof(document));
            }

            var cacheKey = BuildWorksetCacheKey(document);
            lock (LevelCacheLock)
            {
                if (LevelLookupCache.TryGetValue(cacheKey, out var cachedLookup))
                {
                    return cachedLookup;
                }

                var builtLookup = new LevelLookup();
                var levels = new FilteredElementCollector(document)
                    .OfClass(typeof(Level))
                    .Cast<Level>();

                foreach (var level in levels)
                {
                    if (level == null)
                    {
                        continue;
                    }

                    AddToLookup(
                        builtLookup.Lookup,
                        ToIntId(level.Id),
                        level.Name ?? string.Empty);
                }

                LevelLookupCache[cacheKey] = builtLookup;
                return builtLookup;
            }
        }

        /// <summary>
        /// Adds one id-name pair. ById keeps the last name written for an id, while ByName appends.
        /// Two ids named 'Level 1' therefore give a list of two, and TryResolveId treats that name
        /// as ambiguous. The callers replace null names with empty text before calling.
        /// </summary>
        private static void AddToLookup(NameIdLookup lookup, int id, string name)
        {
            lookup.ById[id] = name;
            if (!lookup.ByName.TryGetValue(name, out var ids))
            {
                ids = new List<int>();
                lookup.ByName[name] = ids;
            }

            ids.Add(id);
        }

        /// <summary>
        /// Phase index built from document.Phases rather than from a collector, using the same
        /// lock-and-cache pattern.
        /// </summary>
        private static PhaseLookup GetOrCreatePhaseLookup(Document document)
        {
            if (document == null)
            {
                throw new ArgumentNullException(nameof(document));
            }

            var cacheKey = BuildWorksetCacheKey(document);
            lock (PhaseCacheLock)
            {
                if (PhaseLookupCache.TryGetValue(cacheKey, out var cachedLookup))
                {
                    return cachedLookup;
                }

                var builtLookup = new PhaseLookup();
                foreach (Phase phase in document.Phases)
                {
                    if (phase == null)
                    {
                        continue;
                    }

                    AddToLookup(
                        builtLookup.Lookup,
                        ToIntId(phase.Id),
                        phase.Name ?? string.Empty);
                }

                PhaseLookupCache[cacheKey] = builtLookup;
                return builtLookup;
            }
        }

        /// <summary>
        /// Key used by all four caches. It combines the document object's hash code with the title
        /// and path, so entries differ by document object, title and path. An unsaved document with
        /// an empty path still gets a key.
        /// </summary>
        private static string BuildWorksetCacheKey(Document document)
        {
            var path = document.PathName ?? string.Empty;
            var title = document.Title ?? string.Empty;
            return $"{document.GetHashCode()}|{title}|{path}";
        }

        /// <summary>
        /// Resolves the target function and checks it against FunctionParameterPolicy for the
        /// element's category id, passing null when the element or category is missing. It then
        /// writes the enum's integer value. Unparseable text and a function not allowed for the
        /// category both return false.
        /// </summary>
        private static bool SetFunctionName(this Parameter parameter, string functionName)
        {
            if (parameter == null)
            {
                throw new ArgumentNullException(nameof(parameter), "Parameter cannot be null.");
            }

            if (AreDisplayValuesEquivalent(parameter.AsValueString(), functionName))
            {
                return true;
            }

            if (!TryParseFunctionValue(functionName, out FunctionsList targetFunction))
            {
                return false;
            }

            var allowedFunctions = FunctionParameterPolicy.GetAllowedFunctionsForCategory(
                parameter.Element?.Category?.Id != null ? ToIntId(parameter.Element.Category.Id) : (int?)null);

            if (!allowedFunctions.Contains(targetFunction))
            {
                return false;
            }

            int targetFunctionId = (int)targetFunction;
            return parameter.Set(targetFunctionId);
        }

        /// <summary>
        /// Tries, in order: an enum name ignoring case, a normalised alias, a defined numeric enum
        /// value, and a defined number after the last '|'. The output value has no meaning when
        /// false is returned.
        /// </summary>
        private static bool TryParseFunctionValue(string functionValue, out FunctionsList function)
        {
            function = FunctionsList.Interior;
            if (string.IsNullOrWhiteSpace(functionValue))
            {
                return false;
            }

            var normalized = functionValue.Trim();

            // 1) Existing enum name, e.g. Interior/Exterior/Retaining...
            if (Enum.TryParse(normalized, true, out function))
            {
                return true;
            }

            // 2) Human-friendly aliases (including Czech labels)
            var aliasKey = NormalizeKey(normalized);
            // Example of the alias step: ' Vnější ' trims to 'Vnější', decomposes, drops its
            // accent marks and lowercases to 'vnejsi', which maps to Exterior.
            if (!string.IsNullOrEmpty(aliasKey) && FunctionAliases.TryGetValue(aliasKey, out function))
            {
                return true;
            }

            // 3) Direct numeric id as fallback
            if (int.TryParse(normalized, NumberStyles.Integer, CultureInfo.InvariantCulture, out int id) &&
                Enum.IsDefined(typeof(FunctionsList), id))
            {
                function = (FunctionsList)id;
                return true;
            }

            // 4) Categorical parameter storage "EnumValue|id"
            var pipeParts = normalized.Split('|');
            if (pipeParts.Length > 1 &&
                int.TryParse(pipeParts[pipeParts.Length - 1].Trim(),
                             NumberStyles.Integer,
                             CultureInfo.InvariantCulture,
                             out id) &&
                Enum.IsDefined(typeof(FunctionsList), id))
            {
                function = (FunctionsList)id;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Compares after trimming and ignoring case. Null and whitespace-only text both become
        /// empty, so null and '  ' count as equal.
        /// </summary>
        private static bool AreDisplayValuesEquivalent(string currentValue, string importValue)
        {
            var current = NormalizeDisplayValue(currentValue);
            var incoming = NormalizeDisplayValue(importValue);
            return string.Equals(current, incoming, StringComparison.OrdinalIgnoreCase);
        }

        private static string NormalizeDisplayValue(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            return value.Trim();
        }

        /// <summary>
        /// Produces the key used for function aliases and phase none-words. It trims, decomposes to
        /// FormD, drops non-spacing marks, lowercases with invariant rules and recomposes to FormC.
        /// Blank input gives empty text, which never matches an alias.
        /// </summary>
        private static string NormalizeKey(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            var normalized = value.Trim().Normalize(NormalizationForm.FormD);
            var builder = new System.Text.StringBuilder(normalized.Length);

            foreach (var c in normalized)
            {
                var category = CharUnicodeInfo.GetUnicodeCategory(c);
                if (category != UnicodeCategory.NonSpacingMark)
                {
                    builder.Append(char.ToLowerInvariant(c));
                }
            }

            return builder.ToString().Normalize(NormalizationForm.FormC);
        }

        /// <summary>
        /// Narrows the 64-bit ElementId value to the int keys used by the lookups and the function
        /// policy.
        /// </summary>
        private static int ToIntId(ElementId id)
        {
            return (int)id.Value;
        }
    }
}
