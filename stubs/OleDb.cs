// Stand-in for the Jet/ACE OLE DB engine, which is a Windows host that can't be had here (and
// Mono's own OleDb classes throw "not implemented"). It holds only the OleDb members that
// Program.cs calls and hands the work on to SQLite through Mono.Data.Sqlite: the Data Source of
// the connection string names an SQLite file. On the way in, it rewrites the Jet forms that
// Program.cs sends and SQLite lacks; LEN and ISDATE are registered as SQLite functions.
using System;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    public class OleDbConnection : IDisposable
    {
        internal readonly SqliteConnection Inner;

        static OleDbConnection()
        {
            SqliteFunction.RegisterFunction(typeof(LenFunction));
            SqliteFunction.RegisterFunction(typeof(IsDateFunction));
        }

        public OleDbConnection(string connectionString)
        {
            // Provider and the other keys are Jet's and are ignored.
            DbConnectionStringBuilder jet = new DbConnectionStringBuilder { ConnectionString = connectionString };
            SqliteConnectionStringBuilder sqlite = new SqliteConnectionStringBuilder
            {
                DataSource = (string)jet["Data Source"],
                // As with Jet, a missing file is an error and is never created.
                FailIfMissing = true
            };
            Inner = new SqliteConnection(sqlite.ConnectionString);
        }

        public ConnectionState State
        {
            get { return Inner.State; }
        }

        public void Open()
        {
            Inner.Open();
        }

        public void Close()
        {
            Inner.Close();
        }

        public void Dispose()
        {
            Inner.Dispose();
        }
    }

    public class OleDbCommand : IDisposable
    {
        private readonly OleDbConnection connection;

        public OleDbCommand(string commandText, OleDbConnection connection)
        {
            CommandText = commandText;
            this.connection = connection;
        }

        public string CommandText { get; set; }

        public int ExecuteNonQuery()
        {
            using (SqliteCommand cmd = ToSqlite())
            {
                return cmd.ExecuteNonQuery();
            }
        }

        public object ExecuteScalar()
        {
            using (SqliteCommand cmd = ToSqlite())
            {
                object value = cmd.ExecuteScalar();
                // Jet gives COUNT(*) as a 32-bit integer.
                return value is long ? (object)Convert.ToInt32(value) : value;
            }
        }

        internal SqliteCommand ToSqlite()
        {
            return new SqliteCommand(ToSqliteSql(CommandText), connection.Inner);
        }

        private static string ToSqliteSql(string sql)
        {
            // #m/d/yyyy# date literals become the ISO text the dates are stored as.
            sql = Regex.Replace(sql, @"#(\d{1,2})/(\d{1,2})/(\d{4})#", m => string.Format("'{0}-{1:D2}-{2:D2}'",
                m.Groups[3].Value, int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value)));
            sql = Regex.Replace(sql, @"^\s*DELETE\s+\*\s+FROM\b", "DELETE FROM", RegexOptions.IgnoreCase);
            // UPDATE a AS x INNER JOIN b AS y ON <on> SET x.col = <value> WHERE <where>
            return Regex.Replace(sql,
                @"^\s*UPDATE\s+(\w+)\s+AS\s+(\w+)\s+INNER\s+JOIN\s+(\w+)\s+AS\s+(\w+)\s+ON\s+(.+?)\s+SET\s+\w+\.(.+?)\s+WHERE\s+(.+?);?\s*$",
                "UPDATE $1 AS $2 SET $6 FROM $3 AS $4 WHERE ($5) AND ($7)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        public void Dispose()
        {
        }
    }

    public class OleDbDataAdapter : IDisposable
    {
        private readonly OleDbCommand command;

        public OleDbDataAdapter(OleDbCommand command)
        {
            this.command = command;
        }

        public int Fill(DataTable dataTable)
        {
            using (SqliteCommand cmd = command.ToSqlite())
            using (SqliteDataAdapter adapter = new SqliteDataAdapter(cmd))
            {
                return adapter.Fill(dataTable);
            }
        }

        public void Dispose()
        {
        }
    }

    [SqliteFunction(Name = "LEN", Arguments = 1, FuncType = FunctionType.Scalar)]
    public class LenFunction : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            // Len of NULL is NULL, as in Jet.
            return args[0] is DBNull ? (object)DBNull.Value : Convert.ToString(args[0], CultureInfo.InvariantCulture).Length;
        }
    }

    [SqliteFunction(Name = "ISDATE", Arguments = 1, FuncType = FunctionType.Scalar)]
    public class IsDateFunction : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            DateTime date;
            return args[0] is string && DateTime.TryParse((string)args[0], CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
        }
    }
}
