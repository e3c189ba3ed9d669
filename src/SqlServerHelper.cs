/*
 * Wraps access to a SQL Server database through one SqlConnection per instance. The constructors
 * build it from a full connection string, from server and login parts, or from a local database
 * name. Each query method opens that shared connection through Open, runs a fresh SqlCommand or
 * SqlDataAdapter on it, and closes it again through Close, also on failure; ReturnDataReader
 * instead leaves closing to the returned reader. Two static methods list SQL Server instances, one
 * through ODBC browse-connect calls and one through the SqlClient enumerator, and GetDataBases,
 * GetTables and GetColumns read catalog names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.Data.SqlClient;
using System.Data;
using System.Runtime.InteropServices;

namespace dalveLix.CommonLibs
{
    //可以用这个类来对本地数据库进行连接和访问，毕竟SQL SERVER数据库程序写起来可能比较固定化，
    //如果更换数据库可以保证读取功能，String构造函数有两种选项，想用哪种选择就行了。
    public class SqlServerHelper
    {
        #region 枚举本地实例变量

        /// <summary>
        /// 暂时保存连接的字符串值
        /// </summary>
        private string connectstring = @"Data Source=127.0.0.1;Initial Catalog=AdventureWorksDW;Integrated Security=True";
        #region SqlServerHelper.GetServers 函数使用到的变量
        /// <summary>
        /// init handle 
        /// </summary>
        private const short SQL_HANDLE_ENV = 1;
        /// <summary>
        /// connection handle
        /// </summary>
        private const short SQL_HANDLE_DBC = 2;
        /// <summary>
        /// environment attribute
        /// </summary>
        private const int SQL_ATTR_ODBC_VERSION = 200;
        /// <summary>
        /// version 3
        /// </summary>
        private const int SQL_OV_ODBC3 = 3;
        /// <summary>
        /// 成功标记
        /// </summary>
        private const short SQL_SUCCESS = 0;
        /// <summary>
        /// 请求连接的标记
        /// </summary>
        private const short SQL_NEED_DATA = 99;
        /// <summary>
        /// Perfer large return buffer  should be maximum 64*1024
        /// </summary>
        private const short DEFAULT_RESULT_SIZE = 1024;
        /// <summary>
        /// 枚举时用到的连接字符串
        /// </summary>
        private const string SQL_DRIVER_STR = @"DRIVER=SQL SERVER";
        #endregion
        #region SqlServerHelper.GetServers 函数用到的非托管代码
        /// <summary> 
        /// Allocate environment (henv) or connection (hdbc) handle 
        /// </summary> 
        [DllImport("odbc32.dll")]
        private static extern short SQLAllocHandle(short hType, IntPtr inputHandle, out IntPtr outputHandle);
        /// <summary> 
        /// Set connection attributes 
        /// </summary> 
        [DllImport("odbc32.dll")]
        private static extern short SQLSetEnvAttr(IntPtr henv, int attribute, IntPtr valuePtr, int strLength);
        /// <summary>
        /// free
        /// </summary>
        /// <param name="hType"></param>
        /// <param name="handle"></param>
        /// <returns></returns>
        [DllImport("odbc32.dll")]
        private static extern short SQLFreeHandle(short hType, IntPtr handle);

        /// <summary> 
        /// Return information about successful connection, 
        ///    or request information about possible connections 
        /// </summary> 
        [DllImport("odbc32.dll")]
        private static extern short SQLBrowseConnect(IntPtr hconn, StringBuilder inString, short inStringLength, StringBuilder outString, short outStringLength, out short outLengthNeeded);
        #endregion
        #endregion

        #region 本类的主要属性 SqlServerHelper.ConnectString
        /// <summary>
        /// 这个属性控制了这个类的连接路径 以
        /// "Data Source=127.0.0.1;Initial Catalog=PubsTest;User ID=sa;pwd=password" 为例
        /// 连接本地的PubsTest数据库
        /// </summary>
        public string ConnectString { get { return connectstring; } set { connectstring = value; } }

        #endregion
        /// <summary>
        /// 连接前的准备工作，给connect和commord赋值
        /// </summary>
        private SqlConnection connect = null;
        /// <summary>
        /// Overwritten by ExecuteNonQuery, ReturnDataReader and ExecuteSqlTran with a new command
        /// bound to the shared connection, so it only holds the most recent one.
        /// </summary>
        private SqlCommand command = null;
        /// <summary>
        /// Set by every constructor, to its TimeOut argument or to 30 when the overload takes none.
        /// </summary>
        private int CommandTimeOut = 30;
        /// <summary>
        /// Constructors come in pairs that differ only in whether TimeOut is passed; all of them
        /// create the connection without opening it, so an unreachable server or rejected login
        /// surfaces only on the first call that opens it.
        /// </summary>
        public SqlServerHelper(string ConStr, int TimeOut)
        {
            ConnectString = ConStr;
            connect = new SqlConnection(ConnectString);
            CommandTimeOut = TimeOut;
        }
        public SqlServerHelper(string ConStr)
        {
            ConnectString = ConStr;
            connect = new SqlConnection(ConnectString);
            CommandTimeOut = 30;
        }
        public SqlServerHelper(string DataServer, string DataBase, string UserID, string Pwd, int TimeOut)
        {
            // Builds a SQL Server login string with the parts inserted as given, e.g. ("srv",
            // "db", "u", "p") gives "Data Source=srv;Initial Catalog=db;User ID=u;pwd=p".
            ConnectString = string.Format("Data Source={0};Initial Catalog={1};User ID={2};pwd={3}", DataServer, DataBase, UserID, Pwd);
            connect = new SqlConnection(ConnectString);
            CommandTimeOut = TimeOut;
        }
        public SqlServerHelper(string DataServer, string DataBase, string UserID, string Pwd)
        {
            ConnectString = string.Format("Data Source={0};Initial Catalog={1};User ID={2};pwd={3}", DataServer, DataBase, UserID, Pwd);
            connect = new SqlConnection(ConnectString);
            CommandTimeOut = 30;
        }
        public SqlServerHelper(string database, bool isLocal, int TimeOut)
        {
            // These two overloads only target the local machine with Windows authentication;
            // isLocal must be true, otherwise they throw before any connection is created.
            if (!isLocal)
                throw new Exception("不在本地而是用了本地数据库访问方式，导致异常，请修改isLocal的值为True。");
            connectstring = String.Format(@"Data Source=127.0.0.1;Initial Catalog={0};Integrated Security=True", database);
            connect = new SqlConnection(ConnectString);
            CommandTimeOut = TimeOut;
        }
        public SqlServerHelper(string database, bool isLocal)
        {
            if (!isLocal)
                throw new Exception("不在本地而是用了本地数据库访问方式，导致异常，请修改isLocal的值为True。");
            connectstring = String.Format(@"Data Source=127.0.0.1;Initial Catalog={0};Integrated Security=True", database);
            connect = new SqlConnection(ConnectString);
            CommandTimeOut = 30;
        }

        /// <summary>
        /// 打开SQL SERVER 服务器的数据连接
        /// </summary>
        private void Open()
        {
            try
            {
                // Opening only when not already open lets methods call Open without knowing
                // whether an earlier call left the connection open.
                if (!(this.connect.State == ConnectionState.Open))
                    this.connect.Open();
            }
            catch (Exception error)
            {
                throw new Exception(error.Message);
            }

        }
        /// <summary>
        /// 关闭数据库的读写
        /// </summary>
        private void Close()
        {
            try
            {
                if (connect.State != ConnectionState.Closed)
                    connect.Close();
            }
            catch (Exception error)
            {
                throw new Exception(error.Message);
            }
        }
        /// <summary>
        /// 判断数据连接是否正确
        /// </summary>
        /// <returns></returns>
        public bool ConnectTest()
        {
            try
            {
                this.Open();
            }
            catch
            {
                // Any failure while opening, such as a bad login or unreachable server, reports
                // false instead of throwing; success closes the connection again before returning
                // true.
                this.connect.Close();
                return false;
            }
            this.Close();
            return true;
        }
        /// <summary>
        /// 执行命令对象, 增，删，改；
        /// </summary>
        /// <param name="sqlstr"></param>
        /// <returns></returns>
        public int ExecuteNonQuery(string sqlstr)
        {
            try
            {
                this.Open();
                this.command = new SqlCommand(sqlstr, this.connect);
                int ret = this.command.ExecuteNonQuery();
                this.command.Parameters.Clear();
                this.Close();
                return ret;
            }
            catch
            {
                // Closing before rethrowing keeps a failed statement from leaving the shared
                // connection open; throw keeps the original exception and stack trace.
                this.Close();
                throw;
            }
        }
        /// <summary>
        /// 返回 DataSet，查，
        /// </summary>
        /// <param name="sqlstr"></param>
        /// <returns></returns>
        public DataSet ReturnDataSet(string sqlstr)
        {
            DataSet ds = new DataSet();
            try
            {
                this.Open();
                SqlDataAdapter add = new SqlDataAdapter(sqlstr, this.connect);
                // Fill names the first result table "Obj"; further result sets from a batch become
                // extra tables in the same DataSet.
                add.Fill(ds, "Obj");
                this.Close();
            }
            catch (Exception)
            {
                this.Close();
                throw;
            }
            return ds;
        }
        /// <summary>
        /// 返回 DataTable，用于覆盖和替换类，如果替换，需要用到linq把原来的实体数据替换掉
        /// </summary>
        /// <param name="sqlstr"></param>
        /// <returns></returns>
        public DataTable ReturnDataTable(string sqlstr)
        {
            // Returns only the first table, so the query must produce at least one result set; a
            // statement with none leaves Tables empty and indexing it throws.
            return this.ReturnDataSet(sqlstr).Tables[0];
        }
        /// <summary>
        /// 返回  DataReader，用于比较轻量的查询，该方法不关闭数据库链接，关闭DataReader时关闭链接
        /// </summary>
        /// <param name="sqlstr"></param>
        /// <returns></returns>
        public SqlDataReader ReturnDataReader(string sqlstr)
        {
            try
            {
                this.Open();
                this.command = new SqlCommand(sqlstr, this.connect);
                // CloseConnection hands closing to the reader: the shared connection stays open
                // until the caller closes the returned reader, which then closes the connection
                // too.
                SqlDataReader sqlDataReader = this.command.ExecuteReader(CommandBehavior.CloseConnection);
                this.command.Parameters.Clear();
                return sqlDataReader;
            }
            catch (SqlException e)
            {
                // Only SqlException is rewrapped, keeping just its message; other exceptions pass
                // through unchanged.
                throw new Exception(e.Message);
            }
        }

        /// <summary>
        /// 事务，必须先把String[]自组合
        /// 例：
        /// public int CreateNews(News news)
        ///{
        ///    string[] sqlArr = 
        ///        {
        ///            "insert into News values('" +news.NewsTitle + "','" + news.NewsContent + "',GETDATE())",
        ///            "update control set id = id + 1 where tablename = 'News'"
        ///        };
        ///    return ExcuteSqlTran(sqlArr);
        ///}
        /// </summary>
        /// <param name="SQLStringList">所有sql语句的集合</param>
        public void ExecuteSqlTran(System.Collections.ArrayList SQLStringList)
        {
            // The connection must be open before BeginTransaction; a failure in Open or
            // BeginTransaction happens outside the try, so there is nothing to roll back.
            this.Open();
            this.command = new SqlCommand();
            this.command.Connection = this.connect;
            SqlTransaction tx = this.connect.BeginTransaction();
            this.command.Transaction = tx;
            try
            {
                for (int n = 0; n < SQLStringList.Count; n++)
                {
                    string strsql = SQLStringList[n].ToString();
                    // Entries are turned into text with ToString and skipped when their trimmed
                    // length is 0 or 1, e.g. "" or " ; " (trimmed to ";"); a null entry makes
                    // ToString throw, which rolls back the whole batch.
                    if (strsql.Trim().Length > 1)
                    {
                        this.command.CommandText = strsql;
                        this.command.ExecuteNonQuery();
                    }
                }
                // Commit runs only after every statement succeeded; any failure rolls back all
                // statements already run in this transaction, closes the connection and rethrows.
                tx.Commit();
                this.Close();
            }
            catch (Exception )
            {
                tx.Rollback();
                this.Close();
                throw;
            }
        }
        #region SqlServerHelper 实例获得本地连接主机 string[] GetServers()
        /// <summary>
        /// 返回本地主机名称数组
        /// </summary>
        /// <returns></returns>
        public static string[] GetServers()
        {
            string sqlServers = string.Empty;
            IntPtr hEnv = IntPtr.Zero;
            IntPtr hConn = IntPtr.Zero;
            StringBuilder inStr = new StringBuilder(SQL_DRIVER_STR);
            StringBuilder outStr = new StringBuilder(DEFAULT_RESULT_SIZE);
            short sLen = (short)inStr.Length;
            short cLen = 0;

            try
            {
                // Each ODBC step runs only if the one before succeeded. It allocates an
                // environment handle, sets ODBC 3 behavior on it and allocates a connection handle
                // under it. SQLBrowseConnect with "DRIVER=SQL SERVER" then answers SQL_NEED_DATA
                // with text describing the attributes still needed.
                if (SQL_SUCCESS == SQLAllocHandle(SQL_HANDLE_ENV, hEnv, out hEnv))
                {
                    if (SQL_SUCCESS == SQLSetEnvAttr(hEnv, SQL_ATTR_ODBC_VERSION, (IntPtr)SQL_OV_ODBC3, 0))
                    {
                        if (SQL_SUCCESS == SQLAllocHandle(SQL_HANDLE_DBC, hEnv, out hConn))
                        {
                            if (SQL_NEED_DATA == SQLBrowseConnect(hConn, inStr, sLen, outStr, DEFAULT_RESULT_SIZE, out cLen))
                            {
                                // cLen reports the full length the result needs; when it exceeds
                                // the 1024-character buffer, the buffer is enlarged to cLen and
                                // the call repeated, and anything but SQL_NEED_DATA again is
                                // treated as failure.
                                if (DEFAULT_RESULT_SIZE < cLen)
                                {
                                    outStr.Capacity = cLen;
                                    if (!(SQL_NEED_DATA == SQLBrowseConnect(hConn, inStr, sLen, outStr, cLen, out cLen)))
                                    {
                                        throw new ApplicationException("Unabled to aquire SQL Servers from ODBC driver.");
                                    }
                                }
                                sqlServers = outStr.ToString();
                                // Takes the text between the first '{' and the first '}': for
                                // "SERVER:Server={A,B};..." the '{' is at 14, so start = 15, the
                                // '}' is at 18, so stop = 3 and the result is "A,B".
                                int start = (sqlServers.IndexOf("{") + 1);
                                int stop = sqlServers.IndexOf("}") - start;
                                // With no '{', IndexOf gives -1 and start becomes 0; that, or a
                                // '}' at or before start, leaves no server list.
                                if (start > 0 && stop > 0)
                                {
                                    sqlServers = sqlServers.Substring(start, stop);
                                }
                                else
                                {
                                    sqlServers = string.Empty;
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                sqlServers = string.Empty;
            }
            finally
            {
                // Handles are freed in reverse order of allocation, connection before environment,
                // and only those that were actually allocated.
                if (hConn != IntPtr.Zero)
                {
                    SQLFreeHandle(SQL_HANDLE_DBC, hConn);
                }

                if (hEnv != IntPtr.Zero)
                {
                    SQLFreeHandle(SQL_HANDLE_ENV, hEnv);
                }

            }
            // An empty result yields null rather than an empty array; otherwise the
            // comma-separated list is split, e.g. "A,B" gives ["A", "B"].
            string[] srvs = null;
            if (sqlServers.Length > 0)
            {
                srvs = sqlServers.Split(',');
            }
            return srvs;
        }

        /// <summary>
        /// Lists SQL Server instances visible on the network through the SqlClient data source
        /// enumerator, one row per instance, and returns their names sorted.
        /// </summary>
        public static string[] GetServersBySqlClientFactory()
        {
            //得到ADO.NET SqlClient的Factory实例对象
            System.Data.DataTable dt = System.Data.SqlClient.SqlClientFactory.Instance.CreateDataSourceEnumerator().GetDataSources();
            //枚举非常方便的SqlClientFactory提供的方法枚举局域网内SQL服务器
            DataColumn serverName = dt.Columns["ServerName"];
            DataColumn instanceName = dt.Columns["InstanceName"];
            DataRowCollection rows = dt.Rows;
            //定义服务器字符串数组
            string[] servers = new string[rows.Count];

            for (int i = 0; i < servers.Length; i++)
            {
                string server = rows[i][serverName] as string;
                string instance = rows[i][instanceName] as string;
                // An empty instance name or "MSSQLSERVER" is taken as the default instance and
                // shown by server name alone; any other becomes server\instance, e.g. HOST with
                // SQLEXPRESS gives HOST\SQLEXPRESS.
                if (string.IsNullOrEmpty(instance) || "MSSQLSERVER" == instance)
                {
                    servers[i] = server;
                }
                else
                {
                    servers[i] = server + "\\" + instance;
                }
            }
            Array.Sort(servers);
            return servers;
        }
        #endregion
        #region 本实例实现的功能 string[] GetDataBases()

        /// <summary>
        /// 返回所有数据库名称的数组
        /// </summary>
        /// <returns></returns>
        public string[] GetDataBases()
        {
            List<string> databases = new List<string>();
            // Uses its own connection built from ConnectString rather than the shared one, so it
            // neither depends on nor changes the shared connection's state.
            SqlConnection con = new SqlConnection(ConnectString);

            try
            {
                con.Open();
                SqlCommand cmd = new SqlCommand("select  name AS 数据库 from master..sysdatabases", con);
                SqlDataReader reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    databases.Add(reader.GetString(0));
                }
                reader.Close();
                // System databases are dropped by name; List.Remove returns false rather than
                // throwing when a name is absent, so a missing one is simply skipped.
                string[] systems = new string[] { "master", "tempdb", "model", "msdb" };
                foreach (var Items in systems)
                {
                    try
                    {
                        databases.Remove(Items);
                    }
                    catch (Exception)
                    { }
                }
                return databases.ToArray();
            }
            catch
            {
                // Any failure returns the names read so far, which may be an empty array, instead
                // of throwing; finally still closes the connection.
                return databases.ToArray();
            }
            finally
            {

                con.Close();
            }
        }

        /// <summary>
        /// 返回数据库所有数据表名称的数组
        /// </summary>
        /// <returns></returns>
        public string[] GetTables()
        {
            // xtype 'u' selects user tables, and the IsMSShipped check drops tables that ship with
            // SQL Server itself; the query runs through ReturnDataTable, so the shared connection
            // is opened and closed around it.
            const string SqlQry = "select object_name (id) from sysobjects where xtype = 'u' and objectproperty (id,'IsMSShipped') = 0";
            DataTable dt = ReturnDataTable(SqlQry);
            List<string> TablesNames = new List<string>();
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                TablesNames.Add(dt.Rows[i][0].ToString());
            }
            return TablesNames.ToArray();
        }

        /// <summary>
        /// 返回数据表字段详细的数组
        /// </summary>
        /// <param name="TableName">表名</param>
        /// <returns></returns>
        public string[] GetColumns(string TableName)
        {
            // The table name is passed as a parameter and resolved by object_id; a name that
            // matches no object gives NULL, no rows, and an empty array.
            string strQry = "select name from syscolumns where id=object_id(@TableName)";
            try
            {
                List<string> _Columns = new List<string>();
                DataTable dt = new DataTable();
                this.Open();
                SqlDataAdapter add = new SqlDataAdapter(strQry, this.connect);
                // A null name is sent as an empty string, which resolves to no object and so also
                // returns an empty array.
                add.SelectCommand.Parameters.AddWithValue("@TableName", TableName ?? string.Empty);
                add.Fill(dt);
                this.Close();
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    _Columns.Add(dt.Rows[i][0].ToString());
                }
                return _Columns.ToArray();
            }
            catch
            {
                this.Close();
                throw;
            }
        }
        #endregion
    }
}
