/*
 * Defines the report layout persisted as a data contract: a file name, one summary sheet, one
 * group sheet and a pivot-table flag, plus a status object used while a workbook is generated.
 * GetDefaultReportConfig builds both sheets from the search and review configuration. Upgrade
 * rewrites the header tables of a stored layout so their field lists match the current set.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Garrezo.AdvancedSearch.Models.Configuration;
using Garrezo.AdvancedSearch.Helpers;
namespace Garrezo.AdvancedSearch.Models.DomainModel
{
    [DataContract]
    public class ReportConfig              //Base object to be stored in config file
    {
        [DataMember]
        public string File { get; set; }
        [DataMember]
        public SummarySheet SummarySheet { get; set; }
        [DataMember]
        public GroupSheet GroupSheet { get; set; }
        /// <summary>
        /// A plain new instance has false here; only GetDefaultReportConfig sets it to true.
        /// </summary>
        [DataMember]
        public bool PivotTableCompatible { get; set; }

        /// <summary>
        /// File is left null; each sheet factory adds one element of every kind it supports,
        /// numbered as the first in its series.
        /// </summary>
        public static ReportConfig GetDefaultReportConfig(ISearchConfig searchConfig, IReviewConfig reviewConfig)
        {
            return new ReportConfig()
            {
                SummarySheet = SummarySheet.GetDefaultSummarySheet(searchConfig, reviewConfig),                
                GroupSheet = GroupSheet.GetDefaultGroupSheet(searchConfig, reviewConfig),
                PivotTableCompatible = true
            };
        }

        /// <summary>
        /// A missing sheet or header table list is skipped, so a partly filled config does not
        /// throw. Each header table is told which sheet kind holds it because Summary drops
        /// RawFileLength while Group keeps it.
        /// </summary>
        public void Upgrade()
        {
            if (this.SummarySheet != null && this.SummarySheet.HeaderTables != null)
            {
                foreach (var ht in this.SummarySheet.HeaderTables)
                {
                    ht.Upgrade(ReportSheetType.Summary);
                }
            }
            if (this.GroupSheet != null && this.GroupSheet.HeaderTables != null)
            {
                foreach (var ht in this.GroupSheet.HeaderTables)
                {
                    ht.Upgrade(ReportSheetType.Group);
                }
            }
        }
    }
    public class ReportGenerationStatus
    {
        public ReportGenerationStatusType Status { get; set; }
        public List<string> SheetsTruncated { get; private set; }
        public List<string> TablesTruncated { get; private set; }
        public string WorkbookName { get; private set; }

        /// <summary>
        /// Starts as a success with empty truncation lists; their setters are private, but the
        /// lists themselves can still be appended to.
        /// </summary>
        public ReportGenerationStatus(string wbk)
        {
            this.WorkbookName = wbk;
            this.SheetsTruncated = new List<string>();
            this.TablesTruncated = new List<string>();
            this.Status = ReportGenerationStatusType.Sucess;
        }
    }
}
