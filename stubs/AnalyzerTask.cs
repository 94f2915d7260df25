// Stand-in for the host analyzer that loads and starts analyzer tasks, which can't be had here.
// It holds only what src/ calls.
using System;
using System.Collections.Generic;
using Intel.DCA.Common;

namespace AnalyzerTask
{
    public abstract class AnalyzerTaskBase
    {
        protected AnalyzerTaskBase(string id, List<string> dependencies, string paramString)
        {
        }

        public abstract void Execute(AnalyzerTaskExecutionOptions options);
    }

    public class AnalyzerTaskExecutionOptions
    {
        public SvcLogger Logger;
        public string CollectorDataLocation;
        public DateTime StartTime;
    }

    /// <summary>
    /// The host's settings of the machine that collected the samples.
    /// </summary>
    public static class Analyzer
    {
        public static GlobalData globalData = new GlobalData();

        public class GlobalData
        {
            public int ncores;
            public int MaxCpuFrequency;
            public bool db_loader_enable;
        }
    }
}
