-- Schema of one weekly telemetry assessment shard: the tables TelemetryDatabaseShard writes and reads.
-- Telemetry timestamps are device time_t seconds; DatabaseInfo and Configuration times are DateTime ticks.
CREATE TABLE DatabaseInfo (VersionId INTEGER, CreateDate INTEGER, StartDate INTEGER);
CREATE TABLE ImplantSensorData (ImplantId INTEGER, Timestamp INTEGER, TrxBeaconId INTEGER, ImplantRssi INTEGER,
    Trx1 INTEGER, Trx1Rssi INTEGER, Trx2 INTEGER, Trx2Rssi INTEGER, Trx3 INTEGER, Trx3Rssi INTEGER,
    RetryCounts INTEGER, TxOnTime INTEGER, RxOnTime INTEGER, ActiveOnTime INTEGER, StandbyOnTime INTEGER);
CREATE INDEX ImplantSensorDataTime ON ImplantSensorData (Timestamp, ImplantId);
CREATE TABLE DspImplantStats (ImplantId INTEGER, Timestamp INTEGER, SensorHeaderGood INTEGER, SensorHeaderBad INTEGER,
    NetSlotCountGood INTEGER, NetSlotCountBad INTEGER, NetNonSlotGood INTEGER, NetNonSlotBad INTEGER,
    RetriesRequested INTEGER, RetriesGood INTEGER, RetriesBad INTEGER);
CREATE INDEX DspImplantStatsTime ON DspImplantStats (Timestamp, ImplantId);
CREATE TABLE Configuration (Timestamp INTEGER, Comment TEXT, ConfigXml TEXT);
CREATE TABLE GeneralMessages (Timestamp INTEGER, Message_Code INTEGER, Device_Id INTEGER, Message TEXT);
CREATE INDEX GeneralMessagesTime ON GeneralMessages (Timestamp, Device_Id);
