/*
 * MySqlDataLink runs SQL text against MySQL through one connection and one command, both built in
 * the constructor from the config. Queries are serialized by a lock, and each returns its rows as
 * a DataTable, or null on any failure. Errors in the constructor are logged and not rethrown.
 * SetCommandType changes the shared command, so it affects every later query.
 */
using System;
using System.Data;
using MySql.Data.MySqlClient;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Omnia.RtmsAdapter.Config;

namespace Braroro.Elvovia.TC.Omnia.RtmsAdapter.Network
{
    public class MySqlDataLink: IMySqlDataLink
    {
        /* Connection string */
        private string m_strConnString;

        /* SQL connection */
        private MySqlConnection m_mysqlconn;

        /* SQL command */
        private MySqlCommand m_cmd;

        /* Thread sync for DB queries */
        private object m_QuerySync = new object();

        public MySqlDataLink(IMySqlClientConfig mySqlClientConfig)
        {      
            string server = mySqlClientConfig.Server;
            string strdb = mySqlClientConfig.DatabaseName;
            string userid = mySqlClientConfig.Username;
            string pswd = mySqlClientConfig.Password;

            /* Create the database connection and command */
            try
            {
                // With pooling disabled, each Close ends the server connection instead of
                // returning it to a pool.
                m_strConnString = string.Format("server={0};user id={1}; password={2}; database={3}; pooling=false", server, userid, pswd, strdb);

                m_mysqlconn = new MySqlConnection(m_strConnString);

                m_cmd = m_mysqlconn.CreateCommand();

                m_cmd.CommandType = CommandType.Text;

            }
            catch (Exception ex)
            {
                Logger.Warn("Error connecting to the database: " + ex, ".ctor");

            }
        }
        
        public void SetCommandType(CommandType CommandType)
        {
            // The command is shared, so this applies to every later ExecuteQuery. E.g.
            // StoredProcedure makes the query text be treated as a procedure name.
            m_cmd.CommandType = CommandType;
        }
         /// <summary>
         /// The finalizer closes the connection if it is still set.
         /// </summary>
         ~MySqlDataLink()
        {
            if (m_mysqlconn != null)
            {
                m_mysqlconn.Close();
                m_mysqlconn = null;
            }
        }

        /* Execute SQL query */
        public DataTable ExecuteQuery(string strQuery)
        {
            DataTable Result = null;
            // The lock is needed because the command and connection are shared; two concurrent
            // calls would overwrite each other's CommandText or open an already open connection.
            lock (m_QuerySync)
            {
                try
                {
                    m_cmd.CommandText = strQuery;
                    // The connection is opened and closed per query, and closed as well when the
                    // query fails.
                    m_mysqlconn.Open();
                    using (var reader = m_cmd.ExecuteReader())
                    {
                        Result = new DataTable();
                        // Load reads every row into the table, so the reader can close before the
                        // connection does.
                        Result.Load(reader);
                        reader.Close();
                    }
                    m_mysqlconn.Close();
                }
                catch (Exception ex)
                {
                    Logger.Info(strQuery);
                    Logger.Warn(ex);
                    // Null marks a failure, unlike a query with no rows, which returns an empty
                    // table.
                    Result = null;
                    m_mysqlconn?.Close();
                }
            }
            return Result;
        }
    }
}
