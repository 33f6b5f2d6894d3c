using System;
using System.IO;
using System.Linq;
using Raima.Rdm;
using System.Threading;
using System.Runtime.CompilerServices;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using Benchmarks;

public static partial class Perf09 {
    // shutdown - Whether we need to shutdown
    // rowsUpdated - Number of rows updated
    // queriesExecuted - Number of queries executed
    // conn - Connection we create initially
    // updater - Threads for updating rows and executing queries
    // reader
    // reporter
    public static bool shutdown {
      // shutdown, rowsUpdated and queriesExecuted are kept in BenchmarkDriver fields, so every
      // thread reads and writes the same values.
      get { return BenchmarkDriver.Shutdown; }
      set { BenchmarkDriver.Shutdown = value; }
    }
    public static int rowsUpdated {
      get { return BenchmarkDriver.RowsUpdated; }
      set { BenchmarkDriver.RowsUpdated = value; }
    }
    public static int queriesExecuted {
      get { return BenchmarkDriver.QueriesExecuted; }
      set { BenchmarkDriver.QueriesExecuted = value; }
    }
    public static RdmConnection conn {
      get { return BenchmarkDriver.Connection; }
    }
    public static Thread updater {
      get { return BenchmarkDriver.UpdaterThread; }
    }
    public static Thread reader {
      get { return BenchmarkDriver.ReaderThread; }
    }
    public static Thread reporter {
      get { return BenchmarkDriver.ReporterThread; }
    }

    // NumRows - Number of rows in the table, a multiple of transactionSize
    // transactionSize - Number of rows updated in each transaction
    public static int NumRows {
      get { return 100000; }
    }
    public static int transactionSize {
      get { return 1000; }
    }

    /// <summary>
    /// Database names are joined into SQL text directly, so only nonempty names of letters, digits
    /// and underscores are accepted.
    /// </summary>
    private static bool IsPlainName(string name) {
      return !string.IsNullOrEmpty(name) && name.All(ch => char.IsLetterOrDigit(ch) || ch == '_');
    }

    public static void DropDatabase(RdmConnection conn, string name) {
      RdmCommand cmd = conn.CreateCommand();
      // Invalid names are silently ignored, and every error from the drop is swallowed, so
      // dropping a database that does not exist is not an error.
      if (!IsPlainName(name))
        return;
      try {
        cmd.CommandText = "DROP DATABASE " + name;
        int i = cmd.ExecuteNonQuery();
      }
      catch (Exception exn) {
      }
    }

    public static void CreateThisDatabase(RdmConnection conn, string name, string[] cmds) {
      RdmCommand cmd = conn.CreateCommand();
      if (!IsPlainName(name))
        throw new ArgumentException("Invalid database name", "name");
      cmd.CommandText = "CREATE DATABASE " + name;
      int i = cmd.ExecuteNonQuery();

      // Schema commands run in array order before the single COMMIT, so later commands may depend
      // on earlier ones. An empty array creates an empty database.
      for (int ii = 0; ii <= cmds.Length - 1; ii++) {
        string c = cmds[ii];
        cmd.CommandText = c;
        int j = cmd.ExecuteNonQuery();
      }

      cmd.CommandText = "COMMIT";
      int k = cmd.ExecuteNonQuery();

      cmd.CommandText = "CLOSE " + name;
      int l = cmd.ExecuteNonQuery();
    }

    public static void AddRows(RdmConnection conn) {
      RdmCommand cmd = conn.CreateCommand();
      cmd.CommandText = "INSERT INTO Simple VALUES :id, 0";
      RdmParameter parm = cmd.Parameters.Add("id", RdmType.INT);
      RdmTransaction trans = conn.BeginTransaction();

      // Inserts ids 0 through NumRows-1 with int_col 0 in a single transaction.
      SeqModule.Iterate(FSharpFunc<int, Unit>.FromConverter(ii => {
        parm.Value = ii;
        int i = cmd.ExecuteNonQuery();
        return null;
      }), Operators.CreateSequence(Operators.OperatorIntrinsics.RangeInt32(0, 1, NumRows-1)));

      trans.Commit();
    }

    public static void Initialize(RdmConnection conn) {
      conn.Open();
      DropDatabase(conn, "Perf09");
      CreateThisDatabase(conn, "Perf09", new string[] { "CREATE TABLE Simple (id INTEGER PRIMARY KEY, int_col INTEGER)" });
      conn.ChangeDatabase("Perf09");
      AddRows(conn);
    }

    public static void UpdateRowsThread<T>(T _arg1) {
      // open connection
      RdmConnection conn = new RdmConnection("host=local;database=Perf09;openmode=s;tfstype=tfst;autocommit=off");
      conn.Open();

      // Create adapter
      RdmCommand cmd = conn.CreateCommand();
      // The WHERE clause always covers 1000 ids, whatever transactionSize is, while rowsUpdated
      // grows by transactionSize per transaction.
      cmd.CommandText = "UPDATE Simple SET int_col = int_col + 1 WHERE id >= :minid AND id < :minid + 1000";
      RdmParameter minparm = cmd.Parameters.Add("minid", RdmType.INT);

      Microsoft.FSharp.Core.ExtraTopLevelOperators.PrintFormatLine<FSharpFunc<int, Unit>>(new PrintfFormat<FSharpFunc<int, Unit>, TextWriter, Unit, Unit, int>("Updating rows in transactions of size %d")).Invoke(transactionSize);
      Microsoft.FSharp.Core.ExtraTopLevelOperators.PrintFormatLine(new PrintfFormat<Unit, TextWriter, Unit, Unit>(""));

      // update a subset of the rows, always with the same where clause, always ranges
      // based on the id column for the where clause
      SeqModule.Iterate(FSharpFunc<int, Unit>.FromConverter(minid => {
        RdmTransaction trans = conn.BeginTransaction();

        minparm.Value = minid;

        // update the table - ignore row generated result
        int i = cmd.ExecuteNonQuery();

        trans.Commit();
        // This read-then-write is not atomic, which holds only while this thread is the sole
        // writer of rowsUpdated.
        rowsUpdated = rowsUpdated + transactionSize;
        return null;
      }), SeqModule.Unfold(FSharpFunc<int, FSharpOption<Tuple<int, int>>>.FromConverter(minid => {
        // shutdown has been called, don't make any more loop entries
        if (shutdown)
          return null;
        else {
          // if we're at the end, need to start over at beginning and wrap if necessary
          int ret = minid;
          if ((ret < NumRows))
              return new FSharpOption<Tuple<int, int>>(new Tuple<int, int>(ret, minid+transactionSize));
          else
              return new FSharpOption<Tuple<int, int>>(new Tuple<int, int>(0, transactionSize));
        }
      }), 0));

      Microsoft.FSharp.Core.ExtraTopLevelOperators.PrintFormatLine(new PrintfFormat<Unit, TextWriter, Unit, Unit>(""));
      Microsoft.FSharp.Core.ExtraTopLevelOperators.PrintFormatLine(new PrintfFormat<Unit, TextWriter, Unit, Unit>("Ending updates"));
      conn.Close();
    }

    public static void ReaderThread<T>(T _arg2) {
      // create connection
      RdmConnection conn = new RdmConnection("host=local;database=Perf09;openmode=s;tfstype=tfst;autocommit=off");
      conn.Open();

      // create command for reading
      RdmCommand cmd = conn.CreateCommand();
      cmd.CommandText = "SELECT SUM(int_col) FROM Simple";

      Microsoft.FSharp.Core.ExtraTopLevelOperators.PrintFormatLine(new PrintfFormat<Unit, TextWriter, Unit, Unit>("Reading the contents of the table"));

      // loop until told to stop
      while (!(shutdown)) {
        // create adapter and fetch
        var dt = cmd.ExecuteScalar();
        // Counts completed queries only; the result is discarded.
        queriesExecuted = queriesExecuted + 1;
      }

      Microsoft.FSharp.Core.ExtraTopLevelOperators.PrintFormatLine(new PrintfFormat<Unit, TextWriter, Unit, Unit>("Ending reading"));
      conn.Close();
    }

    public static void ReporterThread<T>(T _arg3) {
      // Every second, report on the number of rows updated and number of queries executed
      SeqModule.Iterate(FSharpFunc<int, Unit>.FromConverter(secs => {
        // Rows per second uses integer division, so 2500 rows in 2 seconds shows as 1250 and 2501
        // also shows as 1250. Queries per second is computed as a double.
        return Microsoft.FSharp.Core.ExtraTopLevelOperators.PrintFormatLine<FSharpFunc<int, FSharpFunc<int, FSharpFunc<int, FSharpFunc<double, FSharpFunc<int, Unit>>>>>>(new PrintfFormat<FSharpFunc<int, FSharpFunc<int, FSharpFunc<int, FSharpFunc<double, FSharpFunc<int, Unit>>>>>, TextWriter, Unit, Unit, Tuple<int, int, int, double, int>>("Updated %d rows (%d/sec) and executed %d queries (%.2f/sec) in %d secs")).Invoke(rowsUpdated).Invoke(rowsUpdated / secs).Invoke(queriesExecuted).Invoke(System.Convert.ToDouble(queriesExecuted) / System.Convert.ToDouble(secs)).Invoke(secs);
      }), SeqModule.Unfold(FSharpFunc<int, FSharpOption<Tuple<int, int>>>.FromConverter(secs => {
        // sleep one second
        Thread.Sleep(1000);
        // The sleep comes before the shutdown check, so up to one second can pass after shutdown
        // before this thread ends. The reported second count starts at 1, so the per-second
        // division never divides by zero.
        if ((!(shutdown)))
            return new FSharpOption<Tuple<int, int>>(new Tuple<int, int>(secs, secs + 1));
        else
            return null;
      }), 1));
    }

    internal sealed class UpdaterThreadStart {
      public void Invoke() {
        UpdateRowsThread<Unit>(null);
      }
    }

    internal sealed class ReaderThreadStart {
      public void Invoke() {
        ReaderThread<Unit>(null);
      }
    }

    internal sealed class ReporterThreadStart {
      public void Invoke() {
        ReporterThread<Unit>(null);
      }
    }

    public static void Main() {
      BenchmarkDriver.Run();
    }
}
