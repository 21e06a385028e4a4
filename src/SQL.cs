using MilaLia.Core.Extensions;
using MilaLia.Core.Extensions.Data;
using MilaLia.Core.Shared;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Sql;
using System.Data.SqlClient;
using System.Linq;

namespace MilaLia.Core
{
    /// <summary>
    /// All state is static, so every caller in the process shares the same connection map, security
    /// token and connection-test cache.
    /// </summary>
    public static class SQL
    {
        /// <summary>
        /// Parameters with this name are skipped by both command setup methods, which is how
        /// EmptyParam adds nothing to a command.
        /// </summary>
        private const string IGNORE_THIS = "IGNORE_THIS_PARAMETER";

        /// <summary>
        /// Database must stay the second segment, because GetBdName reads the part after the first
        /// ';': "Data Source=srv; Database=Alunos; Integrated Security=true;" gives "Alunos".
        /// </summary>
        private const string CNN_TEMPLATE = "Data Source={0}; Database={1}; {2}";
        /// <summary>
        /// Tried in this order by GetSecurityToken, and the first that opens a connection is kept.
        /// </summary>
        private const string INTEGRATED_SECURITY = "Integrated Security=true;";
        private const string LOGIN_PASSWORD = "User Id=<user>; Password=<password>;";
        private const string LOGIN_PASSWORD2 = "User Id=<user2>; Password=<password2>;";

        /// <summary>
        /// Holds connection strings, timeout suffix included, that have opened once. Only successes
        /// are recorded, so a failing string is retried on every call.
        /// </summary>
        private static List<String> goodConnections = new List<string>();
        /// <summary>
        /// Lets the overloads without parameters pass a one-element array; its name matches
        /// IGNORE_THIS so nothing reaches the command.
        /// </summary>
        public static readonly SqlParameter EmptyParam = new SqlParameter(IGNORE_THIS, null);

        /// <summary>
        /// Holds one connection string per item. Setting an item again replaces its string, and
        /// GetConnectionString returns "" for an item never set.
        /// </summary>
        private static Dictionary<BdItem, string> cnns = new Dictionary<BdItem, string>();



        //-- Core

        public static IEnumerable<string> FindSqlServerInstances()
        {
            // Asks SqlDataSourceEnumerator for the instances it can find on the network; each
            // returned row yields one name.
            var dt = SqlDataSourceEnumerator.Instance.GetDataSources();

            var results = new List<string>();
            foreach (DataRow row in dt.Rows)
            {
                var serverName = DataRows.Try(row, "ServerName");
                var instanceName = DataRows.Try(row, "InstanceName");
                // A named instance becomes "server\instance", so SRV and SQLEXPRESS give
                // SRV\SQLEXPRESS, while a default instance keeps the bare server name.
                if (instanceName != "")
                    serverName += @"\" + instanceName;

                results.Add(serverName);
            }
            return results;
        }

        /// <summary>
        /// Each item takes the first connection, in the order given, whose database holds that
        /// item's marker table, and a connection is given to at most one item. The master entry is
        /// chosen separately as the first normalized string containing "=master;" in any case: "Data
        /// Source=.; Database=Master;" becomes "Data Source=.;Database=Master;" and qualifies.
        /// </summary>
        public static void AutoAssignConnections(IEnumerable<string> connections)
        {
            //We only need to worry about a few commonly typed variations of connections
            var normalized = connections
                .Select(cnn => NormalizeConnection(cnn))
                .Except(new[] { "" })
                .Distinct(StringComparer.OrdinalIgnoreCase);

            //The master db is a little special because we have two options (local and remote)
            var bestMaster = normalized.FirstOrDefault(cnn => cnn.ToLower().Contains("=master;"));
            // master is set only if that connection actually opens; otherwise the item keeps any
            // earlier value.
            if (!String.IsNullOrWhiteSpace(bestMaster) && CanConnectTo(bestMaster))
                SetConnectionString(BdItem.master, bestMaster);

            //Find all the bds by their target table names
            var unassignedItems = new[] { BdItem.Ident, BdItem.Regular, BdItem.Profissional, BdItem.Imagens, BdItem.MISI, BdItem.Utilizadores, BdItem.ASE, BdItem.Pessoal, BdItem.Contabilidade, BdItem.Recorrente, BdItem.EFA, BdItem.FormModular, BdItem.FSE, BdItem.CIBE, BdItem.Correio}.ToList();
            foreach (var cnn in normalized)
            {
                // The master string is kept out of marker probing so it is never assigned to
                // another item.
                if (cnn == bestMaster) continue;

                for (var i = 0; i < unassignedItems.Count(); i++)
                {
                    var bd = unassignedItems[i];
                    // Each probe opens a connection and counts matching tables, so a connection
                    // costs one query per unassigned item until one matches.
                    if (DatabaseHasMarkerFor(cnn, bd))
                    {
                        SetConnectionString(bd, cnn);
                        // Removing the item means no later connection can take it. The break right
                        // after stops the shifted indexes from being walked and keeps this
                        // connection from filling a second item.
                        unassignedItems.RemoveAt(i);
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// Only trims, collapses repeated spaces and drops spaces after ';'. Case is kept, since a
        /// password depends on it, and other spacing, such as around '=', is left alone.
        /// </summary>
        private static string NormalizeConnection(string cnn)
        {
            cnn = cnn.Trim();

            //This will guarantee we strip out all the duping without handling invalid cases
            var oldLength = cnn.Length;
            // Repeats until a pass changes nothing, since one Replace leaves doubles behind in
            // longer runs: four spaces become two, then one.
            while (true)
            {
                cnn = cnn.Replace("  ", " ");
                cnn = cnn.Replace("; ", ";");
                if (oldLength == cnn.Length)
                    break;
                oldLength = cnn.Length;
            }

            return cnn;
        }

        /// <summary>
        /// Unlike AutoAssignConnections, every matching database is assigned and nothing is
        /// removed, so if two names both carry an item's marker, the later name in bdNames wins.
        /// master is set without any marker check whenever it is among the names.
        /// </summary>
        public static void FindConnectionStringsIn(string server, params string[] bdNames)
        {
            var bdItems = new[] { BdItem.Ident, BdItem.Regular, BdItem.Profissional, BdItem.Imagens, BdItem.MISI, BdItem.Utilizadores, BdItem.ASE, BdItem.Pessoal, BdItem.Contabilidade, BdItem.Recorrente, BdItem.EFA, BdItem.FormModular, BdItem.FSE, BdItem.CIBE, BdItem.Correio };

            //Handle the normal databases as well as the special edge case for master
            foreach (var bdName in bdNames)
                foreach (var bd in bdItems)
                {
                    if (DatabaseHasMarkerFor(server, bdName, bd))
                    {
                        // The token comes from GetSecurityToken, which after its first success
                        // returns that same token for any server and database.
                        var cnn = CNN_TEMPLATE.FormatWith(server, bdName, GetSecurityToken(server, bdName));
                        SetConnectionString(bd, cnn);
                    }
                }

            if (bdNames.Contains("master"))
            {
                var masterConnection = CNN_TEMPLATE.FormatWith(server, "master", GetSecurityToken(server, "master"));
                SetConnectionString(BdItem.master, masterConnection);
            }
        }

        public static string GetBdName(BdItem bd)
        {
            return GetBdName(GetConnectionString(bd));
        }

        /// <summary>
        /// Reads by position: segment two, value after '='. A string with fewer than two ';' parts,
        /// or no '=' in that part, gives "".
        /// </summary>
        public static string GetBdName(string cnn)
        {
            var bits = cnn.Split(';');
            if (bits.Count() < 2)
                return "";

            var bdBits = bits[1].Split('=');
            if (bdBits.Count() < 2)
                return "";

            return bdBits[1].Trim();
        }

        public static string GetServerName(BdItem bd)
        {
            return GetServerName(GetConnectionString(bd));
        }
        /// <summary>
        /// Reads the value of the first segment and drops any \instance suffix, so "Data
        /// Source=SRV\SQLEXPRESS; ..." gives "SRV". The local shorthand "." is returned as
        /// 127.0.0.1.
        /// </summary>
        public static string GetServerName(string cnn)
        {
            var bits = cnn.Split(';');
            if (bits.Count() < 1)
                return "";

            var serverBits = bits[0].Split('=');
            if (serverBits.Count() < 2)
                return "";

            var serverNames = serverBits[1].Split('\\');
            if (serverNames.Count() == 0)
                return "";

            //Turn '.' into a proper ip address
            var serverName = serverNames[0].Trim();
            if (serverName == ".")
                return "127.0.0.1";

            return serverName;
        }

        /// <summary>
        /// Returns "" instead of throwing for an unassigned item, so the BdItem overloads then run
        /// against an empty connection string.
        /// </summary>
        public static string GetConnectionString(BdItem bd)
        {
            if (cnns.ContainsKey(bd) == false)
                return "";

            return cnns[bd];
        }

        public static void SetConnectionString(BdItem bd, string value)
        {
            cnns[bd] = value;
        }

        public static bool CanConnectTo(BdItem bd)
        {
            return CanConnectTo(GetConnectionString(bd));
        }
        /// <summary>
        /// Any exception while opening counts as failure. The timeout is appended before the cache
        /// lookup so stored keys and later lookups use the same text, and a dead server fails after
        /// about five seconds instead of the default fifteen.
        /// </summary>
        public static bool CanConnectTo(string connection)
        {
            //Timeout if the connection can't open quickly
            if (connection.Contains("Connection Timeout") == false)
                connection += (connection.TrimEnd().EndsWith(";") ? "" : ";") + "Connection Timeout=5;";

            //Save some time by only testing each connection once
            if (goodConnections.Contains(connection))
                return true;

            try
            {
                using (var cnn = new SqlConnection(connection))
                    cnn.Open();
            }
            catch
            {
                return false;
            }

            goodConnections.Add(connection);
            return true;
        }

        //-- Utility

        private static string SECURITY_TOKEN_DONT_ACCESS_DIRECTLY_USE_GET_FUNCTION = "";

        /// <summary>
        /// Tests the item's connection first and does nothing if it can't open; otherwise it
        /// discards the pooled connections for that exact string.
        /// </summary>
        public static void ClearPool(BdItem bd)
        {
            if (CanConnectTo(bd) == false)
                return;

            using (var cnn = new SqlConnection(cnns[bd]))
                SqlConnection.ClearPool(cnn);
        }

        /// <summary>
        /// ClearPool doesn't modify the map, so enumerating its keys here doesn't throw.
        /// </summary>
        public static void ClearAllPools()
        {
            foreach (var bd in cnns.Keys)
                ClearPool(bd);
        }

        public static SqlParameter Parameter<T>(string name, T value)
        {
            var type = typeof(T);

            var param = new SqlParameter(name, value);

            if (type == typeof(int))
                param.SqlDbType = SqlDbType.Int;
            else if (type == typeof(bool))
                param.SqlDbType = SqlDbType.Bit;
            else if (type == typeof(decimal))
                param.SqlDbType = SqlDbType.Decimal;
            else if (type == typeof(float))
                param.SqlDbType = SqlDbType.Float;
            else if (type == typeof(double))
                param.SqlDbType = SqlDbType.Float;
            else if (type == typeof(byte[]))
                param.SqlDbType = SqlDbType.Binary;
            else if (type == typeof(DateTime))
                param.SqlDbType = SqlDbType.DateTime;
            else
                param.SqlDbType = SqlDbType.VarChar;

            return param;
        }

        /// <summary>
        /// Maps each item to the user table whose presence identifies its database. master and any
        /// unlisted item fall to the default.
        /// </summary>
        private static string GetTargetTableFor(BdItem bd)
        {
            switch (bd)
            {
                case BdItem.Regular: return "_NomeBdRegular";
                case BdItem.Profissional: return "_NomeBdProfissional";
                case BdItem.Ident: return "_NomeBdIdent";
                case BdItem.MISI: return "_NomeBdMisi";
                case BdItem.Imagens: return "_NomeBdFicheiros";
                case BdItem.Utilizadores: return "_NomeBdUtilizadores";
                case BdItem.EFA: return "_NomeBdEfAdultos";
                case BdItem.FormModular: return "_NomeBdFormModulares";
                case BdItem.ASE: return "_NomeBdAsEscolar";
                case BdItem.CIBE: return "_NomeBdCibe";
                case BdItem.Contabilidade: return "_NomeBdContabilidade";
                case BdItem.FSE: return "_NomeBdFsEuropeu";
                case BdItem.Pessoal: return "_NomeBdPessoal";
                case BdItem.Recorrente: return "_NomeBdRecorrente";
                case BdItem.Correio: return "_NomeBdCorreio";

                default: return "";
            }
        }

        /// <summary>
        /// The cached token is process-wide: once a token opens any server/database pair, it is
        /// returned for every later pair without testing. If none of the three opens, the field
        /// stays empty, the empty token is returned, and the next call tries all three again.
        /// </summary>
        private static string GetSecurityToken(string serverName, string dbName)
        {
            //If we made this work, don't re-do it every time
            if (SECURITY_TOKEN_DONT_ACCESS_DIRECTLY_USE_GET_FUNCTION != "")
                return SECURITY_TOKEN_DONT_ACCESS_DIRECTLY_USE_GET_FUNCTION;

            //Use the first security token that works
            foreach (var security in new[] { INTEGRATED_SECURITY, LOGIN_PASSWORD, LOGIN_PASSWORD2 })
                if (CanConnectTo(CNN_TEMPLATE.FormatWith(serverName, dbName, security)))
                {
                    SECURITY_TOKEN_DONT_ACCESS_DIRECTLY_USE_GET_FUNCTION = security;
                    break;
                }

            return SECURITY_TOKEN_DONT_ACCESS_DIRECTLY_USE_GET_FUNCTION;
        }

        private static bool DatabaseHasMarkerFor(string server, string bdName, BdItem bd)
        {
            return DatabaseHasMarkerFor(
                CNN_TEMPLATE.FormatWith(server, bdName, GetSecurityToken(server, bdName)),
                bd
            );
        }
        /// <summary>
        /// Returns false without querying when the connection won't open. Otherwise it counts user
        /// tables (sysobjects type 'U') carrying the marker name, and a count above zero means the
        /// database belongs to the item.
        /// </summary>
        private static bool DatabaseHasMarkerFor(string cnn, BdItem bd)
        {
            if (CanConnectTo(cnn) == false)
                return false;

            var targetTable = GetTargetTableFor(bd);

            //Verify the new cnn exists with the special table
            var result = Q(cnn, "\r\nselect count(*) from sysobjects \r\nwhere type = 'U' and name = @targetTable", Parameter("@targetTable", targetTable));
            return result.FirstCell<int>(0) > 0;
        }



        //-- SQL() templates

        public static int I(BdItem bd, string insert, IEnumerable<SqlParameter> parameters)
        {
            return I(GetConnectionString(bd), insert, parameters);
        }
        /// <summary>
        /// Only checks that "insert" occurs somewhere in the text, ignoring case. The statement
        /// runs without the begin/commit wrapper.
        /// </summary>
        public static int I(string cnn, string insert, IEnumerable<SqlParameter> parameters)
        {
            if (insert.ToLower().Contains("insert") == false)
                throw new ArgumentException("Query is not an INSERT statement.", "insert");

            using (var conn = new SqlConnection(cnn))
            {
                conn.Open();
                // The insert and scope_identity() cast to int run as one batch, the scope the new
                // identity lives in. Disposing the reader closes the connection through
                // CommandBehavior.CloseConnection.
                using (var cmd = SetupCommand_NoTrans(conn, insert + "\r\nselect cast(scope_identity() as int)", 30, parameters))
                    using (var reader = cmd.ExecuteReader(CommandBehavior.CloseConnection))
                        using (var dataTable = new DataTable())
                        {
                            dataTable.Load(reader);
                            return dataTable.FirstCell<int>(0);
                        }
            }
        }

        public static DataTable Q(BdItem bd, string sql)
        {
            return Query(bd, sql, new[] { EmptyParam });
        }
        public static DataTable Q(string cnn, string sql)
        {
            return Query(cnn, sql, new[] { EmptyParam });
        }
        public static DataTable Q(BdItem bd, string sql, SqlParameter parameter)
        {
            return Query(bd, sql, new[] { parameter });
        }
        /// <summary>
        /// The first parameter is appended after the others. Order doesn't matter because SqlClient
        /// binds parameters by name, and the same holds for the X and S overloads below.
        /// </summary>
        public static DataTable Q(BdItem bd, string sql, SqlParameter parameter1, params SqlParameter[] parameters)
        {
            var allParams = parameters.ToList();
            allParams.Add(parameter1);
            return Query(bd, sql, allParams);
        }
        public static DataTable Q(string cnn, string sql, SqlParameter parameter)
        {
            return Query(cnn, sql, new[] { parameter });
        }
        public static DataTable Q(string cnn, string sql, SqlParameter parameter1, params SqlParameter[] parameters)
        {
            var allParams = parameters.ToList();
            allParams.Add(parameter1);
            return Query(cnn, sql, allParams);
        }

        /// <summary>
        /// These overloads match the ones above but use the caller's timeout instead of Query's
        /// 150-second default.
        /// </summary>
        public static DataTable Q(BdItem bd, string sql, int timeoutSeconds, SqlParameter parameter)
        {
            return Query(bd, sql, new[] { parameter }, timeoutSeconds);
        }
        public static DataTable Q(BdItem bd, string sql, int timeoutSeconds, SqlParameter parameter1, params SqlParameter[] parameters)
        {
            var allParams = parameters.ToList();
            allParams.Add(parameter1);
            return Query(bd, sql, allParams, timeoutSeconds);
        }
        public static DataTable Q(string cnn, string sql, int timeoutSeconds, SqlParameter parameter)
        {
            return Query(cnn, sql, new[] { parameter }, timeoutSeconds);
        }
        public static DataTable Q(string cnn, string sql, int timeoutSeconds, SqlParameter parameter1, params SqlParameter[] parameters)
        {
            var allParams = parameters.ToList();
            allParams.Add(parameter1);
            return Query(cnn, sql, allParams, timeoutSeconds);
        }

        /// <summary>
        /// X overloads without a timeout use 30 seconds and run inside the begin/commit wrapper
        /// with xact_abort on.
        /// </summary>
        public static void X(BdItem bd, string sql, SqlParameter parameter)
        {
            Execute(bd, sql, 30, new[] { parameter });
        }
        public static void X(BdItem bd, string sql, SqlParameter parameter1, params SqlParameter[] parameters)
        {
            var allParams = parameters.ToList();
            allParams.Add(parameter1);
            Execute(bd, sql, 30, allParams);
        }
        public static void X(string cnn, string sql, SqlParameter parameter)
        {
            Execute(cnn, sql, 30, new[] { parameter });
        }
        public static void X(string cnn, string sql, SqlParameter parameter1, params SqlParameter[] parameters)
        {
            var allParams = parameters.ToList();
            allParams.Add(parameter1);
            Execute(cnn, sql, 30, allParams);
        }

        public static void X(BdItem bd, string sql, int timeoutSeconds, IEnumerable<SqlParameter> parameters)
        {
            Execute(bd, sql, timeoutSeconds, parameters);
        }
        public static void X(string cnn, string sql, int timeoutSeconds, IEnumerable<SqlParameter> parameters)
        {
            Execute(cnn, sql, timeoutSeconds, parameters);
        }
        /// <summary>
        /// These overloads run the text without begin/commit tran and without setting xact_abort.
        /// </summary>
        public static void X_NoTrans(BdItem bd, string sql, int timeoutSeconds, IEnumerable<SqlParameter> parameters)
        {
            Execute_NoTrans(bd, sql, timeoutSeconds, parameters);
        }
        public static void X_NoTrans(string cnn, string sql, int timeoutSeconds, IEnumerable<SqlParameter> parameters)
        {
            Execute_NoTrans(cnn, sql, timeoutSeconds, parameters);
        }

        /// <summary>
        /// S returns the first column of the first row through Scalar, converted to T.
        /// </summary>
        public static T S<T>(BdItem bd, string sql, SqlParameter parameter)
        {
            return Scalar<T>(bd, sql, new[] { parameter });
        }
        public static T S<T>(BdItem bd, string sql, SqlParameter parameter1, params SqlParameter[] parameters)
        {
            var allParams = parameters.ToList();
            allParams.Add(parameter1);
            return Scalar<T>(bd, sql, allParams);
        }
        public static T S<T>(string cnn, string sql, SqlParameter parameter)
        {
            return Scalar<T>(cnn, sql, new[] { parameter });
        }
        public static T S<T>(string cnn, string sql, SqlParameter parameter1, params SqlParameter[] parameters)
        {
            var allParams = parameters.ToList();
            allParams.Add(parameter1);
            return Scalar<T>(cnn, sql, allParams);
        }

        //-- Database interaction methods

        private static DataTable Query(BdItem bd, string sql, IEnumerable<SqlParameter> parameters, int timeoutSeconds = 150)
        {
            return Query(GetConnectionString(bd), sql, parameters, timeoutSeconds);
        }

        /// <summary>
        /// Blank sql returns null without opening a connection. The text is wrapped in begin/commit
        /// tran, and disposing the reader closes the connection.
        /// </summary>
        private static DataTable Query(string cnn, string sql, IEnumerable<SqlParameter> parameters, int timeoutSeconds = 150)
        {
            if (sql.NullOrWhiteSpace()) return null;

            using (var conn = new SqlConnection(cnn))
            {
                conn.Open();
                using (var cmd = SetupCommand(conn, sql, timeoutSeconds, parameters))
                using (var reader = cmd.ExecuteReader(CommandBehavior.CloseConnection))
                using (var dataTable = new DataTable())
                {
                    dataTable.Load(reader);
                    return dataTable;
                }
            }
        }

        private static T Scalar<T>(BdItem bd, string sql, IEnumerable<SqlParameter> parameters)
        {
            return Scalar<T>(GetConnectionString(bd), sql, parameters);
        }

        /// <summary>
        /// Similar to Execute but will return the scalar value of your query. 
        /// Great for computed statistics.
        /// </summary>
        private static T Scalar<T>(string cnn, string sql, IEnumerable<SqlParameter> parameters)
        {
            // Blank sql gives default(T). xact_abort is switched on for the session first, so a
            // runtime error inside the wrapped batch rolls back the whole transaction.
            if (sql.NullOrWhiteSpace()) return default(T);

            using (var conn = new SqlConnection(cnn))
            {
                conn.Open();
                using (var cmd = new SqlCommand("set xact_abort on", conn))
                    cmd.ExecuteNonQuery();

                using (var cmd = SetupCommand(conn, sql, 150, parameters))
                    return HandleResult<T>(cmd.ExecuteScalar());
            }
        }

        /// <summary>
        /// DBNull, or null when no row comes back, gives default(T), and a value already of type T
        /// is unboxed directly. Anything else goes through Convert.ChangeType, so an int count read
        /// as S&lt;long&gt; becomes a long.
        /// </summary>
        private static T HandleResult<T>(object result)
        {
            if (result == null || Convert.IsDBNull(result))
                return default(T);

            if (result is T)
                return (T)result;

            return (T)Convert.ChangeType(result, typeof(T));
        }

        private static void Execute_NoTrans(BdItem bd, string sql, int timeoutSeconds, IEnumerable<SqlParameter> parameters)
        {
            Execute_NoTrans(GetConnectionString(bd), sql, timeoutSeconds, parameters);
        }
        private static void Execute(BdItem bd, string sql, int timeoutSeconds, IEnumerable<SqlParameter> parameters)
        {
            Execute(GetConnectionString(bd), sql, timeoutSeconds, parameters);
        }
        /// <summary>
        /// Runs the text as given, outside any explicit transaction, so statements SQL Server
        /// refuses inside one, such as BACKUP, can run here.
        /// </summary>
        private static void Execute_NoTrans(string cnn, string sql, int timeoutSeconds, IEnumerable<SqlParameter> parameters)
        {
            if (sql.NullOrWhiteSpace()) return;

            using (var conn = new SqlConnection(cnn))
            {
                conn.Open();
                using (var cmd = SetupCommand_NoTrans(conn, sql, timeoutSeconds, parameters))
                    cmd.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Follows the same order as Scalar: the xact_abort set must run first on this connection
        /// so it governs the wrapped batch that follows.
        /// </summary>
        private static void Execute(string cnn, string sql, int timeoutSeconds, IEnumerable<SqlParameter> parameters)
        {
            if (sql.NullOrWhiteSpace()) return;

            using (var conn = new SqlConnection(cnn))
            {
                conn.Open();
                using (var cmd = new SqlCommand("set xact_abort on", conn))
                    cmd.ExecuteNonQuery();

                using (var cmd = SetupCommand(conn, sql, timeoutSeconds, parameters))
                    cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Copies each parameter's name, type and value into a new entry instead of adding the
        /// caller's object, since a SqlParameter can belong to only one collection at a time. This
        /// lets the same parameter objects be passed to many commands. Null becomes DBNull.Value,
        /// because a null Value would be treated as not supplied.
        /// </summary>
        private static SqlCommand SetupCommand_NoTrans(SqlConnection cnn, string sql, int timeoutSeconds, IEnumerable<SqlParameter> parameters)
        {
            var cmd = new SqlCommand(sql, cnn);
            if (parameters != null)
                foreach (var parameter in parameters)
                    if (parameter.ParameterName != IGNORE_THIS)
                    {
                        cmd.Parameters.Add(parameter.ParameterName, parameter.SqlDbType);
                        cmd.Parameters[parameter.ParameterName].Value = (parameter.Value == null) ? DBNull.Value : parameter.Value;
                    }

            cmd.CommandTimeout = timeoutSeconds;

            return cmd;
        }
        /// <summary>
        /// Places the caller's text between begin tran and commit tran in one batch. Parameters are
        /// copied the same way as in SetupCommand_NoTrans.
        /// </summary>
        private static SqlCommand SetupCommand(SqlConnection cnn, string sql, int timeoutSeconds, IEnumerable<SqlParameter> parameters)
        {
            var complete = "begin tran \r\n {0} \r\n commit tran".FormatWith(sql);

            var cmd = new SqlCommand(complete, cnn);

            cmd.CommandTimeout = timeoutSeconds;
            if (parameters != null)
                foreach (var parameter in parameters)
                    if (parameter.ParameterName != IGNORE_THIS)
                    {
                        cmd.Parameters.Add(parameter.ParameterName, parameter.SqlDbType);
                        cmd.Parameters[parameter.ParameterName].Value = (parameter.Value == null) ? DBNull.Value : parameter.Value;
                    }

            return cmd;
        }
    }
}
