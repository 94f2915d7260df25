// Stand-in for the host's metric names and for the list of metrics that a task asks the database
// reader for.
using System;
using System.Collections.Generic;

namespace Intel.DCA.CommonViz
{
    public class MetricsMap
    {
        public enum metrics
        {
            DX_FGAPP_PID, DX_FGAPP_NAME, DX_PKG_POWER, DX_GT_C0, DX_GT_INSTFREQ,
            DX_READ_MEM_BW_KBPS, DX_WRITE_MEM_BW_KBPS, DX_IA_REQ__PER_SEC, DX_SA_REQ_PER_SEC, DX_GT_REQ_PER_SEC,
            DX_C0_C0, DX_C1_C0, DX_C2_C0, DX_C3_C0, DX_C4_C0, DX_C5_C0, DX_C6_C0, DX_C7_C0,
            DX_C0_AVGFREQ, DX_C1_AVGFREQ, DX_C2_AVGFREQ, DX_C3_AVGFREQ, DX_C4_AVGFREQ, DX_C5_AVGFREQ, DX_C6_AVGFREQ, DX_C7_AVGFREQ,
            DX_C0_INSTFREQ, DX_C1_INSTFREQ, DX_C2_INSTFREQ, DX_C3_INSTFREQ, DX_C4_INSTFREQ, DX_C5_INSTFREQ, DX_C6_INSTFREQ, DX_C7_INSTFREQ,
            DX_C0_TEMPERATURE, DX_C1_TEMPERATURE, DX_C2_TEMPERATURE, DX_C3_TEMPERATURE, DX_C4_TEMPERATURE, DX_C5_TEMPERATURE, DX_C6_TEMPERATURE, DX_C7_TEMPERATURE,
        }
    }

    public class MetricsList
    {
        readonly List<MetricsMap.metrics> metrics = new List<MetricsMap.metrics>();

        public void Add_CoreC0(int ncores) { AddPerCore(ncores, "C0"); }
        public void Add_CoreAvgFreq(int ncores) { AddPerCore(ncores, "AVGFREQ"); }
        public void Add_CoreInstFreq(int ncores) { AddPerCore(ncores, "INSTFREQ"); }
        public void Add_CoreTemp(int ncores) { AddPerCore(ncores, "TEMPERATURE"); }
        public void Add_PkgPower() { metrics.Add(MetricsMap.metrics.DX_PKG_POWER); }
        public void Add_GT() { metrics.AddRange(new[] { MetricsMap.metrics.DX_GT_C0, MetricsMap.metrics.DX_GT_INSTFREQ }); }
        public void Add_ForegroundApp() { metrics.AddRange(new[] { MetricsMap.metrics.DX_FGAPP_PID, MetricsMap.metrics.DX_FGAPP_NAME }); }

        public List<string> GetMetricStrings()
        {
            return metrics.ConvertAll(metric => metric.ToString());
        }

        // Cores without a name in MetricsMap.metrics are left out.
        void AddPerCore(int ncores, string name)
        {
            MetricsMap.metrics metric;
            for (int core = 0; core < ncores; core++)
                if (Enum.TryParse("DX_C" + core + "_" + name, out metric))
                    metrics.Add(metric);
        }
    }
}
