/*
 * Exercises the Perf09 program against a real database: each test starts from counts reset to
 * zero, builds the Simple table with Initialize, runs one worker method on its own thread until a
 * condition holds, then sets shutdown and reads the results back through a separate connection.
 * Console output is captured to check the exact lines the program prints.
 */
using System;
using System.IO;
using System.Threading;
using Raima.Rdm;
using Xunit;

// The tests share the program's static counts and its database, so they stay in this one class,
// which xunit runs one test at a time.
public class Perf09Tests {
  /// <summary>
  /// RunUntil leaves shutdown true and the workers raise the counts, so both must be cleared before
  /// each test.
  /// </summary>
  public Perf09Tests() {
    Perf09.shutdown = false;
    Perf09.rowsUpdated = 0;
    Perf09.queriesExecuted = 0;
  }

  static void Initialize() {
    RdmConnection conn = new RdmConnection("host=local;openmode=s;tfstype=tfst;autocommit=off");
    Perf09.Initialize(conn);
    conn.Close();
  }

  static int Scalar(string sql) {
    RdmConnection conn = new RdmConnection("host=local;database=Perf09;openmode=s;tfstype=tfst;autocommit=off");
    conn.Open();
    RdmCommand cmd = conn.CreateCommand();
    cmd.CommandText = sql;
    int result = Convert.ToInt32(cmd.ExecuteScalar());
    conn.Close();
    return result;
  }

  /// <summary>
  /// The finally restores the real console even when run throws, so later tests still print
  /// normally.
  /// </summary>
  static string Capture(Action run) {
    TextWriter console = Console.Out;
    StringWriter output = new StringWriter();
    Console.SetOut(output);
    try { run(); } finally { Console.SetOut(console); }
    return output.ToString();
  }

  /// <summary>
  /// The job gets up to 60 seconds to meet done, then another 60 to stop after shutdown is set.
  /// </summary>
  static void RunUntil(Action<int> job, Func<bool> done) {
    Thread thread = new Thread(() => job(0));
    thread.Start();
    Assert.True(SpinWait.SpinUntil(done, 60000));
    Perf09.shutdown = true;
    Assert.True(thread.Join(60000));
  }

  // Gives Enter only after the reporter has had time to print.
  class SlowEnter : TextReader {
    public override string ReadLine() { Thread.Sleep(1500); return ""; }
  }

  [Fact]
  public void ProgramRunsThreeThreadsUntilEnter() {
    Console.SetIn(new SlowEnter());
    string output = Capture(Perf09.Main);
    foreach (string line in new[] { "Perf09 Example", "Updating rows in transactions of size 1000",
        "Reading the contents of the table", "Ending updates", "Ending reading", "Hit <Enter> to continue" })
      Assert.Contains(line, output);
    Assert.Matches(@"Updated \d+ rows \(\d+/sec\) and executed \d+ queries", output);
  }

  [Fact]
  public void InitializeDropsTheOldDatabaseAndFillsANewOne() {
    Initialize();
    Initialize();
    // The second Initialize must replace the first database, so every row is back at zero.
    Assert.Equal(Perf09.NumRows, Scalar("SELECT COUNT(*) FROM Simple"));
    Assert.Equal(0, Scalar("SELECT SUM(int_col) FROM Simple"));
  }

  [Fact]
  public void DatabaseNamesThatAreNotPlainAreRefused() {
    Initialize();
    RdmConnection conn = new RdmConnection("host=local;openmode=s;tfstype=tfst;autocommit=off");
    Assert.Throws<ArgumentException>(() => Perf09.CreateThisDatabase(conn, "Perf09 ", new string[0]));
    Perf09.DropDatabase(conn, "Perf09 ");
    Perf09.DropDatabase(conn, "NoSuchDatabase");
    Assert.Equal(Perf09.NumRows, Scalar("SELECT COUNT(*) FROM Simple"));
  }

  [Fact]
  public void UpdaterWrapsAtTheEndAndCountsOnlyRowsItUpdated() {
    Initialize();
    // Waiting past NumRows forces the updater to wrap; with NumRows + 5 updates the column sum
    // must equal exactly NumRows + 5.
    RunUntil(Perf09.UpdateRowsThread, () => Perf09.rowsUpdated > Perf09.NumRows);
    Assert.Equal(Perf09.rowsUpdated, Scalar("SELECT SUM(int_col) FROM Simple"));
  }

  [Fact]
  public void ReaderCountsQueriesUntilShutdown() {
    Initialize();
    RunUntil(Perf09.ReaderThread, () => Perf09.queriesExecuted > 0);
  }

  [Fact]
  public void ReporterPrintsCountsAndRatesEachSecond() {
    Perf09.rowsUpdated = 2500;
    Perf09.queriesExecuted = 3;
    // done sleeps 1.5 seconds, so the reporter prints once: 2500 rows over 1 second gives
    // 2500/sec, and 3 queries give 3.00/sec.
    string output = Capture(() => RunUntil(Perf09.ReporterThread, () => { Thread.Sleep(1500); return true; }));
    Assert.Equal("Updated 2500 rows (2500/sec) and executed 3 queries (3.00/sec) in 1 secs" + Environment.NewLine, output);
  }
}
