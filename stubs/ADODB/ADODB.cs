// Stand-in for the ADODB COM library, which has no COM host here: only the members that
// GetNews calls, handing each statement on to System.Data.SqlClient.
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Text.RegularExpressions;

namespace ADODB
{
    public enum CursorTypeEnum { adOpenUnspecified, adOpenKeyset, adOpenDynamic }

    public enum LockTypeEnum { adLockUnspecified, adLockPessimistic, adLockOptimistic }

    public class Connection
    {
        internal SqlConnection Sql;

        // Takes an OLE DB connection string; its Provider part means nothing to SqlClient.
        public void Open(string ConnectionString, string UserID, string Password, int Options)
        {
            // UserID, Password and Options are ignored here; ADODB hands user and password to the
            // provider.
            var builder = new DbConnectionStringBuilder { ConnectionString = ConnectionString };
            builder.Remove("Provider");
            Sql = new SqlConnection(builder.ConnectionString);
            Sql.Open();
        }

        public void Execute(string CommandText, out object RecordsAffected, int Options)
        {
            RecordsAffected = new SqlCommand(CommandText, Sql).ExecuteNonQuery();
        }

        public void Close() => Sql.Close();
    }

    public class ConnectionClass : Connection { }

    public class Recordset
    {
        private readonly DataTable table = new DataTable();
        private Connection connection;
        private string tableName;
        private int position;

        public void Open(object Source, object ActiveConnection, CursorTypeEnum CursorType, LockTypeEnum LockType, int Options)
        {
            // CursorType and LockType are ignored and every row is read into memory at once,
            // whereas ADODB opens the cursor and locks they name.
            connection = (Connection)ActiveConnection;
            tableName = Regex.Match((string)Source, @"\bfrom\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
            new SqlDataAdapter(new SqlCommand((string)Source, connection.Sql)).Fill(table);
            position = 0;
        }

        public bool EOF => position >= table.Rows.Count;

        public bool BOF => table.Rows.Count == 0;

        public int RecordCount => table.Rows.Count;

        public Fields Fields => new Fields(table.Rows[position]);

        public void MoveNext() => position++;

        public void Close() => table.Clear();

        public void AddNew(object FieldList, object Values)
        {
            table.Rows.Add(table.NewRow());
            position = table.Rows.Count - 1;
        }

        // Inserts the row made by AddNew into the table the Recordset was opened on.
        public void Update(object Fields, object Values)
        {
            // Update always inserts, even a row not made by AddNew, unlike ADODB, which writes
            // edits of an existing row back in place.
            var columns = table.Columns.Cast<DataColumn>().ToList();
            var command = new SqlCommand("INSERT INTO " + tableName + " (" + string.Join(", ", columns.Select(c => "[" + c.ColumnName + "]"))
                + ") VALUES (" + string.Join(", ", columns.Select(c => "@p" + c.Ordinal)) + ")", connection.Sql);
            foreach (var column in columns)
                command.Parameters.AddWithValue("@p" + column.Ordinal, table.Rows[position][column]);
            command.ExecuteNonQuery();
        }
    }

    public class RecordsetClass : Recordset { }

    public class Fields
    {
        private readonly DataRow row;

        internal Fields(DataRow row) => this.row = row;

        public int Count => row.Table.Columns.Count;

        public Field this[object Index] => new Field(row, Index is string name ? row.Table.Columns[name] : row.Table.Columns[Convert.ToInt32(Index)]);
    }

    public class Field
    {
        private readonly DataRow row;
        private readonly DataColumn column;

        internal Field(DataRow row, DataColumn column)
        {
            this.row = row;
            this.column = column;
        }

        public object Value
        {
            get => row[column];
            set => row[column] = value;
        }
    }
}
