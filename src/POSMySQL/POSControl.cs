/*
 * Wraps MySQL access. EstablishConnection opens a connection from the POSConnectionString setting,
 * List and sqlExecute run parameterized SQL through one shared command builder, and FormatParam
 * copies a language's format strings into a FormatClass.
 */
using System;
using System.Configuration;
using System.Data;
using MySql.Data.MySqlClient;

namespace POSMySQL.POSControl
{
    public class CDBUtil
    {
        public MySqlConnection EstablishConnection()
        {
            MySqlConnection conn = new MySqlConnection(ConfigurationManager.ConnectionStrings["POSConnectionString"].ConnectionString);
            // The connection is returned already open, and the caller owns it and must close it.
            conn.Open();
            return conn;
        }

        // parameters: name, value, name, value, ...
        public DataTable List(MySqlConnection conn, string sql, params object[] parameters)
        {
            DataTable dt = new DataTable();
            using (MySqlDataAdapter adapter = new MySqlDataAdapter(Command(conn, sql, parameters)))
                adapter.Fill(dt);
            return dt;
        }

        public int sqlExecute(MySqlConnection conn, string sql, params object[] parameters)
        {
            // The affected-row count is returned; callers compare it with zero to see whether a
            // conditional UPDATE matched.
            return Command(conn, sql, parameters).ExecuteNonQuery();
        }

        private MySqlCommand Command(MySqlConnection conn, string sql, object[] parameters)
        {
            MySqlCommand cmd = new MySqlCommand(sql, conn);
            // Parameters must come in name and value pairs; an odd count makes parameters[i + 1]
            // throw IndexOutOfRangeException.
            for (int i = 0; i < parameters.Length; i += 2)
                cmd.Parameters.AddWithValue((string)parameters[i], parameters[i + 1]);
            return cmd;
        }
    }

    public class FormatClass
    {
        public string CultureString { get; set; }
        public string FullDateFormat { get; set; }
        public string FullDateTimeFormat { get; set; }
        public string MaterialQtyFormat { get; set; }
    }

    public class UtilityFunction
    {
        public void FormatParam(ref FormatClass formatClass, int langId, MySqlConnection conn)
        {
            // An unknown langId returns no rows, so Rows[0] throws before any field is set.
            DataRow row = new CDBUtil().List(conn, "SELECT * FROM languages WHERE LangID=@lang", "@lang", langId).Rows[0];
            formatClass.CultureString = row["CultureString"].ToString();
            formatClass.FullDateFormat = row["FullDateFormat"].ToString();
            formatClass.FullDateTimeFormat = row["FullDateTimeFormat"].ToString();
            formatClass.MaterialQtyFormat = row["MaterialQtyFormat"].ToString();
        }
    }
}
