// Does the host analyzer's part, and no more, to start the task:
// Example.exe <data folder> <cores> <max CPU frequency in MHz>
using System;
using System.Collections.Generic;
using AnalyzerTask;
using Intel.DCA.Common;
using ToeAnalyzer;

static class Program
{
    static void Main(string[] args)
    {
        Analyzer.globalData.ncores = int.Parse(args[1]);
        Analyzer.globalData.MaxCpuFrequency = int.Parse(args[2]);
        Analyzer.globalData.db_loader_enable = true;
        var options = new AnalyzerTaskExecutionOptions
        {
            CollectorDataLocation = args[0],
            Logger = new SvcLogger(),
            StartTime = DateTime.Now,
        };
        new ToeAnalyzerTask(new List<string>()).Execute(options);
    }
}
