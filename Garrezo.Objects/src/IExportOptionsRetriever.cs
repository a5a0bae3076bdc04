/*
 * Read-only export choices: whole experiment or definition only, an optional start and end
 * date-time filter, inclusion of the experiment log, the subjects to export, and aggregate,
 * pivot-compatible and per-subject sheet layouts.
 */
using System;
using System.Collections.Generic;

namespace Garrezo.Objects
{
    public interface IExportOptionsRetriever
    {
        bool ExportEntireExperiment { get; }
        bool ExportOnlyDefinition { get; }
        bool ExportDateTimeFilter { get; }
        DateTime StartDateTime { get; }
        DateTime EndDateTime { get; }
        bool IncludeExperimentLog { get; }
        IEnumerable<Subject> SubjectsToExport { get; }
        bool AggregateExport { get; }
        bool PivotCompatibleSheets { get; }
        bool SubjectSheets { get; }
    }
}
