/*
 * Runs a console benchmark: it resets counters, prints a banner, opens an RDM connection and
 * initializes through Perf09, then starts the three threads held in Perf09. It waits for Enter,
 * raises the Perf09 shutdown flag, joins those threads and closes the connection before a final
 * Enter prompt.
 */
using Microsoft.FSharp.Core;
using System;
using System.IO;
using System.Threading;
using Raima.Rdm;

namespace Benchmarks
{
  internal static class BenchmarkDriver
  {
    internal static bool Shutdown;
    internal static int RowsUpdated;
    internal static int QueriesExecuted;
    internal static RdmConnection Connection;
    internal static Thread UpdaterThread;
    internal static Thread ReaderThread;
    internal static Thread ReporterThread;
    internal static int TransactionCount;
    public static void Run() {
      // Resetting these first means a repeated call to Run begins from zero counts with the flag
      // cleared.
      BenchmarkDriver.Shutdown = false;
      BenchmarkDriver.RowsUpdated = 0;
      BenchmarkDriver.QueriesExecuted = 0;
      Unit unitVar0 = ExtraTopLevelOperators.PrintFormatLine(new PrintfFormat<Unit, TextWriter, Unit, Unit, Unit>("Perf09 Example"));
      Unit unitVar1 = ExtraTopLevelOperators.PrintFormatLine(new PrintfFormat<Unit, TextWriter, Unit, Unit, Unit>(""));
      BenchmarkDriver.Connection = new RdmConnection("host=local;openmode=s;tfstype=tfst;autocommit=off");
      Perf09.Initialize(Perf09.conn);
      Unit unitVar2 = ExtraTopLevelOperators.PrintFormatLine(new PrintfFormat<Unit, TextWriter, Unit, Unit, Unit>(""));
      // Each thread body is the Invoke method of a closure object created from Perf09.
      BenchmarkDriver.UpdaterThread = new Thread(new ThreadStart(new Perf09.UpdaterThreadStart().Invoke));
      BenchmarkDriver.ReaderThread = new Thread(new ThreadStart(new Perf09.ReaderThreadStart().Invoke));
      BenchmarkDriver.ReporterThread = new Thread(new ThreadStart(new Perf09.ReporterThreadStart().Invoke));
      Perf09.updater.Start();
      Perf09.reader.Start();
      Perf09.reporter.Start();
      // Blocks here until Enter is pressed while the started threads keep running.
      string str0 = Console.ReadLine();
      // The flag is set before any Join, and all three Joins complete before Close, so no joined
      // thread still runs when the connection closes.
      Perf09.shutdown = true;
      Perf09.updater.Join();
      Perf09.reader.Join();
      Perf09.reporter.Join();
      Unit unitVar3 = ExtraTopLevelOperators.PrintFormatLine(new PrintfFormat<Unit, TextWriter, Unit, Unit, Unit>(""));
      Perf09.conn.Close();
      Unit unitVar4 = ExtraTopLevelOperators.PrintFormatLine(new PrintfFormat<Unit, TextWriter, Unit, Unit, Unit>(""));
      Unit unitVar5 = ExtraTopLevelOperators.PrintFormatLine(new PrintfFormat<Unit, TextWriter, Unit, Unit, Unit>(""));
      // The second ReadLine keeps the console open until the user confirms.
      Unit unitVar6 = ExtraTopLevelOperators.PrintFormatLine(new PrintfFormat<Unit, TextWriter, Unit, Unit, Unit>("Hit <Enter> to continue"));
      string str1 = Console.ReadLine();
    }
  }
}
