namespace Garrezo.Objects
{
    /// <summary>
    /// Statements of the results database shard (tables of ResultsDatabaseInitializationScript.sql).
    /// Averaging intervals are the ReductionDataInterval rows with IsAverage 'True'; their results
    /// are ReductionResult rows without a statistic.
    /// </summary>
    internal static class QueryConstants
    {
        public const string LogDateTimeFormat = "yyyy-MM-dd HH:mm:ss.fff";
        public const string InClauseEnd = ")";
        public const string GetLastPrimaryKey = "SELECT last_insert_rowid()";

        public const string QueryCurrentDatabaseSchemaVersion = "SELECT SchemaVersion FROM DatabaseState";
        public const string GenericPopulateDatabaseStateCommand = "DELETE FROM DatabaseState; INSERT INTO DatabaseState (SchemaVersion, LastWritten) VALUES (@schemaVersion, @lastWritten)";
        public const string LoadChannelContextInfoQuery = "SELECT ChannelContextId, SubjectChannelId, AlgorithmId FROM ChannelContextInfo";

        public const string ChannelParameterInsertCommand = "INSERT INTO ChannelContextInfo (SubjectChannelId, AlgorithmId, ChannelLabel, AlgorithmLabel) VALUES (@subjectChannelId, @channelIndex, @channelLabel, @algorithmLabel)";
        public const string ChannelParameterSelectCommand = "SELECT ChannelContextId FROM ChannelContextInfo WHERE SubjectChannelId = @subjectChannelId AND AlgorithmId = @channelIndex";
        public const string ChannelParameterLabelsQuery = "SELECT pr.Name, pr.Unit, cci.ChannelLabel, cci.AlgorithmLabel, pr.ParameterId, cci.SubjectChannelId FROM ChannelParameter pr JOIN ChannelContextInfo cci ON pr.ChannelContextId = cci.ChannelContextId WHERE cci.ChannelContextId = {0} ORDER BY pr.ParameterId";
        public const string StatisticNamesSelectCommand = "SELECT pr.ParameterId, pr.Unit FROM ChannelParameter pr JOIN ChannelContextInfo cci ON pr.ChannelContextId = cci.ChannelContextId WHERE cci.SubjectChannelId = @subjectChannelId AND cci.AlgorithmId = @channelIndex";

        public const string SortedStatInsertCommand = "INSERT INTO ChannelParameter (ChannelContextId, ParameterId, Name, Unit) VALUES (@configurationChannelId, @statID, @statName, @resultType)";
        public const string SortedStatSelectCommand = "SELECT ChannelParameterId FROM ChannelParameter WHERE ChannelContextId = @channelContextId AND ParameterId = @statID";
        public const string SortedStatUpdateCommand = "UPDATE ChannelParameter SET Unit = @updatedResultType WHERE ChannelContextId = @configurationChannelId AND ParameterId = @statID";
        public const string SortedStatIdSelectCommand = "SELECT StatisticId FROM ReductionStatistic WHERE StatisticId = @sortedStatId";
        public const string SortedStatNameUpdateCommand = "INSERT OR REPLACE INTO ReductionStatistic (StatisticId, Name) VALUES (@sortedStatId, @sortedStatName)";

        public const string AveragingIntervalInsertCommand = "INSERT INTO ReductionDataInterval (StartTime, EndTime, IsAverage) VALUES (@intervalStart, @intervalEnd, 'True')";
        public const string AveragingIntervalSelectCommand = "SELECT ReductionIntervalId FROM ReductionDataInterval WHERE IsAverage = 'True' AND StartTime = @startTime AND EndTime = @endTime";
        public const string AveragingIntervalIdsInRangeCommand = "SELECT ReductionIntervalId FROM ReductionDataInterval WHERE IsAverage = 'True' AND StartTime >= @startTime AND EndTime <= @endTime";
        public const string AverageIntervalIdsCommand = "SELECT ReductionIntervalId FROM ReductionDataInterval WHERE IsAverage = 'True' ORDER BY StartTime, EndTime";
        public const string AverageIntervalIdsInRangeCommand = "SELECT ReductionIntervalId FROM ReductionDataInterval WHERE IsAverage = 'True' AND StartTime >= $startticks AND EndTime <= $endticks ORDER BY StartTime, EndTime";

        public const string ReductionIntervalInsertCommand = "INSERT INTO ReductionDataInterval (StartTime, EndTime, Label, IsAverage) VALUES (@intervalStart, @intervalEnd, @intervalLabel, 'False')";
        public const string ReductionIntervalSelectCommand = "SELECT ReductionIntervalId FROM ReductionDataInterval WHERE IsAverage = 'False' AND StartTime = @startTime AND EndTime = @endTime AND Label IS @label";
        public const string ReductionIntervalIdsInRangeCommand = "SELECT ReductionIntervalId FROM ReductionDataInterval WHERE IsAverage = 'False' AND StartTime >= @startTime AND EndTime <= @endTime";
        public const string LabeledReductionIntervalIdsInRangeCommand = "SELECT ReductionIntervalId FROM ReductionDataInterval WHERE IsAverage = 'False' AND StartTime >= @startTime AND EndTime <= @endTime AND Label = @label";

        public const string InsertAverageResultCommand = "DELETE FROM ReductionResult WHERE ChannelParameterId = @channelParameterId AND ReductionIntervalId = @reductionIntervalId AND StatisticId IS NULL; INSERT INTO ReductionResult (ChannelParameterId, StatisticId, ReductionIntervalId, Value) VALUES (@channelParameterId, NULL, @reductionIntervalId, @reductionValue)";
        public const string InsertReductionResultCommand = "DELETE FROM ReductionResult WHERE ChannelParameterId = @channelParameterId AND ReductionIntervalId = @reductionIntervalId AND StatisticId = @sortedStatisticId; INSERT INTO ReductionResult (ChannelParameterId, StatisticId, ReductionIntervalId, Value) VALUES (@channelParameterId, @sortedStatisticId, @reductionIntervalId, @reductionValue)";

        // Averaged rows of one interval; {0} the channel context ids, {1} their order (SelectRowFields ... ConcludeSingleRowWithWhereClause).
        public const string ShortGetAverageDataCommand = "SELECT di.StartTime, di.EndTime, ar.Value, di.ReductionIntervalId, cci.SubjectChannelId, pr.ParameterId FROM ReductionResult ar JOIN ChannelParameter pr ON ar.ChannelParameterId = pr.ChannelParameterId JOIN ReductionDataInterval di ON di.ReductionIntervalId = ar.ReductionIntervalId JOIN ChannelContextInfo cci ON pr.ChannelContextId = cci.ChannelContextId WHERE cci.ChannelContextId IN ( {0} ) AND ar.StatisticId IS NULL AND ar.ReductionIntervalId = @reductionIntervalId ORDER BY {1}, pr.ParameterId";
        public const string LongGetAverageDataCommand = ShortGetAverageDataCommand;
        public const string SelectRowFields = "CASE cci.ChannelContextId";
        public const string ChannelContextIdMatchesParameterFormat = " WHEN {0} THEN {1}";
        public const string ConcludeSingleRowWithWhereClause = " END";

        public const string MinTimeFromReductionResultCommand = "SELECT MIN(StartTime) FROM ReductionDataInterval WHERE IsAverage = 'False'";
        public const string MaxTimeFromReductionResultCommand = "SELECT MAX(EndTime) FROM ReductionDataInterval WHERE IsAverage = 'False'";
        public const string MinTimeFromReductionAverageCommand = "SELECT MIN(StartTime) FROM ReductionDataInterval WHERE IsAverage = 'True'";
        public const string MaxTimeFromReductionAverageCommand = "SELECT MAX(EndTime) FROM ReductionDataInterval WHERE IsAverage = 'True'";

        public const string ResultsExistForChannelsQuery = "SELECT EXISTS (SELECT 1 FROM ReductionResult ar JOIN ChannelParameter pr ON ar.ChannelParameterId = pr.ChannelParameterId JOIN ChannelContextInfo cci ON pr.ChannelContextId = cci.ChannelContextId WHERE cci.SubjectChannelId IN ({0}))";

        public const string DeleteAverageResultsForIntervals = "DELETE FROM ReductionResult WHERE ReductionIntervalId IN (";
        public const string DeleteAveragingIntervals = "DELETE FROM ReductionDataInterval WHERE ReductionIntervalId IN (";
        public const string DeleteReductionResultsForIntervals = "DELETE FROM ReductionResult WHERE ReductionIntervalId IN (";
        public const string DeleteReductionIntervals = "DELETE FROM ReductionDataInterval WHERE ReductionIntervalId IN (";
        public const string DeleteAverageResultsForStatistic = "DELETE FROM ReductionResult WHERE ChannelParameterId = @statisticId AND StatisticId IS NULL";

        public const string ConcludeReductionResultAndReductionIntervalCascadeDelete = "DELETE FROM ReductionResult; DELETE FROM ReductionDataInterval";
        public const string ConcludeChannelParameterAndChannelContextWithStatisticCascadeDelete = "DELETE FROM ReductionStatistic; DELETE FROM ChannelParameter; DELETE FROM ChannelContextInfo";
        public const string DeleteTemporaryStatistics = "DELETE FROM ReductionStatistic WHERE ChannelParameterId IS NOT NULL AND ChannelParameterId NOT IN (SELECT ChannelParameterId FROM ChannelParameter)";
        public const string DeleteTemporaryChannel = "DELETE FROM ChannelContextInfo WHERE ChannelContextId NOT IN (SELECT ChannelContextId FROM ChannelParameter)";
        public const string DeleteAllOldReductionData = "DELETE FROM ReductionResult WHERE StatisticId IS NOT NULL";
        public const string DeleteAllOldAverageData = "DELETE FROM ReductionResult WHERE StatisticId IS NULL";
        public const string DeleteAllOldReductionIntervals = "DELETE FROM ReductionDataInterval WHERE IsAverage = 'False'";
        public const string DeleteAllOldAveragingIntervals = "DELETE FROM ReductionDataInterval WHERE IsAverage = 'True'";
    }
}
