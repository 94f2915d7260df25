// Stand-in for the host's reader of the collector's sample database: it reads a SQLite file laid
// out as stubs/dbloader.sql through Mono.Data.Sqlite.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Common;
using Intel.DCA.Common;
using Intel.DCA.CommonViz;
using Mono.Data.Sqlite;

namespace Common
{
    public class MetricValue
    {
        public ulong ival;
        public string sval;
    }

    public class SampleData
    {
        public DateTime TIME_STAMP_UTC;
        public long TIME_STAMP_IN_ELAPSED_TIME_IN_MS;
        public List<MetricValue> Metrics = new List<MetricValue>();
        public Dictionary<MetricsMap.metrics, int> MetricsIdtoIndex = new Dictionary<MetricsMap.metrics, int>();
    }
}

namespace Intel.DCA.Utilities
{
    public class DIRECT_DB_ACCESS
    {
        const string query = "SELECT s.id, s.time_utc, s.elapsed_ms, v.metric, v.ival, v.sval"
            + " FROM samples s LEFT JOIN metric_values v ON v.sample_id = s.id ORDER BY s.time_utc, s.id";

        /// <summary>
        /// Returns every sample in time order, each holding the values of the metrics that
        /// metricsList names.
        /// </summary>
        public List<SampleData> GetSampleData(string path, SvcLogger logger, MetricsList metricsList)
        {
            var wanted = new HashSet<string>(metricsList.GetMetricStrings());
            var samples = new List<SampleData>();
            // SQLite opens the file itself, so the host's Windows separators are turned into this
            // machine's.
            var source = path.Replace('\\', Path.DirectorySeparatorChar);
            using (var connection = new SqliteConnection("Data Source=" + source + ";Read Only=True"))
            using (var command = new SqliteCommand(query, connection))
            {
                connection.Open();
                using (var reader = command.ExecuteReader())
                {
                    SampleData sample = null;
                    long id = 0;
                    while (reader.Read())
                    {
                        if (sample == null || reader.GetInt64(0) != id)
                        {
                            id = reader.GetInt64(0);
                            sample = new SampleData
                            {
                                TIME_STAMP_UTC = DateTime.Parse(reader.GetString(1), CultureInfo.InvariantCulture,
                                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal),
                                TIME_STAMP_IN_ELAPSED_TIME_IN_MS = reader.GetInt64(2),
                            };
                            samples.Add(sample);
                        }
                        if (reader.IsDBNull(3) || !wanted.Contains(reader.GetString(3)))
                            continue;
                        sample.MetricsIdtoIndex[(MetricsMap.metrics)Enum.Parse(typeof(MetricsMap.metrics), reader.GetString(3))] = sample.Metrics.Count;
                        sample.Metrics.Add(new MetricValue
                        {
                            ival = reader.IsDBNull(4) ? 0 : (ulong)reader.GetInt64(4),
                            sval = reader.IsDBNull(5) ? null : reader.GetString(5),
                        });
                    }
                }
            }
            return samples;
        }
    }
}
