/*
 * Finds SQL Server databases, remembers one connection string per BdItem, and runs parameterized
 * SQL against them. Discovery fills the shared cnns dictionary in one of two ways:
 * AutoAssignConnections probes a list of raw connection strings, and FindConnectionStringsIn tries
 * database names on one server with a sequence of credential tokens. In both cases a database is
 * recognized by a marker table. Reachability checks are cached in goodConnections, and the first
 * working credential token is cached for every later server and database. The query, scalar and
 * execute helpers open a fresh connection per call, and most of them wrap the SQL in a
 * transaction. The BdItem overloads read cnns, so they need a connection string set beforehand, or
 * they get "".
 */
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
    /// All state is held in static fields (cnns, goodConnections and the token cache), and every
    /// caller in the process shares it.
    /// </summary>
    public static class SQL
    {

        /// <summary>
        /// Asks SqlDataSourceEnumerator for the instances visible on the network and builds one
        /// display name per row.
        /// </summary>
        public static IEnumerable<string> FindSqlServerInstances()
        {

            DataTable sqlSources = SqlDataSourceEnumerator.Instance.GetDataSources();
            List<string> sqlServers = new List<string>();

            foreach (DataRow instanceRow in sqlSources.Rows)
            {
                string serverName = instanceRow.Try("ServerName");
                string instanceName = instanceRow.Try("InstanceName");
                // For example, ServerName "PC1" with InstanceName "SQLEXPRESS" gives
                // "PC1\SQLEXPRESS". An empty instance name leaves just "PC1".
                if (instanceName != "")
                    serverName += "\\" + instanceName;

                sqlServers.Add(serverName);
            }

            return sqlServers;

        }




        /// <summary>
        /// Matches each connection to at most one BdItem and each BdItem to at most one connection.
        /// allConnections is a lazy query, so FirstOrDefault and the foreach below each rerun
        /// normalization over the input.
        /// </summary>
        public static void AutoAssignConnections(IEnumerable<string> connections)
        {

            // Every string is normalized before Distinct, which ignores case, so entries that differ
            // only in case or spacing collapse into one. Except drops blank entries.
            var allConnections = connections.Select(cnn => NormalizeConnection(cnn))
                                            .Except(new[] { "" })
                                            .Distinct(StringComparer.OrdinalIgnoreCase);

            // The "=master;" match, in any case, relies on normalization having removed the space
            // after each semicolon. For example, "Data Source=x; Database=Master; ..." becomes
            // "Data Source=x;Database=Master;...".
            var masterConnection = allConnections.FirstOrDefault(cnn => cnn.ToLower().Contains("=master;"));
            // master is stored only when its connection actually opens. Otherwise the master entry
            // in cnns is left as it was.
            if (!string.IsNullOrWhiteSpace(masterConnection) && CanConnectTo(masterConnection))
                SetConnectionString(BdItem.master, masterConnection);

            // This is a mutable copy, so matched items can be removed. Items are tested in this
            // order, which decides which marker wins when one database holds several.
            var bdsToFind = new[] {BdItem.Ident, BdItem.Regular, BdItem.Profissional, BdItem.Imagens, BdItem.MISI,
                                   BdItem.Utilizadores, BdItem.ASE, BdItem.Pessoal, BdItem.Contabilidade, 
                                   BdItem.Recorrente, BdItem.EFA, BdItem.FormModular, BdItem.FSE, BdItem.CIBE, BdItem.Correio }
                                .ToList();

            foreach (var cnn in allConnections)
            {
                // Both loops enumerate the same deterministic query, so the master string comes
                // back identical and a plain equality check is enough.
                if (cnn == masterConnection)
                    continue; // skip master

                for (int i = 0; i < bdsToFind.Count(); i++)
                {
                    var bdItem = bdsToFind[i];
                    if (!DatabaseHasMarkerFor(cnn, bdItem))
                        continue;

                    SetConnectionString(bdItem, cnn);
                    // Removing the item and then breaking keeps the index valid and ends the
                    // search for this connection. For example, if a database has markers for both
                    // Ident and Regular, only Ident is assigned to it, and Regular stays open for
                    // a later connection.
                    bdsToFind.RemoveAt(i);
                    break;
                }
            }
        }

        static string NormalizeConnection(string cnn)
        {
            // Case is kept, since a password depends on it. The loop repeats until the length
            // stops changing, because one pass of Replace can leave new double spaces. For
            // example, four spaces become two after one pass and one after the next.
            cnn = cnn.Trim();
            int cnnLength = cnn.Length;
            while (true)
            {
                cnn = cnn.Replace("  ", " ");
                cnn = cnn.Replace("; ", ";");

                // Each Replace can only shorten the string, so the loop ends once a pass changes
                // nothing.
                if (cnnLength == cnn.Length)
                    break;

                cnnLength = cnn.Length;
            }

            return cnn;


        }




        /// <summary>
        /// Holds connection strings, each including the appended timeout, that opened successfully.
        /// Entries are added after a successful Open and never removed here, so later checks of the
        /// same string return true without contacting the server.
        /// </summary>
        static List<string> goodConnections = new List<string>();
        /// <summary>
        /// Sentinel parameter name. Both command builders skip any parameter with this name, so
        /// EmptyParam adds nothing to a command.
        /// </summary>
        private const string IGNORE_THIS = "IGNORE_THIS_PARAMETER";
        /// <summary>
        /// The placeholders are server, database and credentials, in that order. For example: "Data
        /// Source=srv; Database=Regular; Integrated Security=true;". GetBdName and GetServerName
        /// rely on this key order.
        /// </summary>
        private const string CNN_TEMPLATE = "Data Source={0}; Database={1}; {2}";
        private const string INTEGRATED_SECURITY = "Integrated Security=true;";
        private const string LOGIN_PASSWORD = "User Id=YOUR_DB_USER; Password=YOUR_DB_PASSWORD;";
        private const string LOGIN_PASSWORD2 = "User Id=YOUR_DB_USER2; Password=YOUR_DB_PASSWORD2;";





        /// <summary>
        /// Maps each BdItem to the user table whose presence marks its database. Items not listed,
        /// master included, get "".
        /// </summary>
        static string GetTargetTableFor(BdItem bd)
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
            }

            return "";
        }

        /// <summary>
        /// Shared credential token. "" means none has been found yet. Once it is set, it is reused
        /// for every server and database.
        /// </summary>
        static string SECURITY_TOKEN_DONT_ACCESS_DIRECTLY_USE_GET_FUNCTION = "";

        /// <summary>
        /// When a token is already cached, it is returned no matter which server or database is
        /// passed. Otherwise the tokens are tried in array order, and the first one whose
        /// connection opens is cached. If none opens, "" is returned and the next call probes
        /// again.
        /// </summary>
        static string GetSecurityToken(string serverName, string dbName)
        {

            if (SECURITY_TOKEN_DONT_ACCESS_DIRECTLY_USE_GET_FUNCTION != "")
                return SECURITY_TOKEN_DONT_ACCESS_DIRECTLY_USE_GET_FUNCTION;

            // Integrated security is tried first, then the two login pairs.
            var tryTokens = new[] { INTEGRATED_SECURITY, LOGIN_PASSWORD, LOGIN_PASSWORD2 };
            foreach (var token in tryTokens)
            {
                var cnn = CNN_TEMPLATE.FormatWith(serverName, dbName, token);
                if (!CanConnectTo(cnn))
                    continue;

                SECURITY_TOKEN_DONT_ACCESS_DIRECTLY_USE_GET_FUNCTION = token;
                break;
            }

            return SECURITY_TOKEN_DONT_ACCESS_DIRECTLY_USE_GET_FUNCTION;
        }





        /// <summary>
        /// Builds the connection string with the server's credential token, then checks that
        /// database for the marker of bd.
        /// </summary>
        static bool DatabaseHasMarkerFor(string server, string bdName, BdItem bd)
        {
            var cnn = CNN_TEMPLATE.FormatWith(server, bdName, GetSecurityToken(server, bdName));
            return DatabaseHasMarkerFor(cnn, bd);
        }

        /// <summary>
        /// Returns false when the connection can't be opened. Otherwise it counts user tables (type
        /// 'U' in sysobjects) whose name equals the marker table. The query runs through Q, so it
        /// is wrapped in a transaction.
        /// </summary>
        static bool DatabaseHasMarkerFor(string cnn, BdItem bd)
        {

            if (!CanConnectTo(cnn))
                return false;

            var markerTable = GetTargetTableFor(bd);
            var count = Q(cnn, @"
select count(*) from sysobjects 
where type = 'U' and name = @markerTable", Parameter("@markerTable", markerTable))
            .FirstCell<int>(0);

            return count > 0;
        }





        /// <summary>
        /// One connection string per BdItem. SetConnectionString overwrites, so the last assignment
        /// wins.
        /// </summary>
        static Dictionary<BdItem, string> cnns = new Dictionary<BdItem, string>();


        /// <summary>
        /// Tests every name against every BdItem. Unlike AutoAssignConnections, nothing is removed.
        /// A database holding several markers is assigned to all of those items. If two names hold
        /// the same marker, the later name wins. For example, with names "A" and "B" that both
        /// contain _NomeBdRegular, Regular ends up pointing at B.
        /// </summary>
        public static void FindConnectionStringsIn(string server, params string[] bdNames)
        {

            BdItem[] bdsToFind = new BdItem[] {BdItem.Ident, BdItem.Regular, BdItem.Profissional, BdItem.Imagens, BdItem.MISI, 
                                               BdItem.Utilizadores, BdItem.ASE, BdItem.Pessoal,BdItem.Contabilidade,
                                               BdItem.Recorrente, BdItem.EFA, BdItem.FormModular, BdItem.FSE, BdItem.CIBE, BdItem.Correio };

            foreach (var name in bdNames)
            {
                foreach (var bd in bdsToFind)
                {

                    if (DatabaseHasMarkerFor(server, name, bd))
                    {
                        var cnn = CNN_TEMPLATE.FormatWith(server, name, GetSecurityToken(server, name));
                        SetConnectionString(bd, cnn);
                    }

                }
            }

            // The check for "master" is case-sensitive. master is assigned without looking for a
            // marker.
            if (bdNames.Contains("master"))
            {
                var cnn = CNN_TEMPLATE.FormatWith(server, "master", GetSecurityToken(server, "master"));
                SetConnectionString(BdItem.master, cnn);
            }
        }

        public static string GetBdName(BdItem bd)
        {
            var cnn = GetConnectionString(bd);
            return GetBdName(cnn);
        }

        /// <summary>
        /// Takes the value of the second semicolon-separated segment. For example, "Data
        /// Source=srv; Database=Regular; Integrated Security=true;" gives "Regular". If the key
        /// order differs, that segment's value is returned whatever its key. An unset BdItem yields
        /// "" because its string has no second segment.
        /// </summary>
        public static string GetBdName(string cnn)
        {

            var parts = cnn.Split(';');

            if (parts.Count() < 2) return "";

            var namePart = parts[1].Split('=');

            if (namePart.Count() < 2) return "";

            return namePart[1].Trim();
        }


        public static string GetServerName(BdItem bd)
        {
            return GetServerName(GetConnectionString(bd));
        }

        /// <summary>
        /// Takes the value of the first segment and drops any instance part. For example, "Data
        /// Source=PC1\SQLEXPRESS; ..." gives "PC1".
        /// </summary>
        public static string GetServerName(string cnn)
        {

            var parts = cnn.Split(';');

            if (parts.Count() < 1) return "";

            var namePart = parts[0].Split('=');

            if (namePart.Count() < 2) return "";

            var serverPart = namePart[1].Split('\\');
            if (serverPart.Count() == 0) return "";

            var serverName = serverPart[0].Trim();
            // Only "." is mapped to the loopback address. Other local aliases are returned as
            // written.
            if (serverName == ".")
                return "127.0.0.1";

            return serverName;

        }

        /// <summary>
        /// Returns "" for an item that was never assigned.
        /// </summary>
        public static string GetConnectionString(BdItem bd)
        {
            if (!cnns.ContainsKey(bd)) return "";
            return cnns[bd];
        }
        public static void SetConnectionString(BdItem bd, string value)
        {
            cnns[bd] = value;
        }

        public static bool CanConnectTo(BdItem bd)
        {
            var connection = GetConnectionString(bd);
            return CanConnectTo(connection);
        }
        /// <summary>
        /// Unless the string already contains "Connection Timeout" (case-sensitive), ";Connection
        /// Timeout=5;" or "Connection Timeout=5;" is appended. For example, "Data
        /// Source=x;Database=y" becomes "Data Source=x;Database=y;Connection Timeout=5;". The cache
        /// is keyed on this extended string. Any exception from Open counts as unreachable, and the
        /// connection is closed right away.
        /// </summary>
        public static bool CanConnectTo(string connection)
        {
            if (!connection.Contains("Connection Timeout"))
                connection += (connection.TrimEnd().EndsWith(";") ? "" : ";") + "Connection Timeout=5;";

            if (goodConnections.Contains(connection))
                return true;

            try
            {
                using (var cnn = new SqlConnection(connection))
                {
                    cnn.Open();
                }
            }
            catch
            {
                return false;
            }

            goodConnections.Add(connection);
            return true;
        }


        /// <summary>
        /// Does nothing when the item's connection cannot be opened. Otherwise it clears the pool
        /// for the stored string, which is the string without the timeout suffix that CanConnectTo
        /// adds.
        /// </summary>
        public static void ClearPool(BdItem bd)
        {

            if (!CanConnectTo(bd))
                return;

            var connectionString = cnns[bd];

            using (var cnn = new SqlConnection(connectionString))
            {
                SqlConnection.ClearPool(cnn);
            }

        }

        /// <summary>
        /// ClearPool does not change cnns, so enumerating its keys here is not disturbed.
        /// </summary>
        public static void ClearAllPools()
        {
            foreach (var bd in cnns.Keys)
                ClearPool(bd);
        }

        public static SqlParameter Parameter<T>(string name, T value)
        {

            Type type = typeof(T);
            SqlParameter parameter = new SqlParameter(name, value);

            if (type == typeof(int)) parameter.SqlDbType = SqlDbType.Int;
            else if (type == typeof(bool)) parameter.SqlDbType = SqlDbType.Bit;
            else if (type == typeof(decimal)) parameter.SqlDbType = SqlDbType.Decimal;
            else if (type == typeof(float)) parameter.SqlDbType = SqlDbType.Float;
            else if (type == typeof(double)) parameter.SqlDbType = SqlDbType.Float;
            else if (type == typeof(byte[])) parameter.SqlDbType = SqlDbType.Binary;
            else if (type == typeof(DateTime)) parameter.SqlDbType = SqlDbType.DateTime;
            else
                parameter.SqlDbType = SqlDbType.VarChar; // includes string

            return parameter;
        }


        /// <summary>
        /// One shared instance, passed by the Q overloads that take no parameters. Its sentinel
        /// name keeps it out of every command.
        /// </summary>
        public static readonly SqlParameter EmptyParam = new SqlParameter(IGNORE_THIS, null);
        public static int I(BdItem bd, string insert, IEnumerable<SqlParameter> parameters)
        {
            return I(GetConnectionString(bd), insert, parameters);
        }
        /// <summary>
        /// Rejects SQL that does not contain "insert" anywhere, in any case. The identity query is
        /// appended to the same batch, and the command runs without the transaction wrapper, with a
        /// 30-second timeout. The returned number is the first cell of the loaded result.
        /// </summary>
        public static int I(string cnn, string insert, IEnumerable<SqlParameter> parameters)
        {

            if (!insert.ToLower().Contains("insert"))
                throw new ArgumentException("Query is not an INSERT statement.", "insert");

            using (var cnnInsert = new SqlConnection(cnn))
            {
                cnnInsert.Open();

                // scope_identity is read in the insert's own batch because its value exists only
                // in that scope. A later batch would not see it.
                using (var cmmLastInsertedId = SetupCommand_NoTrans(cnnInsert, insert + "\r\nselect cast(scope_identity() as int)", 30 /* seconds */, parameters))
                using (var reader = cmmLastInsertedId.ExecuteReader(CommandBehavior.CloseConnection))
                using (var result = new DataTable())
                {
                    result.Load(reader);
                    return result.FirstCell<int>(0);
                }

            }
        }




        /// <summary>
        /// Every Q overload ends in Query. Where no timeout is given, Query's default of 150
        /// seconds applies.
        /// </summary>
        public static DataTable Q(BdItem bd, string sql) { return Query(bd, sql, new[] { EmptyParam }); }
        public static DataTable Q(string cnn, string sql) { return Query(cnn, sql, new[] { EmptyParam }); }

        public static DataTable Q(BdItem bd, string sql, SqlParameter parameter) { return Query(bd, sql, new[] { parameter }); }
        /// <summary>
        /// parameter1 is appended after the rest. Parameters bind by name, so their order in the
        /// list does not matter.
        /// </summary>
        public static DataTable Q(BdItem bd, string sql, SqlParameter parameter1, params SqlParameter[] parameters)
        {
            var allParams = parameters.ToList();
            allParams.Add(parameter1);
            return Query(bd, sql, allParams);
        }

        public static DataTable Q(string cnn, string sql, SqlParameter parameter) { return Query(cnn, sql, new[] { parameter }); }
        public static DataTable Q(string cnn, string sql, SqlParameter parameter1, params SqlParameter[] parameters)
        {
            var allParams = parameters.ToList();
            allParams.Add(parameter1);
            return Query(cnn, sql, allParams);
        }


        public static DataTable Q(BdItem bd, string sql, int timeoutSeconds, SqlParameter parameter) { return Query(bd, sql, new[] { parameter }, timeoutSeconds); }
        public static DataTable Q(BdItem bd, string sql, int timeoutSeconds, SqlParameter parameter1, params SqlParameter[] parameters)
        {
            var allParams = parameters.ToList();
            allParams.Add(parameter1);
            return Query(bd, sql, allParams, timeoutSeconds);
        }

        public static DataTable Q(string cnn, string sql, int timeoutSeconds, SqlParameter parameter) { return Query(cnn, sql, new[] { parameter }, timeoutSeconds); }
        public static DataTable Q(string cnn, string sql, int timeoutSeconds, SqlParameter parameter1, params SqlParameter[] parameters)
        {
            var allParams = parameters.ToList();
            allParams.Add(parameter1);
            return Query(cnn, sql, allParams, timeoutSeconds);
        }



        /// <summary>
        /// X overloads default to 30 seconds. They run inside the transaction wrapper with
        /// xact_abort on.
        /// </summary>
        public static void X(BdItem bd, string sql, SqlParameter parameter) { Execute(bd, sql, 30 /*seconds*/, new[] { parameter }); }
        public static void X(BdItem bd, string sql, SqlParameter parameter1, params SqlParameter[] parameters)
        {
            var allParams = parameters.ToList();
            allParams.Add(parameter1);
            Execute(bd, sql, 30 /*seconds*/, allParams);
        }

        public static void X(string cnn, string sql, SqlParameter parameter) { Execute(cnn, sql, 30 /*seconds*/, new[] { parameter }); }
        public static void X(string cnn, string sql, SqlParameter parameter1, params SqlParameter[] parameters)
        {
            var allParams = parameters.ToList();
            allParams.Add(parameter1);
            Execute(cnn, sql, 30 /*seconds*/, allParams);
        }




        public static void X(BdItem bd, string sql, int timeoutSeconds, IEnumerable<SqlParameter> parameters) { Execute(bd, sql, timeoutSeconds, parameters); }
        public static void X(string cnn, string sql, int timeoutSeconds, IEnumerable<SqlParameter> parameters) { Execute(cnn, sql, timeoutSeconds, parameters); }



        /// <summary>
        /// These skip both the transaction wrapper and xact_abort.
        /// </summary>
        public static void X_NoTrans(BdItem bd, string sql, int timeoutSeconds, IEnumerable<SqlParameter> parameters) { Execute_NoTrans(bd, sql, timeoutSeconds, parameters); }
        public static void X_NoTrans(string cnn, string sql, int timeoutSeconds, IEnumerable<SqlParameter> parameters) { Execute_NoTrans(cnn, sql, timeoutSeconds, parameters); }



        /// <summary>
        /// S overloads return a single value converted to T through Scalar, with a 150-second
        /// timeout.
        /// </summary>
        public static T S<T>(BdItem bd, string sql, SqlParameter parameter) { return Scalar<T>(bd, sql, new[] { parameter }); }
        public static T S<T>(BdItem bd, string sql, SqlParameter parameter1, params SqlParameter[] parameters)
        {
            var allParams = parameters.ToList();
            allParams.Add(parameter1);
            return Scalar<T>(bd, sql, allParams);
        }

        public static T S<T>(string cnn, string sql, SqlParameter parameter) { return Scalar<T>(cnn, sql, new[] { parameter }); }
        public static T S<T>(string cnn, string sql, SqlParameter parameter1, params SqlParameter[] parameters)
        {
            var allParams = parameters.ToList();
            allParams.Add(parameter1);
            return Scalar<T>(cnn, sql, allParams);
        }





        // QUERIES
        static DataTable Query(BdItem bd, string sql, IEnumerable<SqlParameter> parameters, int timeoutSeconds = 150)
        {
            return Query(GetConnectionString(bd), sql, parameters, timeoutSeconds);
        }
        /// <summary>
        /// Blank SQL returns null, not an empty table. The command is wrapped in a transaction, but
        /// unlike Scalar and Execute this path does not turn xact_abort on. Both
        /// CommandBehavior.CloseConnection and the outer using close the connection.
        /// </summary>
        static DataTable Query(string cnn, string sql, IEnumerable<SqlParameter> parameters, int timeoutSeconds = 150)
        {

            if (sql.NullOrWhiteSpace()) return null;

            using (var connection = new SqlConnection(cnn))
            {
                connection.Open();
                using (var cmm = SetupCommand(connection, sql, timeoutSeconds, parameters))
                using (var reader = cmm.ExecuteReader(CommandBehavior.CloseConnection))
                using (var result = new DataTable())
                {
                    result.Load(reader);
                    return result;
                }
            }

        }




        static T Scalar<T>(BdItem bd, string sql, IEnumerable<SqlParameter> parameters)
        {
            return Scalar<T>(GetConnectionString(bd), sql, parameters);
        }
        /// <summary>
        /// Blank SQL returns default(T).
        /// </summary>
        static T Scalar<T>(string cnn, string sql, IEnumerable<SqlParameter> parameters)
        {

            if (sql.NullOrWhiteSpace()) return default(T);

            using (var connection = new SqlConnection(cnn))
            {
                connection.Open();
                // xact_abort is a session setting, so it stays in force for the next command on
                // this connection. A runtime error inside the wrapped SQL then rolls back the
                // whole transaction instead of committing the statements that succeeded.
                using (var cmmAxact = new SqlCommand("set xact_abort on", connection))
                    cmmAxact.ExecuteNonQuery();

                using (var cmm = SetupCommand(connection, sql, 150, parameters))
                {
                    return HandleResult<T>(cmm.ExecuteScalar());
                }
            }

        }

        static T HandleResult<T>(object result)
        {

            // A database NULL, or null when no row comes back, becomes default(T), for example 0
            // for int or null for string.
            if (result == null || Convert.IsDBNull(result))
                return default(T);

            T tResult;
            // A value already of type T is cast directly. Anything else goes through
            // Convert.ChangeType. For example, a count_big result of 7L read as int gives 7, and a
            // value outside the range of int throws OverflowException.
            if (result is T)
            {
                tResult = (T)result;
            }
            else
            {
                return (T)Convert.ChangeType(result, typeof(T));
            }

            return tResult;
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
        /// Sends the SQL exactly as given, with no transaction and no xact_abort. Statements that
        /// SQL Server refuses inside an explicit transaction, such as CREATE DATABASE, need this
        /// path.
        /// </summary>
        private static void Execute_NoTrans(string cnn, string sql, int timeoutSeconds, IEnumerable<SqlParameter> parameters)
        {

            if (sql.NullOrWhiteSpace()) return;

            using (var connection = new SqlConnection(cnn))
            {
                connection.Open();
                using (var cmm = SetupCommand_NoTrans(connection, sql, timeoutSeconds, parameters))
                    cmm.ExecuteNonQuery();
            }

        }
        /// <summary>
        /// Turns xact_abort on first, then runs the SQL inside the transaction wrapper, so a
        /// failing statement undoes the whole batch.
        /// </summary>
        private static void Execute(string cnn, string sql, int timeoutSeconds, IEnumerable<SqlParameter> parameters)
        {

            if (sql.NullOrWhiteSpace()) return;

            using (var connection = new SqlConnection(cnn))
            {
                connection.Open();

                using (var cmmAxact = new SqlCommand("set xact_abort on", connection))
                    cmmAxact.ExecuteNonQuery();

                using (var cmm = SetupCommand(connection, sql, timeoutSeconds, parameters))
                    cmm.ExecuteNonQuery();
            }

        }







        /// <summary>
        /// Copies only the name, type and value of each parameter into new parameters, rather than
        /// adding the caller's objects. A SqlParameter can belong to only one collection, so
        /// copying lets shared instances like EmptyParam be reused across calls. Size and precision
        /// are not copied.
        /// </summary>
        private static SqlCommand SetupCommand_NoTrans(SqlConnection cnn, string sql, int timeoutSeconds, IEnumerable<SqlParameter> parameters)
        {

            var cmm = new SqlCommand(sql, cnn);

            if (parameters != null)
                foreach (var param in parameters)
                {
                    if (param.ParameterName == IGNORE_THIS)
                        continue;

                    cmm.Parameters.Add(param.ParameterName, param.SqlDbType);
                    // Null becomes DBNull.Value so the parameter is sent as NULL. A parameter
                    // whose Value is null would not be sent at all.
                    cmm.Parameters[param.ParameterName].Value = param.Value ?? DBNull.Value;
                }


            cmm.CommandTimeout = timeoutSeconds;
            return cmm;

        }

        /// <summary>
        /// Builds the command text "begin tran \r\n &lt;sql&gt; \r\n commit tran". For example,
        /// "update T set a=1" becomes "begin tran \r\n update T set a=1 \r\n commit tran".
        /// Parameters are copied the same way as in SetupCommand_NoTrans.
        /// </summary>
        private static SqlCommand SetupCommand(SqlConnection cnn, string sql, int timeoutSeconds, IEnumerable<SqlParameter> parameters)
        {

            const string WRAPPER = "begin tran \r\n {0} \r\n commit tran";

            var cmm = new SqlCommand(WRAPPER.FormatWith(sql), cnn);
            cmm.CommandTimeout = timeoutSeconds;

            if (parameters != null)
                foreach (var param in parameters)
                {
                    if (param.ParameterName == IGNORE_THIS)
                        continue;

                    cmm.Parameters.Add(param.ParameterName, param.SqlDbType);
                    cmm.Parameters[param.ParameterName].Value = param.Value ?? DBNull.Value;
                }

            return cmm;
        }



    }

}
