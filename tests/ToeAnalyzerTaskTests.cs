/*
 * Drives ToeAnalyzerTask end to end against a real SQLite file. Each test gets a fresh temp folder
 * with a database built from dbloader.sql and fills it through Sample, Cores and Core. It then
 * sets the static Analyzer.globalData, calls Run and compares the report's data rows with strings
 * built by Row. Warnings are checked in log, because console output is redirected there and the
 * SvcLogger stub writes each entry to the console. Cores reads globalData.ncores, so a test that
 * changes the core count does so before building its samples.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AnalyzerTask;
using Intel.DCA.Common;
using Mono.Data.Sqlite;
using ToeAnalyzer;
using Xunit;

public class ToeAnalyzerTaskTests : IDisposable
{
    /// <summary>
    /// Slash and colon are escaped so they stay literal; unescaped, .NET would put the current
    /// culture's date and time separators there.
    /// </summary>
    const string Format = "MM\\/dd\\/yyyy HH\\:mm\\:ss";
    static readonly DateTime Start = new DateTime(2026, 12, 13, 10, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own random folder and
    /// database, and Dispose removes them.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    readonly string report;
    readonly StringWriter log = new StringWriter();
    readonly SqliteConnection db;

    public ToeAnalyzerTaskTests()
    {
        Directory.CreateDirectory(folder);
        // Run reads the report only at this path, and LeavesAReportOfTheSameNameAsItWas writes to
        // it beforehand.
        report = Path.Combine(folder, "toe20261213120000.td5");
        // The database sits in the folder that Run passes as CollectorDataLocation;
        // StopsWithoutDatabaseOrSamples deletes this file to get the missing-file warning.
        db = new SqliteConnection("Data Source=" + Path.Combine(folder, "dbloader-000.db"));
        db.Open();
        // The schema is read from dbloader.sql in the test's output folder, so that file has to be
        // copied there.
        Exec(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dbloader.sql")));
        Console.SetOut(log);
        // globalData is static and several tests change it, so each test starts from 4 cores, a
        // 2000 MHz maximum and the loader enabled.
        Analyzer.globalData.ncores = 4;
        Analyzer.globalData.MaxCpuFrequency = 2000;
        Analyzer.globalData.db_loader_enable = true;
    }

    public void Dispose()
    {
        // The connection is closed first so the database file isn't held open when the folder is
        // deleted.
        db.Dispose();
        Directory.Delete(folder, true);
    }

    void Exec(string sql, params object[] values)
    {
        using (var command = new SqliteCommand(sql, db))
        {
            // Values bind in order to @p0, @p1 and so on, matching the parameter names the SQL
            // text uses.
            for (int i = 0; i < values.Length; i++)
                command.Parameters.AddWithValue("@p" + i, values[i]);
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Adds a sample taken ms after Start, with that elapsed time, holding metric name and value
    /// pairs; a string value is the name's text, a number its integer.
    /// </summary>
    void Sample(int ms, params object[] pairs)
    {
        // The time text keeps whole seconds only, so the tests pass multiples of 1000 ms to keep
        // time_utc and elapsed_ms in agreement.
        Exec("INSERT INTO samples (time_utc, elapsed_ms) VALUES (@p0, @p1)", Start.AddMilliseconds(ms).ToString("yyyy-MM-dd HH:mm:ss"), ms);
        // Each value is tied to the newest sample through the largest id. A string goes to sval
        // with ival null, and any other value goes to ival with sval null; for example,
        // DX_FGAPP_NAME with a stores null and a.
        for (int i = 0; i < pairs.Length; i += 2)
            Exec("INSERT INTO metric_values VALUES ((SELECT max(id) FROM samples), @p0, @p1, @p2)",
                pairs[i], pairs[i + 1] is string ? null : pairs[i + 1], pairs[i + 1] as string);
    }

    /// <summary>
    /// Every core with c0 percent, freq MHz as average and instantaneous frequency, and temperature
    /// temp; the app's pid and name when pid is not 0.
    /// </summary>
    static object[] Cores(int c0, int freq, int temp = 50, int pid = 0, string name = null)
    {
        var pairs = new List<object>();
        // The count comes from globalData.ncores at call time, so
        // StopsWithoutLoaderCoresOrMaxFrequency still writes four cores before it sets ncores to
        // 0.
        for (int core = 0; core < Analyzer.globalData.ncores; core++)
            pairs.AddRange(Core(core, c0, freq, freq, temp));
        if (pid != 0)
            pairs.AddRange(new object[] { "DX_FGAPP_PID", pid, "DX_FGAPP_NAME", name });
        return pairs.ToArray();
    }

    static object[] Core(int core, int c0, int avg, int inst, int temp)
    {
        // Gives one core's four pairs as 8 objects, which is why other tests use Take(24) to keep
        // cores 0 to 2 and Skip(8) to drop core 0.
        var c = "DX_C" + core + "_";
        return new object[] { c + "C0", c0, c + "AVGFREQ", avg, c + "INSTFREQ", inst, c + "TEMPERATURE", temp };
    }

    /// <summary>
    /// Runs the task as example/ does and returns the report's rows, or null without a report.
    /// </summary>
    string[] Run()
    {
        new ToeAnalyzerTask(new List<string>()).Execute(new AnalyzerTaskExecutionOptions
        {
            CollectorDataLocation = folder,
            Logger = new SvcLogger(),
            StartTime = new DateTime(2026, 12, 13, 12, 0, 0),
        });
        // The three skipped lines are the interval header, the interval row and the TOE header,
        // which only WritesOneRowPerForegroundInterval checks.
        return File.Exists(report) ? File.ReadAllLines(report).Skip(3).ToArray() : null;
    }

    static string Row(int from, int to, string rest)
    {
        // from and to are seconds after Start, written in the report's UTC time format.
        return Start.AddSeconds(from).ToString(Format) + "," + Start.AddSeconds(to).ToString(Format) + "," + rest;
    }

    [Fact]
    public void WritesOneRowPerForegroundInterval()
    {
        // Core 2 runs 80 % at 1800 MHz but 2400 at second 2; the others 50 % at 2500; GT reads 0 at second 1.
        for (int s = 0; s <= 5; s++)
        {
            // GT_INSTFREQ is 300 times s but 0 at second 1. The first row's average of 500 is (0 +
            // 600 + 900) / 3, while its minimum is 600, so a 0 reading counts in the average but
            // not in the minimum.
            var pairs = new List<object> { "DX_PKG_POWER", 1000 * s, "DX_GT_C0", 10, "DX_GT_INSTFREQ", s == 1 ? 0 : 300 * s };
            for (int core = 0; core < 4; core++)
                pairs.AddRange(core == 2 ? Core(2, 80, 2100, s == 2 ? 2400 : 1800, 42 + s) : Core(core, 50, 2500, 2500, 40 + core + s));
            if (s == 0 || s == 3)
                pairs.AddRange(new object[] { "DX_FGAPP_PID", s == 0 ? 100 : 200, "DX_FGAPP_NAME", s == 0 ? "editor" : "browser" });
            Sample(1000 * s, pairs.ToArray());
        }

        var rows = Run();

        var lines = File.ReadAllLines(report);
        // The local columns depend on the test machine's time zone, so they are computed here
        // rather than fixed.
        Func<int, string> local = s => TimeZoneInfo.ConvertTimeFromUtc(Start.AddSeconds(s), TimeZoneInfo.Local).ToString(Format);
        Assert.Equal("[HeaderV5]IntervalUtcStart,IntervalUtcEnd,intervalLocalStart,intervalLocalEnd", lines[0]);
        Assert.Equal(Row(0, 5, local(0) + "," + local(5)), lines[1]);
        Assert.Equal("[TOE]Utc_start_time,Utc_end_time,Pid,ProcessName,s0_time,Core_temp_0_avg,Core_temp_1_avg,Core_temp_2_avg,"
            + "Core_temp_3_avg,Core_temp_max,Core0_turbo_ms,Core1_turbo_ms,Core0_c0_ms,Core1_c0_ms,Pkg_power_mw,Gt_c0_ms,Gt_Freq_Avg,"
            + "Gt_Freq_min,Gt_Freq_max,Core_temp_4_avg,Core_temp_5_avg,Core_temp_6_avg,Core_temp_7_avg,Core3_turbo_ms,Core4_turbo_ms,"
            + "Core3_c0_ms,Core4_c0_ms", lines[2]);
        // Power 2000 is the mean of 1000, 2000 and 3000 at seconds 1 to 3, and core 0's c0 of 1500
        // is 50 % of three 1000 ms. The values under Core1_ are core 2's, with 2400 being 80 % of
        // 3000 ms. Temperature averages drop the fraction: core 1 reads 45 and 46 at seconds 4 and
        // 5, and the row shows 45.
        Assert.Equal(new[]
        {
            // Seconds 1 to 3: core 0 boosts half of each 1000 ms, core 2 half of 80 % at seconds 2 and 3.
            Row(0, 3, "100,editor,3000,42,43,44,45,46,1500,800,1500,2400,2000,30,500,600,900,,,,,,,,"),
            Row(3, 5, "200,browser,2000,44,45,46,47,48,1000,0,1000,1600,4500,20,1350,1200,1500,,,,,,,,"),
        }, rows);
    }

    [Fact]
    public void CutsRowsAtEveryForegroundSampleAndAtGaps()
    {
        Sample(1000, Cores(50, 1000, pid: 1, name: "a"));
        Sample(2000, Cores(50, 1000));
        Sample(3000, Cores(50, 1000, pid: 1, name: "a"));
        Sample(4000, Cores(50, 1000));
        Sample(20000, Cores(50, 1000));     // over 10 s: closes at 4 s
        Sample(21000, Cores(50, 1000, pid: 2, name: "b"));
        Sample(22000, Cores(50, 1000));
        Sample(22000, Cores(50, 1000));     // 0 ms: closes at 22 s
        Sample(23000, Cores(50, 1000, pid: 3, name: "c"));
        Sample(24000, Cores(50, 1000));
        Sample(40000, Cores(50, 1000));     // closes at 24 s
        Sample(41000, Cores(50, 1000));     // skipped: no app since the gap
        Sample(42000, Cores(50, 1000, pid: 4, name: "d"));
        Sample(60000, Cores(50, 1000, pid: 5, name: "e"));   // the gap isn't d's time
        Sample(61000, Cores(50, 1000));

        var rows = Run();

        // Only the two times, pid, name and s0_time are compared. A second sample of the same app
        // still starts a new row, as a at 1 s and 3 s shows, and d gets no row because its only
        // following interval is the gap.
        Assert.Equal(new[] { Row(1, 3, "1,a,2000"), Row(3, 4, "1,a,1000"), Row(21, 22, "2,b,1000"), Row(23, 24, "3,c,1000"), Row(60, 61, "5,e,1000") },
            rows.Select(row => string.Join(",", row.Split(',').Take(5))));
    }

    [Fact]
    public void NamesMissingOrNullTakeTheFirstNameOfTheirPid()
    {
        Sample(1000, Cores(50, 1000, pid: 7, name: "NULL"));
        Sample(2000, Cores(50, 1000, pid: 7, name: "editor"));
        Sample(3000, Cores(50, 1000, pid: 7, name: "renamed"));
        Sample(4000, Cores(50, 1000, pid: 8, name: ""));
        Sample(5000, Cores(50, 1000));

        var rows = Run();

        // Fields 2 and 3 are pid and name. NULL at 1 s becomes editor, the first other name of pid
        // 7, while a later name stays as given, and the empty name of pid 8 has no other to take.
        Assert.Equal(new[] { "7,editor", "7,editor", "7,renamed", "8," }, rows.Select(row => string.Join(",", row.Split(',').Skip(2).Take(2))));
    }

    [Fact]
    public void CoresAddTimeOnlyWhenAllReportAndBoostOnlyAboveMaxFrequency()
    {
        Sample(1000, Cores(50, 2000, pid: 1, name: "a"));
        Sample(2000, Cores(50, 2000));                          // equal to the maximum: no boost
        Sample(3000, Cores(50, 2000).Take(24).Concat(new object[] { "DX_C3_INSTFREQ", 2000 }).ToArray());  // core 3 lacks C0: nothing added
        Sample(4000, Cores(50, 2001));                          // half the time above the maximum
        Sample(5000, Core(0, 150, 2500, 2500, 50).Concat(Cores(50, 2500).Skip(8)).ToArray());  // core 0 boosts 1500 of 1000 ms: dropped
        Sample(6000, Core(0, 50, 500, 1000, 50).Concat(Cores(50, 2500).Skip(8)).ToArray());   // average below both readings: core 0 boosts 4/3 of 500 ms

        var rows = Run();

        // s0_time 4000 counts seconds 2, 4, 5 and 6, with second 3 skipped. Core 0's c0 is 1500
        // from three 500 ms, its 150 % at second 5 dropped. Its boost of 916 is 250 at second 4
        // plus 666 at second 6, and core 2's 1250 is 0, 250, 500 and 500.
        Assert.Equal(new[] { Row(1, 6, "1,a,4000,50,50,50,50,50,916,1250,1500,2000") }, rows.Select(row => string.Join(",", row.Split(',').Take(14))));
    }

    [Fact]
    public void EightCoresFillTheTrailingColumnsFromCores4To7()
    {
        Analyzer.globalData.ncores = 8;
        for (int s = 1; s <= 3; s++)
            Sample(1000 * s, Enumerable.Range(0, 8).SelectMany(core => Core(core, 10 * (core + 1), 2500, 2500, 40 + core))
                .Concat(s == 1 ? new object[] { "DX_FGAPP_PID", 1, "DX_FGAPP_NAME", "a" } : new object[0]).ToArray());

        var rows = Run();

        // With every core at 2500 MHz each boosts all its c0 time. The 200 and 600 are cores 0 and
        // 2 at 10 % and 30 % of 2000 ms, and the trailing 1000 and 1400 are cores 4 and 6. The
        // maximum of 47 is core 7. With no power or GT samples, power and the GT average are
        // empty, while GT c0, min and max are 0.
        Assert.Equal(new[] { Row(1, 3, "1,a,2000,40,41,42,43,47,200,600,200,600,,0,,0,0,44,45,46,47,1000,1400,1000,1400") }, rows);
    }

    [Fact]
    public void TwoCoresWriteTheRowsWithoutTemperatureOrCoreTimes()
    {
        Analyzer.globalData.ncores = 2;
        Sample(1000, Cores(50, 2500, pid: 1, name: "a"));
        Sample(2000, Cores(50, 2500));

        // The whole row is compared, so the number of empty and 0 fields is checked too.
        Assert.Equal(new[] { Row(1, 2, "1,a,1000,,,,,0,,0,,0,0,,,,,,,,") }, Run());
    }

    [Theory]
    [InlineData(false, 4, 2000)]
    [InlineData(true, 0, 2000)]
    [InlineData(true, 4, 0)]
    public void StopsWithoutLoaderCoresOrMaxFrequency(bool enabled, int ncores, int max)
    {
        // The samples are valid and are written while ncores is still 4, so only the settings
        // assigned next cause the stop.
        Sample(1000, Cores(50, 1000, pid: 1, name: "a"));
        Sample(2000, Cores(50, 1000));
        Analyzer.globalData.db_loader_enable = enabled;
        Analyzer.globalData.ncores = ncores;
        Analyzer.globalData.MaxCpuFrequency = max;

        Assert.Null(Run());
        Assert.Contains("WARNING: DB loader not enabled or invalid data", log.ToString());
    }

    [Fact]
    public void StopsWithoutDatabaseOrSamples()
    {
        Assert.Null(Run());
        Assert.Contains("WARNING: Data is not found in DB file", log.ToString());

        // The connection is closed before deleting because the open database holds the file; log
        // keeps both runs' output, so Contains still finds each warning.
        db.Dispose();
        File.Delete(Path.Combine(folder, "dbloader-000.db"));
        Assert.Null(Run());
        Assert.Contains("WARNING: DB file doesn't exist", log.ToString());
    }

    [Fact]
    public void LeavesAReportOfTheSameNameAsItWas()
    {
        Sample(1000, Cores(50, 1000, pid: 1, name: "a"));
        Sample(2000, Cores(50, 1000));
        // The report is created beforehand, so the task finds it in place and must leave its text
        // unchanged.
        File.WriteAllText(report, "earlier");

        Run();

        Assert.Equal("earlier", File.ReadAllText(report));
        Assert.Contains("WARNING: File already exists", log.ToString());
    }
}
