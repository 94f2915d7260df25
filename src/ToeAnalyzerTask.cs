/*
 * Reads per-sample metrics from the collector's dbloader database, splits them into rows tagged
 * with a foreground process, and writes those rows to a comma-delimited .td5 file. Execute walks
 * the samples once in time order. For each core it calls calculate_turbo_time to get that core's
 * turbo share of the sample, and it adds C0 and turbo time, core temperatures, package power and
 * GT frequency into the current ToeDataRow. A row closes when a sample carries foreground pid data
 * or when the gap between two samples is out of range. Execute fills the header field and the
 * pid_to_process map before calling log_toe_data last, and log_toe_data reads both while
 * formatting each line.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using AnalyzerTask;
using Intel.DCA.CommonViz;
using Intel.DCA.Utilities;
using Intel.DCA.Common;
using SvcLogger = Intel.DCA.Common.SvcLogger;

namespace ToeAnalyzer
{
    /// <summary>
    /// Analyzer task whose Execute builds and writes the TOE table; it reads the core count, the
    /// frequency used as the turbo threshold and the db loader flag from Analyzer.globalData.
    /// </summary>
    public class ToeAnalyzerTask : AnalyzerTask.AnalyzerTaskBase
    {
        /// <summary>
        /// Identifier handed to the base constructor.
        /// </summary>
        public const string ID = "ToeAnalyzerTask";
        
        /// <summary>
        /// Upper limit on the gap between two samples; a larger gap, or one of zero or less, closes
        /// the current row instead of being added to it.
        /// </summary>
        const int threshold_time_in_ms = 10 * 1000; // 10 seconds

        // -------------------------------------------------------------------------
        // #file name
        // -------------------------------------------------------------------------
        public const string file_prefix = "toe";
        /// <summary>
        /// Extension of the output file; log_toe_data appends it after the prefix and a timestamp.
        /// </summary>
        internal static readonly String WRITE_TDT_V5_EXT = ".td5";
        /// <summary>
        /// Separator used between fields in both header lines and data lines; fields are joined
        /// with it and not quoted.
        /// </summary>
        const string DELIMITER = ",";
        /// <summary>
        /// Names for the first nineteen fields of each data line, in the order log_toe_data writes
        /// them; moving or adding a name here needs the matching change in the row builder.
        /// </summary>
        internal const string toe_header = "[TOE]Utc_start_time,Utc_end_time,Pid,ProcessName,s0_time,Core_temp_0_avg,Core_temp_1_avg,Core_temp_2_avg,Core_temp_3_avg,Core_temp_max,Core0_turbo_ms,Core1_turbo_ms,Core0_c0_ms,Core1_c0_ms,Pkg_power_mw,Gt_c0_ms,Gt_Freq_Avg,Gt_Freq_min,Gt_Freq_max";
        /// <summary>
        /// Eight extra column names that are always written after the base names; data lines fill
        /// them only when ncores is at least 8 and otherwise leave them empty, so the field count
        /// still matches.
        /// </summary>
        internal const string toe_header_quad_core_extra = "Core_temp_4_avg,Core_temp_5_avg,Core_temp_6_avg,Core_temp_7_avg,Core3_turbo_ms,Core4_turbo_ms,Core3_c0_ms,Core4_c0_ms";

        /// <summary>
        /// Maps a pid to the first non-empty, non-"NULL" foreground name seen for it during
        /// Execute. log_toe_data uses it to fill the name of rows whose own name is "NULL" or
        /// empty. It lives on the instance, so entries from an earlier Execute on the same task
        /// object remain.
        /// </summary>
        internal Dictionary<UInt64, string> pid_to_process;
        /// <summary>
        /// Interval bounds for the first header section; Execute sets them just before calling
        /// log_toe_data, which reads them.
        /// </summary>
        HeaderV5 header = new HeaderV5();

        /// <summary>
        /// Passes the id, dependencies and parameter string to AnalyzerTaskBase.
        /// </summary>
        public ToeAnalyzerTask(List<string> dependencies, string paramString = null)
            : base(ID, dependencies, paramString)
        {
            // Starts empty; only Execute adds entries.
            pid_to_process = new Dictionary<UInt64, string>();
        }

        /// <summary>
        /// Returns the milliseconds of one sample interval spent above CpuFrequency. It treats the
        /// frequency as moving from prev_inst_freq to current_inst_freq, with current_avg_freq as
        /// the mean over the interval. f_f is the share of the interval given to the current
        /// reading and 1 - f_f the share given to the previous one. Each share counts only if its
        /// reading is above CpuFrequency, and the sum is scaled by the C0 percentage and the
        /// elapsed time.
        /// </summary>
        private double calculate_turbo_time(int current_inst_freq, int prev_inst_freq, int current_avg_freq, double elapsed_time_in_ms, double core_c0, int CpuFrequency)
        {
            double f_f = 0;
            // Sum of the shares whose reading is above the threshold: 0, f_f, 1 - f_f or 1.
            double core_turbo_f_time = 0;

            // An average lying between the two readings, in either direction, splits the interval
            // evenly. Example: prev 3000, current 3200, average 3100, threshold 2400 gives f_f
            // 0.5. Both readings are above 2400, so the factor is 1.0, and with C0 80 over 1000 ms
            // the result is 80 / 100 * 1.0 * 1000 = 800 ms.
            if (((prev_inst_freq <= current_avg_freq && current_avg_freq <= current_inst_freq) ||
                (prev_inst_freq >= current_avg_freq && current_avg_freq >= current_inst_freq)))
                f_f = 0.5;
            else
            {
                // Otherwise f_f is (current - average) / (current - previous). Equal readings
                // would make that a division by zero, so the current reading gets no share and the
                // previous one all of it.
                if (current_inst_freq == prev_inst_freq)
                    f_f = 0.0;
                else
                    f_f = (double)(current_inst_freq - current_avg_freq) / (current_inst_freq - prev_inst_freq);
            }

            // Only the part of the interval tied to a reading above the threshold counts. Example:
            // prev 2000, current 3000, average 2500, threshold 2400 gives f_f 0.5, and only the
            // current reading is above the threshold, so the factor is 0.5. C0 80 over 1000 ms
            // then gives 400 ms.
            if (current_inst_freq > CpuFrequency) /* Base Freq */
                core_turbo_f_time += f_f;
            if (prev_inst_freq > CpuFrequency) /* Base Freq */
                core_turbo_f_time += (1 - f_f);
            // core_c0 is a percentage, so dividing by 100 turns it into the fraction of elapsed
            // time the core was in C0.
            return core_c0 / 100 * core_turbo_f_time * elapsed_time_in_ms;
        }

        /// <summary>
        /// Loads the samples, walks them once in time order to build the list of ToeDataRow
        /// intervals, then sets the header bounds and hands the list to log_toe_data. Each early
        /// exit logs a warning and returns without writing; only a null options returns silently.
        /// </summary>
        public override void Execute(AnalyzerTaskExecutionOptions options)
        {
            // Foreground name and pid from the latest sample that had both; they persist across
            // later samples and label the next row opened.
            string process = null;
            int avg_col, inst_col;
            int avg_freq = 0, prev_inst_freq = 0, current_inst_freq = 0;
            // Milliseconds covered by the current sample; it is set near the top of each pass and
            // used by the turbo, C0 and s0_time sums.
            double delta = 0;
            // Counts down once per core whose figures were computed in this sample; the per-core
            // and s0 sums are added to the row only when it reaches zero.
            int cpu_available = Analyzer.globalData.ncores;
            UInt64 pid = 0;
            // Per-core turbo milliseconds and C0 percentage of the current sample, indexed by
            // core; a slot keeps its last value until a core block rewrites it.
            double[] core_p0 = new double[ Analyzer.globalData.ncores ];
            int[] core_c0 = new int[ Analyzer.globalData.ncores ];
            List<ToeDataRow> toe_dataset = null;
            bool success = true;
            // Turns true at the first sample with foreground pid data, and false after a gap on a
            // sample without it; while it is false, samples are skipped.
            bool more_data_available = false;

            // Holds only whether the db loader ran; it is checked together with the core count and
            // the frequency below.
            success = Analyzer.globalData.db_loader_enable;
            try
            {
                if (options == null)
                    return;

                // A zero core count or zero MaxCpuFrequency leaves nothing to size the per-core
                // arrays or to compare frequencies against, so the task logs and stops.
                if (!(success && Analyzer.globalData.ncores != 0 && Analyzer.globalData.MaxCpuFrequency != 0))
                {
                    options.Logger.Log(SvcLogger.LogLevel.WARNING, "DB loader not enabled or invalid data  ");
                    return;
                }

                // The database is expected as dbloader-000.db directly inside the collector data
                // folder, joined with a backslash.
                string filepath = options.CollectorDataLocation + "\\" + "dbloader-000." + "db";
                if (!File.Exists(filepath))
                {
                    options.Logger.Log(SvcLogger.LogLevel.WARNING, "DB file doesn't exist ");
                    return;
                }
                // The reader object is created fresh for this run.
                var db = new DIRECT_DB_ACCESS();
                MetricsList ml = new MetricsList();

                int ncores = Analyzer.globalData.ncores;

                // Requests per-core C0, average and instantaneous frequency and temperature for
                // ncores cores, plus package power, GT and foreground app metrics.
                ml.Add_CoreC0(ncores);
                ml.Add_CoreAvgFreq(ncores);
                ml.Add_CoreInstFreq(ncores);
                ml.Add_CoreTemp(ncores);
                ml.Add_PkgPower();
                ml.Add_GT();
                ml.Add_ForegroundApp();

                // Each returned sample maps metric ids to positions in its Metrics array through
                // MetricsIdtoIndex. A metric absent from a sample is absent from that map, which
                // is why every read below goes through TryGetValue.
                var samples = db.GetSampleData(filepath, options.Logger, ml);
                if (samples == null || samples.Count == 0)
                {
                    options.Logger.Log(SvcLogger.LogLevel.WARNING, "Data is not found in DB file ");
                    return;
                }

                //Init under assumption of equal CPU
                if (samples.Count > 0)
                    toe_dataset = new List<ToeDataRow>( 256 );

                // Starting row with pid 0 and no name. The close at the end of the loop needs a
                // nonzero pid and a name, so this row is dropped at the first sample that carries
                // pid data.
                ToeDataRow toe_row = new ToeDataRow(cpu_available);

                int sample;
                // sample is declared outside the loop so the leftover step after it can use its
                // final value, samples.Count.
                for (sample = 0; sample < samples.Count; sample++)
                {
                    // Column indexes reset on each pass; each core block fills them through
                    // TryGetValue before reading.
                    int prev_inst_col = 0;
                    int c0_col = 0;
                    int pid_index;
                    int fgapp_index;
                    bool have_pid_info = false;
                    // Set when a gap is handled on this pass; the core blocks then compute
                    // nothing, so that sample adds no C0, turbo or s0 time.
                    bool moved_toe_to_dataset = false;

                    // A sample counts as carrying foreground data only when both the pid and the
                    // name metrics are present.
                    if (samples[sample].MetricsIdtoIndex.ContainsKey(MetricsMap.metrics.DX_FGAPP_PID) &&
                        samples[sample].MetricsIdtoIndex.ContainsKey(MetricsMap.metrics.DX_FGAPP_NAME))
                    {
                        if (samples[sample].MetricsIdtoIndex.TryGetValue(MetricsMap.metrics.DX_FGAPP_NAME, out fgapp_index) &&
                            samples[sample].MetricsIdtoIndex.TryGetValue(MetricsMap.metrics.DX_FGAPP_PID, out pid_index))
                        {
                            // Name comes from the string value and pid from the integer value of
                            // their metric slots.
                            process = samples[sample].Metrics[fgapp_index].sval;
                            pid = samples[sample].Metrics[pid_index].ival;
                            // Only the first name recorded for a pid is kept. "NULL" and empty
                            // names are never stored, so a later real name can still fill the
                            // slot.
                            if (!pid_to_process.ContainsKey(pid))
                            {
                                if (process != "NULL" && process != string.Empty)
                                {
                                    pid_to_process.Add(pid, process);
                                }
                            }
                            // Marks this pass as one that opens a new row at its end, and lets
                            // later samples be processed.
                            have_pid_info = true;
                            more_data_available = true;
                        }
                    }

                    if (sample == 0)
                    {
                        // For the first sample, its elapsed-time stamp itself is used as the
                        // interval length.
                        delta = samples[ sample ].TIME_STAMP_IN_ELAPSED_TIME_IN_MS;
                    }
                    else if (samples[ sample ].TIME_STAMP_IN_ELAPSED_TIME_IN_MS > samples[ sample - 1 ].TIME_STAMP_IN_ELAPSED_TIME_IN_MS)
                    {
                        // Normal case is the difference of consecutive elapsed-time stamps; for
                        // example, 4000 and 5000 give 1000 ms.
                        delta = samples[ sample ].TIME_STAMP_IN_ELAPSED_TIME_IN_MS - samples[ sample - 1 ].TIME_STAMP_IN_ELAPSED_TIME_IN_MS;
                    }
                    else
                    {
                        // When the elapsed stamp did not advance, the UTC stamps are compared
                        // instead; a result of zero or less then triggers the gap handling below.
                        var diff = samples[ sample ].TIME_STAMP_UTC - samples[ sample - 1 ].TIME_STAMP_UTC;
                        delta = diff.TotalMilliseconds;
                    }

                    // Disregard the last data sample assuming that the collection will be stopped at that point.
                    // An alternative approach would be only adding the delta of the last two samples, but this will
                    // break the averaging algorithm.
                    if ((delta > threshold_time_in_ms || delta <= 0.0) && sample > 0)
                    {
                        // Closes the current row at the previous sample's time if it gathered any
                        // s0 time. The replacement row has pid 0 and no name until a sample with
                        // pid data replaces it.
                        if (toe_row != null && toe_row.s0_time > 0)
                        {
                            toe_row.end_time = samples[ sample - 1 ].TIME_STAMP_UTC;

                            toe_dataset.Add(toe_row);
                            toe_row = new ToeDataRow(ncores);
                        }
                        // Set even when there was no row to close, so the core blocks below are
                        // bypassed either way.
                        moved_toe_to_dataset = true;

                        // A gap on a sample without pid data pauses processing until the next
                        // sample that has it.
                        if (!have_pid_info)
                        {
                            more_data_available = false;
                            continue;
                        }
                    }

                    // Samples before the first one with foreground data, or after a gap without
                    // it, add nothing.
                    if (!more_data_available)
                        continue;

                    // Check whether new process started to have foreground window
                    // Save current data to toe and start the new data sets.

                    cpu_available = ncores;

                    /* core 0 turbo */
                    avg_col = inst_col = 0;
                    // && binds tighter than ||, so the block is entered when sample > 0 and all
                    // four lookups succeed, or whenever a gap was handled on this pass; in the gap
                    // case the inner check skips the work. A failed lookup leaves cpu_available
                    // above zero, so this sample adds no per-core or s0 time.
                    if (sample > 0 &&
                        samples[ sample ].MetricsIdtoIndex.TryGetValue(MetricsMap.metrics.DX_C0_AVGFREQ, out avg_col) &&
                        samples[ sample ].MetricsIdtoIndex.TryGetValue(MetricsMap.metrics.DX_C0_INSTFREQ, out inst_col) &&
                        samples[ sample - 1 ].MetricsIdtoIndex.TryGetValue(MetricsMap.metrics.DX_C0_INSTFREQ, out prev_inst_col) &&
                        samples[ sample ].MetricsIdtoIndex.TryGetValue(MetricsMap.metrics.DX_C0_C0, out c0_col) ||
                        moved_toe_to_dataset)
                    {
                        if (!moved_toe_to_dataset)
                        {
                            // The previous sample supplies the earlier instantaneous reading;
                            // together with the current reading and the average, it feeds
                            // calculate_turbo_time against MaxCpuFrequency.
                            prev_inst_freq = (int)samples[ sample - 1 ].Metrics[ prev_inst_col ].ival;
                            current_inst_freq = (int)samples[ sample ].Metrics[ inst_col ].ival;
                            avg_freq = (int)samples[ sample ].Metrics[ avg_col ].ival;
                            core_c0[ 0 ] = (int)samples[ sample ].Metrics[ c0_col ].ival;
                            core_p0[ 0 ] = calculate_turbo_time(current_inst_freq, prev_inst_freq, avg_freq, delta, core_c0[ 0 ], Analyzer.globalData.MaxCpuFrequency);
                            cpu_available--;
                        }
                    }

                    /* core 1 turbo */
                    avg_col = inst_col = 0;
                    // Same steps as core 0, for core 1's metrics and slot 1.
                    if (sample > 0 &&
                        samples[ sample ].MetricsIdtoIndex.TryGetValue(MetricsMap.metrics.DX_C1_AVGFREQ, out avg_col) &&
                        samples[ sample ].MetricsIdtoIndex.TryGetValue(MetricsMap.metrics.DX_C1_INSTFREQ, out inst_col) &&
                        samples[ sample - 1 ].MetricsIdtoIndex.TryGetValue(MetricsMap.metrics.DX_C1_INSTFREQ, out prev_inst_col) &&
                        samples[ sample ].MetricsIdtoIndex.TryGetValue(MetricsMap.metrics.DX_C1_C0, out c0_col) ||
                        moved_toe_to_dataset)
                    {
                        if (!moved_toe_to_dataset)
                        {
                            prev_inst_freq = (int)samples[ sample - 1 ].Metrics[ prev_inst_col ].ival;
                            current_inst_freq = (int)samples[ sample ].Metrics[ inst_col ].ival;
                            avg_freq = (int)samples[ sample ].Metrics[ avg_col ].ival;
                            core_c0[ 1 ] = (int)samples[ sample ].Metrics[ c0_col ].ival;
                            core_p0[ 1 ] = calculate_turbo_time(current_inst_freq, prev_inst_freq, avg_freq, delta, core_c0[ 1 ], Analyzer.globalData.MaxCpuFrequency);
                            cpu_available--;
                        }
                    }

                    /* core 2 turbo */
                    avg_col = inst_col = 0;
                    // Same steps for core 2 and slot 2.
                    if (sample > 0 &&
                        samples[ sample ].MetricsIdtoIndex.TryGetValue(MetricsMap.metrics.DX_C2_AVGFREQ, out avg_col) &&
                        samples[ sample ].MetricsIdtoIndex.TryGetValue(MetricsMap.metrics.DX_C2_INSTFREQ, out inst_col) &&
                        samples[ sample - 1 ].MetricsIdtoIndex.TryGetValue(MetricsMap.metrics.DX_C2_INSTFREQ, out prev_inst_col) &&
                        samples[ sample ].MetricsIdtoIndex.TryGetValue(MetricsMap.metrics.DX_C2_C0, out c0_col) ||
                        moved_toe_to_dataset)
                    {
                        if (!moved_toe_to_dataset)
                        {
                            prev_inst_freq = (int)samples[ sample - 1 ].Metrics[ prev_inst_col ].ival;
                            current_inst_freq = (int)samples[ sample ].Metrics[ inst_col ].ival;
                            avg_freq = (int)samples[ sample ].Metrics[ avg_col ].ival;
                            core_c0[ 2 ] = (int)samples[ sample ].Metrics[ c0_col ].ival;
                            core_p0[ 2 ] = calculate_turbo_time(current_inst_freq, prev_inst_freq, avg_freq, delta, core_c0[ 2 ], Analyzer.globalData.MaxCpuFrequency);
                            cpu_available--;
                        }
                    }

                    /* core 3 turbo */
                    avg_col = inst_col = 0;
                    // Same steps for core 3; writing slot 3 needs arrays of at least four entries,
                    // that is, ncores of 4 or more.
                    if (sample > 0 &&
                        samples[ sample ].MetricsIdtoIndex.TryGetValue(MetricsMap.metrics.DX_C3_AVGFREQ, out avg_col) &&
                        samples[ sample ].MetricsIdtoIndex.TryGetValue(MetricsMap.metrics.DX_C3_INSTFREQ, out inst_col) &&
                        samples[ sample - 1 ].MetricsIdtoIndex.TryGetValue(MetricsMap.metrics.DX_C3_INSTFREQ, out prev_inst_col) &&
                        samples[ sample ].MetricsIdtoIndex.TryGetValue(MetricsMap.metrics.DX_C3_C0, out c0_col) ||
                        moved_toe_to_dataset)
                    {
                        if (!moved_toe_to_dataset)
                        {
                            prev_inst_freq = (int)samples[ sample - 1 ].Metrics[ prev_inst_col ].ival;
                            current_inst_freq = (int)samples[ sample ].Metrics[ inst_col ].ival;
                            avg_freq = (int)samples[ sample ].Metrics[ avg_col ].ival;
                            core_c0[ 3 ] = (int)samples[ sample ].Metrics[ c0_col ].ival;
                            core_p0[ 3 ] = calculate_turbo_time(current_inst_freq, prev_inst_freq, avg_freq, delta, core_c0[ 3 ], Analyzer.globalData.MaxCpuFrequency);
                            cpu_available--;
                        }
                    }

                    // Cores 4 to 7 are read only when ncores is 8 or more; those blocks write
                    // slots 4 to 7.
                    if (ncores >= 8)
                    {
                        /* core 4 turbo*/
                        avg_col = inst_col = 0;
                        if (sample > 0 &&
                            samples[ sample ].MetricsIdtoIndex.TryGetValue(MetricsMap.metrics.DX_C4_AVGFREQ, out avg_col) &&
                            samples[ sample ].MetricsIdtoIndex.TryGetValue(MetricsMap.metrics.DX_C4_INSTFREQ, out inst_col) &&
                            samples[ sample - 1 ].MetricsIdtoIndex.TryGetValue(MetricsMap.metrics.DX_C4_INSTFREQ, out prev_inst_col) &&
                            samples[ sample ].MetricsIdtoIndex.TryGetValue(MetricsMap.metrics.DX_C4_C0, out c0_col) ||
                            moved_toe_to_dataset)
                        {
                            if (!moved_toe_to_dataset)
                            {
                                prev_inst_freq = (int)samples[ sample - 1 ].Metrics[ prev_inst_col ].ival;
                                current_inst_freq = (int)samples[ sample ].Metrics[ inst_col ].ival;
                                avg_freq = (int)samples[ sample ].Metrics[ avg_col ].ival;
                                core_c0[ 4 ] = (int)samples[ sample ].Metrics[ c0_col ].ival;
                                core_p0[ 4 ] = calculate_turbo_time(current_inst_freq, prev_inst_freq, avg_freq, delta, core_c0[ 4 ], Analyzer.globalData.MaxCpuFrequency);
                                cpu_available--;
                            }
                        }

                        /* core 5 turbo */
                        avg_col = inst_col = 0;
                        if (sample > 0 &&
                            samples[ sample ].MetricsIdtoIndex.TryGetValue(MetricsMap.metrics.DX_C5_AVGFREQ, out avg_col) &&
                            samples[ sample ].MetricsIdtoIndex.TryGetValue(MetricsMap.metrics.DX_C5_INSTFREQ, out inst_col) &&
                            samples[ sample - 1 ].MetricsIdtoIndex.TryGetValue(MetricsMap.metrics.DX_C5_INSTFREQ, out prev_inst_col) &&
                            samples[ sample ].MetricsIdtoIndex.TryGetValue(MetricsMap.metrics.DX_C5_C0, out c0_col) ||
                            moved_toe_to_dataset)
                        {
                            if (!moved_toe_to_dataset)
                            {
                                prev_inst_freq = (int)samples[ sample - 1 ].Metrics[ prev_inst_col ].ival;
                                current_inst_freq = (int)samples[ sample ].Metrics[ inst_col ].ival;
                                avg_freq = (int)samples[ sample ].Metrics[ avg_col ].ival;
                                core_c0[ 5 ] = (int)samples[ sample ].Metrics[ c0_col ].ival;
                                core_p0[ 5 ] = calculate_turbo_time(current_inst_freq, prev_inst_freq, avg_freq, delta, core_c0[ 5 ], Analyzer.globalData.MaxCpuFrequency);
                                cpu_available--;
                            }
                        }

                        /* core 6 turbo */
                        avg_col = inst_col = 0;
                        if (sample > 0 &&
                            samples[ sample ].MetricsIdtoIndex.TryGetValue(MetricsMap.metrics.DX_C6_AVGFREQ, out avg_col) &&
                            samples[ sample ].MetricsIdtoIndex.TryGetValue(MetricsMap.metrics.DX_C6_INSTFREQ, out inst_col) &&
                            samples[ sample - 1 ].MetricsIdtoIndex.TryGetValue(MetricsMap.metrics.DX_C6_INSTFREQ, out prev_inst_col) &&
                            samples[ sample ].MetricsIdtoIndex.TryGetValue(MetricsMap.metrics.DX_C6_C0, out c0_col) ||
                            moved_toe_to_dataset)
                        {
                            if (!moved_toe_to_dataset)
                            {
                                prev_inst_freq = (int)samples[ sample - 1 ].Metrics[ prev_inst_col ].ival;
                                current_inst_freq = (int)samples[ sample ].Metrics[ inst_col ].ival;
                                avg_freq = (int)samples[ sample ].Metrics[ avg_col ].ival;
                                core_c0[ 6 ] = (int)samples[ sample ].Metrics[ c0_col ].ival;
                                core_p0[ 6 ] = calculate_turbo_time(current_inst_freq, prev_inst_freq, avg_freq, delta, core_c0[ 6 ], Analyzer.globalData.MaxCpuFrequency);
                                cpu_available--;
                            }
                        }

                        /* core 7 turbo */
                        avg_col = inst_col = 0;
                        if (sample > 0 &&
                            samples[ sample ].MetricsIdtoIndex.TryGetValue(MetricsMap.metrics.DX_C7_AVGFREQ, out avg_col) &&
                            samples[ sample ].MetricsIdtoIndex.TryGetValue(MetricsMap.metrics.DX_C7_INSTFREQ, out inst_col) &&
                            samples[ sample - 1 ].MetricsIdtoIndex.TryGetValue(MetricsMap.metrics.DX_C7_INSTFREQ, out prev_inst_col) &&
                            samples[ sample ].MetricsIdtoIndex.TryGetValue(MetricsMap.metrics.DX_C7_C0, out c0_col) ||
                            moved_toe_to_dataset)
                        {
                            if (!moved_toe_to_dataset)
                            {
                                prev_inst_freq = (int)samples[ sample - 1 ].Metrics[ prev_inst_col ].ival;
                                current_inst_freq = (int)samples[ sample ].Metrics[ inst_col ].ival;
                                avg_freq = (int)samples[ sample ].Metrics[ avg_col ].ival;
                                core_c0[ 7 ] = (int)samples[ sample ].Metrics[ c0_col ].ival;
                                core_p0[ 7 ] = calculate_turbo_time(current_inst_freq, prev_inst_freq, avg_freq, delta, core_c0[ 7 ], Analyzer.globalData.MaxCpuFrequency);
                                cpu_available--;
                            }
                        }
                    }

                    // Zero means every core block that ran succeeded and the number of blocks
                    // equalled ncores: four blocks when ncores is below 8, eight otherwise. For
                    // example, ncores 6 leaves 2, and nothing is added for that sample.
                    if (cpu_available == 0)
                    {
                        for (int j = 0; j < ncores; j++)
                        {
                            // A turbo figure larger than the interval is skipped for that core
                            // along with its C0 time; for example, delta 1000 with core_p0 1200
                            // adds neither.
                            if (delta < core_p0[ j ])
                                continue;

                            toe_row.core_p0_ms[ j ] += core_p0[ j ];
                            // C0 percent times the interval; 50 % over 1000 ms adds 500 ms.
                            toe_row.core_c0_ms[ j ] += core_c0[ j ] * delta / 100;
                        }
                        // s0_time sums only the intervals that passed the core checks; a row that
                        // never gains s0 time is never saved.
                        toe_row.s0_time += delta;
                    }

                    // Compute temperature
                    if (ncores >= 4)
                    {
                        // Each core's temperature is summed with a per-core count so log_toe_data
                        // can average it, and the highest single reading over all cores and
                        // samples is kept in max_core_temp. Temperatures are gathered even on
                        // passes where the core blocks failed.
                        if (samples[ sample ].MetricsIdtoIndex.TryGetValue(MetricsMap.metrics.DX_C0_TEMPERATURE, out avg_col))
                        {
                            toe_row.core_temp[ 0 ] += (int)samples[ sample ].Metrics[ avg_col ].ival;
                            toe_row.core_temp_num_samples[ 0 ]++;
                            if (toe_row.max_core_temp < (int)samples[ sample ].Metrics[ avg_col ].ival)
                                toe_row.max_core_temp = (int)samples[ sample ].Metrics[ avg_col ].ival;
                        }
                        if (samples[ sample ].MetricsIdtoIndex.TryGetValue(MetricsMap.metrics.DX_C1_TEMPERATURE, out avg_col))
                        {
                            toe_row.core_temp[ 1 ] += (int)samples[ sample ].Metrics[ avg_col ].ival;
                            toe_row.core_temp_num_samples[ 1 ]++;
                            if (toe_row.max_core_temp < (int)samples[ sample ].Metrics[ avg_col ].ival)
                                toe_row.max_core_temp = (int)samples[ sample ].Metrics[ avg_col ].ival;
                        }
                        if (samples[ sample ].MetricsIdtoIndex.TryGetValue(MetricsMap.metrics.DX_C2_TEMPERATURE, out avg_col))
                        {
                            toe_row.core_temp[ 2 ] += (int)samples[ sample ].Metrics[ avg_col ].ival;
                            toe_row.core_temp_num_samples[ 2 ]++;
                            if (toe_row.max_core_temp < (int)samples[ sample ].Metrics[ avg_col ].ival)
                                toe_row.max_core_temp = (int)samples[ sample ].Metrics[ avg_col ].ival;
                        }
                        if (samples[ sample ].MetricsIdtoIndex.TryGetValue(MetricsMap.metrics.DX_C3_TEMPERATURE, out avg_col))
                        {
                            toe_row.core_temp[ 3 ] += (int)samples[ sample ].Metrics[ avg_col ].ival;
                            toe_row.core_temp_num_samples[ 3 ]++;
                            if (toe_row.max_core_temp < (int)samples[ sample ].Metrics[ avg_col ].ival)
                                toe_row.max_core_temp = (int)samples[ sample ].Metrics[ avg_col ].ival;
                        }
                    }

                    // Temperatures for cores 4 to 7 are gathered only when ncores is 8 or more.
                    if (ncores >= 8)
                    {
                        if (samples[ sample ].MetricsIdtoIndex.TryGetValue(MetricsMap.metrics.DX_C4_TEMPERATURE, out avg_col))
                        {
                            toe_row.core_temp[ 4 ] += (int)samples[ sample ].Metrics[ avg_col ].ival;
                            toe_row.core_temp_num_samples[ 4 ]++;
                            if (toe_row.max_core_temp < (int)samples[ sample ].Metrics[ avg_col ].ival)
                                toe_row.max_core_temp = (int)samples[ sample ].Metrics[ avg_col ].ival;
                        }
                        if (samples[ sample ].MetricsIdtoIndex.TryGetValue(MetricsMap.metrics.DX_C5_TEMPERATURE, out avg_col))
                        {
                            toe_row.core_temp[ 5 ] += (int)samples[ sample ].Metrics[ avg_col ].ival;
                            toe_row.core_temp_num_samples[ 5 ]++;
                            if (toe_row.max_core_temp < (int)samples[ sample ].Metrics[ avg_col ].ival)
                                toe_row.max_core_temp = (int)samples[ sample ].Metrics[ avg_col ].ival;
                        }
                        if (samples[ sample ].MetricsIdtoIndex.TryGetValue(MetricsMap.metrics.DX_C6_TEMPERATURE, out avg_col))
                        {
                            toe_row.core_temp[ 6 ] += (int)samples[ sample ].Metrics[ avg_col ].ival;
                            toe_row.core_temp_num_samples[ 6 ]++;
                            if (toe_row.max_core_temp < (int)samples[ sample ].Metrics[ avg_col ].ival)
                                toe_row.max_core_temp = (int)samples[ sample ].Metrics[ avg_col ].ival;
                        }
                        if (samples[ sample ].MetricsIdtoIndex.TryGetValue(MetricsMap.metrics.DX_C7_TEMPERATURE, out avg_col))
                        {
                            toe_row.core_temp[ 7 ] += (int)samples[ sample ].Metrics[ avg_col ].ival;
                            toe_row.core_temp_num_samples[ 7 ]++;
                            if (toe_row.max_core_temp < (int)samples[ sample ].Metrics[ avg_col ].ival)
                                toe_row.max_core_temp = (int)samples[ sample ].Metrics[ avg_col ].ival;
                        }
                    }

                    // Memory bandwidth values are summed with their own counts when the sample has
                    // them.
                    if (samples[ sample ].MetricsIdtoIndex.TryGetValue(MetricsMap.metrics.DX_READ_MEM_BW_KBPS, out avg_col))
                    {
                        toe_row.avg_read_mem_bw_kbps += samples[ sample ].Metrics[ avg_col ].ival;
                        toe_row.mem_read_samples++;
                    }
                    if (samples[ sample ].MetricsIdtoIndex.TryGetValue(MetricsMap.metrics.DX_WRITE_MEM_BW_KBPS, out avg_col))
                    {
                        toe_row.avg_write_mem_bw_kbps += samples[ sample ].Metrics[ avg_col ].ival;
                        toe_row.mem_write_samples++;
                    }

                    // Request rates are summed as they come, without counts.
                    if (samples[ sample ].MetricsIdtoIndex.TryGetValue(MetricsMap.metrics.DX_IA_REQ__PER_SEC, out avg_col))
                    {
                        toe_row.ia_mem_reqs_sum += samples[ sample ].Metrics[ avg_col ].ival;
                    }
                    if (samples[ sample ].MetricsIdtoIndex.TryGetValue(MetricsMap.metrics.DX_SA_REQ_PER_SEC, out avg_col))
                    {
                        toe_row.io_mem_reqs_sum += samples[ sample ].Metrics[ avg_col ].ival;
                    }
                    if (samples[ sample ].MetricsIdtoIndex.TryGetValue(MetricsMap.metrics.DX_GT_REQ_PER_SEC, out avg_col))
                    {
                        toe_row.gt_mem_reqs_sum += samples[ sample ].Metrics[ avg_col ].ival;
                    }

                    // Package power is summed with a count; log_toe_data writes the sum divided by
                    // the count.
                    if (samples[ sample ].MetricsIdtoIndex.TryGetValue(MetricsMap.metrics.DX_PKG_POWER, out avg_col))
                    {
                        toe_row.pkg_power_mw += samples[ sample ].Metrics[ avg_col ].ival;
                        toe_row.pkg_power_samples++;
                    }

                    // GT C0 values are summed as-is, with no scaling by delta.
                    if (samples[ sample ].MetricsIdtoIndex.TryGetValue(MetricsMap.metrics.DX_GT_C0, out avg_col))
                        toe_row.gt_c0_ms += samples[ sample ].Metrics[ avg_col ].ival;

                    // Zero readings still add to the sum and count for the average but are
                    // excluded from min and max.
                    if (samples[ sample ].MetricsIdtoIndex.TryGetValue(MetricsMap.metrics.DX_GT_INSTFREQ, out avg_col))
                    {
                        ulong value = samples[ sample ].Metrics[ avg_col ].ival;
                        toe_row.gt_inst_freq_avg += value;
                        toe_row.gt_inst_freq_samples++;
                        if (value < toe_row.gt_inst_freq_min && value != 0)
                            toe_row.gt_inst_freq_min = value;
                        if (value > toe_row.gt_inst_freq_max && value != 0)
                            toe_row.gt_inst_freq_max = value;
                    }

                    // Runs on every sample with pid data, not only when the pid changes, so while
                    // consecutive samples carry it each row spans one interval. The figures just
                    // added belong to the row being closed, which is labelled with the pid read
                    // when that row was opened.
                    if (have_pid_info && more_data_available)
                    {
                        // Move completed data
                        if (toe_row != null && toe_row.s0_time > 0 && sample > 0 && toe_row.fgapp_name != null && toe_row.pid != 0)
                        {
                            // The closing row ends at this sample's time, which is also the start
                            // of the row opened below.
                            toe_row.end_time = samples[ sample ].TIME_STAMP_UTC;
                            toe_dataset.Add(toe_row);
                        }
                        // Pick the next active pid
                        toe_row = new ToeDataRow(ncores);
                        // pid and process were read from this same sample, since have_pid_info is
                        // true.
                        toe_row.pid = pid;
                        toe_row.fgapp_name = process;
                        toe_row.start_time = samples[ sample ].TIME_STAMP_UTC;
                    }
                } // All samples

                // Add the left overs
                if (toe_row != null && toe_row.s0_time > 0 && sample <= samples.Count)
                {
                    // After the loop, sample equals samples.Count, so the check on it always holds
                    // and sample - 1 is the last sample, whose time ends the leftover row.
                    toe_row.end_time = samples[ sample - 1 ].TIME_STAMP_UTC;
                    toe_dataset.Add(toe_row);
                }

                if (toe_dataset.Count > 0)
                {
                    // Rows are added in time order, so the header spans from the first row's start
                    // to the last row's end; local bounds use the machine's time zone.
                    header.Utc_start_time = toe_dataset[ 0 ].start_time;
                    header.Utc_end_time = toe_dataset[ toe_dataset.Count - 1 ].end_time;
                    header.Local_start_time = TimeZoneInfo.ConvertTimeFromUtc(header.Utc_start_time, TimeZoneInfo.Local);
                    header.Local_end_time = TimeZoneInfo.ConvertTimeFromUtc(header.Utc_end_time, TimeZoneInfo.Local);
                }
                else
                {
                    // With no rows, both bounds are the current time.
                    header.Local_start_time = DateTime.Now;
                    header.Local_end_time = DateTime.Now;
                    header.Utc_start_time = DateTime.UtcNow;
                    header.Utc_end_time = DateTime.UtcNow;
                }

                // Runs even with an empty list, in which case only the header lines are written.
                log_toe_data(toe_dataset, options);
            }
            catch (Exception e)
            {
                // Any exception while loading or building rows is logged and ends the task without
                // writing a file.
                options.Logger.Log(SvcLogger.LogLevel.EXCEPTION, "Failed on ToeAnalyzerTask with " + e.ToString());
            }
        }

        /// <summary>
        /// Writes the header section, the column names and one line per row to a new file named
        /// from the task's start time. An existing file of that name makes it stop without writing.
        /// </summary>
        private void log_toe_data(List<ToeDataRow> toe_dataset, AnalyzerTaskExecutionOptions options)
        {
            // Fourteen-digit year-to-second stamp, so the name is "toe", then the stamp, then
            // ".td5".
            string file_timestamp = options.StartTime.ToString("yyyyMMddHHmmss");
            string fileName = options.CollectorDataLocation + "\\" + file_prefix + file_timestamp + WRITE_TDT_V5_EXT;
            StreamWriter sw = null;

            if (File.Exists(fileName))
            {
                options.Logger.Log(SvcLogger.LogLevel.WARNING, "File already exists. shouldn't be there ");
                return;
            }

            // An empty list only logs a warning; the file is still created with its header lines.
            if (toe_dataset == null || toe_dataset.Count == 0)
                options.Logger.Log(SvcLogger.LogLevel.WARNING, "Toe Data doesn't exist ");

            try
            {

                // The file did not exist at the check above, so OpenOrCreate creates it. AutoFlush
                // sends each line to the stream as soon as it is written.
                sw = new StreamWriter(new FileStream(fileName, FileMode.OpenOrCreate, FileAccess.ReadWrite), Encoding.UTF8);

                sw.AutoFlush = true;
                sw.WriteLine("[HeaderV5]IntervalUtcStart,IntervalUtcEnd,intervalLocalStart,intervalLocalEnd");

                // The escaped '/' and ':' are written literally, so dates read MM/dd/yyyy HH:mm:ss
                // in 24-hour form whatever the current culture's separators are.
                var headerString = header.Utc_start_time.ToString("MM\\/dd\\/yyyy HH\\:mm\\:ss") + DELIMITER
                    + header.Utc_end_time.ToString("MM\\/dd\\/yyyy HH\\:mm\\:ss") + DELIMITER
                    + header.Local_start_time.ToString("MM\\/dd\\/yyyy HH\\:mm\\:ss") + DELIMITER
                    + header.Local_end_time.ToString("MM\\/dd\\/yyyy HH\\:mm\\:ss");

                sw.WriteLine(headerString);
                // The column line joins the nineteen base names and the eight extra names,
                // twenty-seven fields in all.
                sw.WriteLine(toe_header + DELIMITER + toe_header_quad_core_extra);

                for (int i = 0; i < toe_dataset.Count; i++)
                {
                    StringBuilder sb = new StringBuilder();
                    string start = toe_dataset[ i ].start_time.ToString("MM\\/dd\\/yyyy HH\\:mm\\:ss");
                    string end = toe_dataset[ i ].end_time.ToString("MM\\/dd\\/yyyy HH\\:mm\\:ss");
                    sb.Append(start + DELIMITER);
                    sb.Append(end + DELIMITER);

                    sb.Append(toe_dataset[ i ].pid + DELIMITER);
                    // A "NULL" or empty name is looked up in pid_to_process by pid; with no entry,
                    // the field is left empty. A null name takes the else branch, and
                    // concatenation turns it into an empty field too.
                    if (toe_dataset[ i ].fgapp_name == "NULL" || toe_dataset[ i ].fgapp_name == string.Empty)
                    {
                        string proc;
                        if (pid_to_process.TryGetValue(toe_dataset[ i ].pid, out proc))
                            sb.Append(proc + DELIMITER);
                        else
                            sb.Append(DELIMITER);
                    }
                    else
                        sb.Append(toe_dataset[ i ].fgapp_name + DELIMITER);

                    // Cast to ulong, dropping fractional milliseconds.
                    sb.Append((ulong)toe_dataset[ i ].s0_time + DELIMITER);
                    // Always four average-temperature fields for cores 0 to 3; a core with no
                    // samples, or beyond the array length, gets an empty field.
                    for (int j = 0; j < 4; j++)
                    {
                        if (j < toe_dataset[ i ].core_temp_num_samples.Length && toe_dataset[ i ].core_temp_num_samples[ j ] > 0)
                            sb.Append((toe_dataset[ i ].core_temp[ j ] / toe_dataset[ i ].core_temp_num_samples[ j ]) + DELIMITER);
                        else
                            sb.Append(DELIMITER);
                    }
                    // Highest single temperature seen in the row, not an average.
                    sb.Append(toe_dataset[ i ].max_core_temp + DELIMITER);

                    // These four fields hold turbo time of core slots 0 and 2, then C0 time of
                    // slots 0 and 2. When ncores is below 4 they are left out entirely, and the
                    // later fields shift left by four.
                    if (Analyzer.globalData.ncores >= 4)
                    {
                        sb.Append((ulong)toe_dataset[ i ].core_p0_ms[ 0 ] + DELIMITER);
                        sb.Append((ulong)toe_dataset[ i ].core_p0_ms[ 2 ] + DELIMITER);
                        sb.Append((ulong)toe_dataset[ i ].core_c0_ms[ 0 ] + DELIMITER);
                        sb.Append((ulong)toe_dataset[ i ].core_c0_ms[ 2 ] + DELIMITER);
                    }

                    // Average package power; an empty field when no sample had it.
                    if (toe_dataset[ i ].pkg_power_samples != 0)    // Avoiding divide by zero
                        sb.Append((toe_dataset[ i ].pkg_power_mw / toe_dataset[ i ].pkg_power_samples) + DELIMITER);
                    else
                        sb.Append(DELIMITER);

                    // GT C0 sum, written without averaging.
                    sb.Append(toe_dataset[ i ].gt_c0_ms + DELIMITER);

                    // Average GT frequency over every counted reading, including zeros.
                    if (toe_dataset[ i ].gt_inst_freq_samples != 0) // Avoiding divide by zero
                        sb.Append((toe_dataset[ i ].gt_inst_freq_avg / toe_dataset[ i ].gt_inst_freq_samples) + DELIMITER);
                    else
                        sb.Append(DELIMITER);

                    // A minimum still at 9999 is written as 0, and the row object itself is
                    // changed.
                    if (toe_dataset[ i ].gt_inst_freq_min == 9999)
                        toe_dataset[ i ].gt_inst_freq_min = 0;
                    sb.Append(toe_dataset[ i ].gt_inst_freq_min + DELIMITER);

                    // The last base field has no trailing delimiter; every extra field below
                    // starts with one.
                    sb.Append(toe_dataset[ i ].gt_inst_freq_max);

                    // The eight-core case adds four average temperatures for cores 4 to 7, then
                    // turbo time of slots 4 and 6 and C0 time of slots 4 and 6. These four are not
                    // cast to ulong, so fractional milliseconds can appear.
                    if (Analyzer.globalData.ncores >= 8)
                    {
                        for (int j = 4; j < 8; j++)
                        {
                            if (toe_dataset[ i ].core_temp_num_samples[ j ] > 0)
                                sb.Append(DELIMITER + (toe_dataset[ i ].core_temp[ j ] / toe_dataset[ i ].core_temp_num_samples[ j ]));
                            else
                                sb.Append(DELIMITER);
                        }

                        sb.Append(DELIMITER + toe_dataset[ i ].core_p0_ms[ 4 ]);
                        sb.Append(DELIMITER + toe_dataset[ i ].core_p0_ms[ 6 ]);
                        sb.Append(DELIMITER + toe_dataset[ i ].core_c0_ms[ 4 ]);
                        sb.Append(DELIMITER + toe_dataset[ i ].core_c0_ms[ 6 ]);
                    }
                    else
                    {
                        // Otherwise eight delimiters give eight empty fields, keeping the line at
                        // twenty-seven fields.
                        for (int j = 0; j < 8; j++)
                            sb.Append(DELIMITER);
                    }

                    // Writes the builder's text as one line.
                    sw.WriteLine(sb);
                }
            }
            catch (Exception e)
            {
                // An exception while writing is logged; lines already written stay in the file
                // because of AutoFlush.
                options.Logger.Log(SvcLogger.LogLevel.EXCEPTION, "Failed on ToeAnalyzerTask with " + e.ToString());
            }
            finally
            {
                // Closing the writer also closes the FileStream it wraps; this runs after success
                // and after a logged exception.
                if (sw != null)
                {
                    sw.Close();
                    sw = null;
                }
            }
        }
    }
}
