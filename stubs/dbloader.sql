-- The plainest layout of the collector's sample database that stubs/DIRECT_DB_ACCESS.cs reads.
-- time_utc is text such as '2026-12-13 10:00:00'; metric is a name of MetricsMap.metrics.
CREATE TABLE samples (id INTEGER PRIMARY KEY, time_utc TEXT NOT NULL, elapsed_ms INTEGER NOT NULL);
CREATE TABLE metric_values (sample_id INTEGER NOT NULL REFERENCES samples (id), metric TEXT NOT NULL, ival INTEGER, sval TEXT);
