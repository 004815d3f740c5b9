// Stand-in for the office application (a host program that is not rebuilt here): it reads the
// cfg named by the option svrConfigFileName and hands out its four factories over a SQLite
// database (Mono.Data.Sqlite), which is created from rentaRa.sql when its file is missing.
// Members nothing calls throw NotImplementedException.
namespace melrovelLib
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Dynamic;
    using System.Globalization;
    using System.IO;
    using System.Text.RegularExpressions;
    using ADODB;
    using codataLib;
    using cosvrLib;
    using couserLib;
    using Mono.Data.Sqlite;

    public class melrovel_application : Icolloa_application
    {
        private readonly Dictionary<string, object> options = new Dictionary<string, object>();
        private readonly Dictionary<string, string> settings = new Dictionary<string, string>();
        private string sPath;
        private melrovel_dbs oDbs;

        public string path { get { return sPath; } }

        public void setOption(string name, object value)
        {
            options[name] = value;
        }

        public void load(string path, string reserved)
        {
            string sFileName = Path.GetFullPath((string)options["svrConfigFileName"]);
            foreach (string sLine in File.ReadAllLines(sFileName))
            {
                int iPos = sLine.IndexOf('=');
                if (iPos > 0)
                    settings[sLine.Substring(0, iPos).Trim()] = sLine.Substring(iPos + 1).Trim();
            }
            sPath = Path.Combine(Path.GetDirectoryName(sFileName), getSetting("path")).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string sDatabase = Path.Combine(sPath, getSetting("database"));
            bool bNew = !File.Exists(sDatabase);
            oDbs = new melrovel_dbs("Data Source=" + sDatabase);
            if (bNew)
                using (StreamReader oSchema = new StreamReader(typeof(melrovel_application).Assembly.GetManifestResourceStream("rentaRa.sql")))
                    oDbs.executeNonQuery(oSchema.ReadToEnd());
        }

        public string getSetting(string name)
        {
            string value;
            return settings.TryGetValue(name, out value) ? value : "";
        }

        public object getFactory(string name)
        {
            switch (name)
            {
                case "melrovel_dbs": return oDbs;
                case "melrovel_utility": return new melrovel_utility(this);
                case "melrovel_form": return new melrovel_form(oDbs);
                case "melrovel_session": return new melrovel_session();
                default: return null;
            }
        }

        public dynamic configuration
        {
            get
            {
                dynamic oConfiguration = new ExpandoObject();
                oConfiguration.sDingTalkConfiguration = getSetting("sDingTalkConfiguration");
                return oConfiguration;
            }
        }

        public void unload(string reserved)
        {
            oDbs = null;
        }

        public void set_objects(object index, object pVal) { throw new NotImplementedException(); }
        public object get_objects(object index) { throw new NotImplementedException(); }
        public object newSession() { throw new NotImplementedException(); }
        public string this[string name] { get { throw new NotImplementedException(); } }
    }

    public class melrovel_dbs : Icolloa_dbs
    {
        private readonly string sConnection;

        public melrovel_dbs(string connection)
        {
            sConnection = connection;
        }

        private SqliteCommand command(string commandText)
        {
            // The application's SQL is Jet's: TOP n becomes limit n, #y/m/d h:m:s# a quoted date.
            commandText = Regex.Replace(commandText, @"^\s*select\s+top\s+(\d+)\s+(.*)$", "select $2 limit $1", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            commandText = Regex.Replace(commandText, @"#(\d+/\d+/\d+ \d+:\d+:\d+)#", m => "'" + DateTime.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture).ToString("yyyy-MM-dd HH:mm:ss") + "'");
            SqliteConnection oConnection = new SqliteConnection(sConnection);
            oConnection.Open();
            return new SqliteCommand(commandText, oConnection);
        }

        public dynamic executeScalar(string commandText)
        {
            using (SqliteCommand oCommand = command(commandText))
            using (oCommand.Connection)
                return oCommand.ExecuteScalar() ?? DBNull.Value;
        }

        public dynamic executeReader(string commandText, ref object affected)
        {
            DataTable oTable = new DataTable();
            using (SqliteCommand oCommand = command(commandText))
            using (oCommand.Connection)
                new SqliteDataAdapter(oCommand).Fill(oTable);
            return new Recordset(oTable, Regex.Match(commandText, @"\bfrom\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value);
        }

        public dynamic executeQuery(string commandText, ref object affected)
        {
            return executeReader(commandText, ref affected);
        }

        public void updateRecordset(object prs, int flag)
        {
            Recordset rs = (Recordset)prs;
            foreach (DataRow oRow in rs.Table.Rows)
            {
                if (oRow.RowState != DataRowState.Added && oRow.RowState != DataRowState.Modified)
                    continue;
                List<string> aNames = new List<string>();
                List<string> aSets = new List<string>();
                foreach (DataColumn oColumn in rs.Table.Columns)
                {
                    aNames.Add(oColumn.ColumnName);
                    aSets.Add(oColumn.ColumnName + "=@" + oColumn.ColumnName);
                }
                using (SqliteCommand oCommand = command(oRow.RowState == DataRowState.Added
                    ? "insert into " + rs.TableName + " (" + string.Join(",", aNames) + ") values (@" + string.Join(",@", aNames) + ")"
                    : "update " + rs.TableName + " set " + string.Join(",", aSets) + " where sid=@sid"))
                using (oCommand.Connection)
                {
                    foreach (DataColumn oColumn in rs.Table.Columns)
                        oCommand.Parameters.AddWithValue("@" + oColumn.ColumnName, oRow[oColumn]);
                    oCommand.ExecuteNonQuery();
                }
            }
            rs.Table.AcceptChanges();
        }

        public object executeNonQuery(string commandText)
        {
            using (SqliteCommand oCommand = command(commandText))
            using (oCommand.Connection)
                return oCommand.ExecuteNonQuery();
        }

        public string this[string name] { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
    }

    public class melrovel_utility : Icolloa_utility
    {
        private readonly melrovel_application oApp;

        public melrovel_utility(melrovel_application application)
        {
            oApp = application;
        }

        public string this[string name] { get { return oApp.getSetting(name); } set { throw new NotImplementedException(); } }

        public DateTime now()
        {
            return DateTime.Now;
        }
    }

    public class melrovel_form : Icolloa_form
    {
        private readonly melrovel_dbs oDbs;

        public melrovel_form(melrovel_dbs dbs)
        {
            oDbs = dbs;
        }

        public int getUniqueId(string tableName, string fieldName)
        {
            return Convert.ToInt32(oDbs.executeScalar("select ifnull(max(" + fieldName + "),0)+1 from " + tableName));
        }
    }

    public class melrovel_session : Icolloa_sessions
    {
        public void notifyX(string uidList, string message, int count) { throw new NotImplementedException(); }

        public void close(int flag) { }
    }
}
