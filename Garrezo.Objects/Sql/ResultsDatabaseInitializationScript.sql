CREATE TABLE DatabaseState (SchemaVersion INTEGER NOT NULL, LastWritten INTEGER);
CREATE TABLE ChannelContextInfo (ChannelContextId INTEGER PRIMARY KEY AUTOINCREMENT, SubjectChannelId INTEGER NOT NULL, AlgorithmId INTEGER NOT NULL, ChannelLabel TEXT, AlgorithmLabel TEXT);
CREATE TABLE ChannelParameter (ChannelParameterId INTEGER PRIMARY KEY AUTOINCREMENT, ChannelContextId INTEGER NOT NULL REFERENCES ChannelContextInfo (ChannelContextId), ParameterId INTEGER NOT NULL, Name TEXT, Unit TEXT, UNIQUE (ChannelContextId, ParameterId));
CREATE TABLE ReductionStatistic (StatisticId INTEGER PRIMARY KEY, Name TEXT, ChannelParameterId INTEGER);
CREATE TABLE ReductionDataInterval (ReductionIntervalId INTEGER PRIMARY KEY AUTOINCREMENT, StartTime INTEGER NOT NULL, EndTime INTEGER NOT NULL, Label TEXT, IsAverage TEXT NOT NULL);
CREATE INDEX ReductionDataIntervalTimes ON ReductionDataInterval (IsAverage, StartTime, EndTime);
CREATE TABLE ReductionResult (ChannelParameterId INTEGER NOT NULL, StatisticId INTEGER, ReductionIntervalId INTEGER NOT NULL, Value REAL);
CREATE INDEX ReductionResultInterval ON ReductionResult (ReductionIntervalId, ChannelParameterId, StatisticId);
