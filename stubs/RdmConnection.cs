// Stand-in for the database client that the program is written against, which no package
// registry serves. It keeps the members the program calls and hands each statement on to SQLite
// (Microsoft.Data.Sqlite). A database NAME is the file NAME.db in the current directory. The real
// client takes its place in a real build.
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace Raima.Rdm {
  public enum RdmType { INT = SqliteType.Integer }

  public class RdmConnection : DbConnection {
    internal SqliteConnection Sqlite;
    internal SqliteTransaction Transaction;

    public RdmConnection(string connectionString) { ConnectionString = connectionString; }

    public override string ConnectionString { get; set; }
    public override string Database => throw new NotSupportedException();
    public override string DataSource => throw new NotSupportedException();
    public override string ServerVersion => throw new NotSupportedException();
    public override ConnectionState State => throw new NotSupportedException();

    // Selects the database named by "database=" in the connection string, if any.
    public override void Open() {
      Match m = Regex.Match(ConnectionString, @"(?:^|;)\s*database=([^;]*)", RegexOptions.IgnoreCase);
      if (m.Success)
        ChangeDatabase(m.Groups[1].Value.Trim());
    }

    public override void Close() {
      Sqlite?.Close();
      Sqlite = null;
      Transaction = null;
    }

    public override void ChangeDatabase(string name) => Select(name, SqliteOpenMode.ReadWrite);

    void Select(string name, SqliteOpenMode mode) {
      Close();
      Sqlite = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = name + ".db", Mode = mode, Pooling = false }.ToString());
      Sqlite.Open();
    }

    // Runs the database-level statements; anything else goes to SQLite.
    internal bool RunDatabaseStatement(string sql) {
      string[] words = sql.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
      string verb = words.Length == 0 ? "" : words[0].ToUpperInvariant();
      if (words.Length == 3 && words[1].ToUpperInvariant() == "DATABASE" && verb == "CREATE") {
        Select(words[2], SqliteOpenMode.ReadWriteCreate);
        // WAL lets the updater and the reader work on their own connections at once; the schema
        // statements that follow wait for the program's COMMIT.
        Execute("PRAGMA journal_mode=WAL; BEGIN");
      }
      else if (words.Length == 3 && words[1].ToUpperInvariant() == "DATABASE" && verb == "DROP") {
        if (!File.Exists(words[2] + ".db"))
          throw new SqliteException("No database " + words[2], 1);
        foreach (string suffix in new[] { ".db", ".db-wal", ".db-shm" })
          File.Delete(words[2] + suffix);
      }
      else if (words.Length == 2 && verb == "CLOSE")
        Close();
      else
        return false;
      return true;
    }

    void Execute(string sql) {
      using SqliteCommand cmd = Sqlite.CreateCommand();
      cmd.CommandText = sql;
      cmd.ExecuteNonQuery();
    }

    public new RdmCommand CreateCommand() => new RdmCommand(this);

    public new RdmTransaction BeginTransaction() {
      Transaction = Sqlite.BeginTransaction();
      return new RdmTransaction(this);
    }

    protected override DbCommand CreateDbCommand() => throw new NotSupportedException();
    protected override DbTransaction BeginDbTransaction(IsolationLevel level) => throw new NotSupportedException();
  }

  public class RdmTransaction {
    readonly RdmConnection conn;
    internal RdmTransaction(RdmConnection conn) { this.conn = conn; }

    public void Commit() {
      conn.Transaction.Commit();
      conn.Transaction = null;
    }
  }

  public class RdmCommand {
    readonly RdmConnection conn;
    readonly SqliteCommand inner = new SqliteCommand();
    string text;

    internal RdmCommand(RdmConnection conn) {
      this.conn = conn;
      Parameters = new RdmParameterCollection(inner.Parameters);
    }

    // "VALUES :id, 0" is written without the parentheses that SQLite needs.
    public string CommandText {
      get => text;
      set {
        text = value;
        inner.CommandText = Regex.Replace(value, @"\bVALUES\s+([^(\s].*)$", "VALUES ($1)", RegexOptions.IgnoreCase);
      }
    }
    public RdmParameterCollection Parameters { get; }

    public int ExecuteNonQuery() => conn.RunDatabaseStatement(CommandText) ? 0 : Prepare().ExecuteNonQuery();
    public object ExecuteScalar() => conn.RunDatabaseStatement(CommandText) ? null : Prepare().ExecuteScalar();

    SqliteCommand Prepare() {
      inner.Connection = conn.Sqlite ?? throw new InvalidOperationException("No database is open");
      inner.Transaction = conn.Transaction;
      return inner;
    }
  }

  public class RdmParameterCollection {
    readonly SqliteParameterCollection inner;
    internal RdmParameterCollection(SqliteParameterCollection inner) { this.inner = inner; }

    // The name is written ":name" in the SQL and added here without the colon.
    public RdmParameter Add(string name, RdmType type) => new RdmParameter(inner.Add(":" + name, (SqliteType)type));
  }

  public class RdmParameter {
    readonly SqliteParameter inner;
    internal RdmParameter(SqliteParameter inner) { this.inner = inner; }

    public object Value { get => inner.Value; set => inner.Value = value; }
  }
}
