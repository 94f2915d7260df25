/*
 * Holds one row of measurements in public fields that callers fill directly; the constructor sizes
 * the four per-core arrays to num_cores and starts most counters at zero.
 */
using System;

namespace ToeAnalyzer
{
    public class ToeDataRow
    {
        /// <summary>
        /// A negative num_cores makes the array allocations throw OverflowException, while zero
        /// gives empty per-core arrays.
        /// </summary>
        public ToeDataRow(int num_cores)
        {
            core_temp = new int[num_cores];
            core_temp_num_samples = new int[num_cores];
            core_c0_ms = new double[num_cores];
            core_p0_ms = new double[num_cores];

            s0_time                    = 0;
            pid                        = 0;
            mem_read_samples           = 0;
            mem_write_samples          = 0;
            ia_mem_reqs_sum            = 0;
            io_mem_reqs_sum            = 0;
            gt_mem_reqs_sum            = 0;
            pkg_power_mw               = 0;
            avg_read_mem_bw_kbps       = 0;
            avg_write_mem_bw_kbps      = 0;
            gt_inst_freq_avg           = 0;
            gt_inst_freq_max           = 0;
            // Seeded at 9999 rather than zero so that any lower sample can replace it as a running
            // minimum; a row that gets no samples keeps 9999.
            gt_inst_freq_min           = 9999;
            gt_inst_freq_samples       = 0;
            max_core_temp              = 0;
        }

        public DateTime start_time;
        public DateTime end_time;
        public double s0_time;
        /// <summary>
        /// Not set by the constructor, so it stays null until assigned.
        /// </summary>
        public string fgapp_name;
        public ulong pid;
        public int[] core_temp;
        public int[] core_temp_num_samples;
        public ulong pkg_power_mw;
        public ulong avg_read_mem_bw_kbps;
        public ulong avg_write_mem_bw_kbps;
        public ulong ia_mem_reqs_sum;
        public ulong io_mem_reqs_sum;
        public ulong gt_mem_reqs_sum;
        public double[] core_p0_ms;
        public double[] core_c0_ms;
        public ulong gt_c0_ms;
        public ulong mem_read_samples;
        public ulong mem_write_samples;
        /// <summary>
        /// The constructor does not set this field or gt_c0_ms, so both start at zero.
        /// </summary>
        public ulong pkg_power_samples;
        public ulong gt_inst_freq_avg;
        public ulong gt_inst_freq_min;
        public ulong gt_inst_freq_max;
        public ulong gt_inst_freq_samples;
        public int max_core_temp;
    }
}
