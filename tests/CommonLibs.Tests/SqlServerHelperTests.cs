/*
 * Tests for SqlServerHelper, run against Stubs.SqlServerStandIn. That TDS server, backed by
 * SQLite, is started once on a free loopback port with a fresh data folder. Each test uses its own
 * database name, and the server makes one SQLite file per name on first use, so no test sees
 * another's tables. The tests cover connecting, typed reads, transactions, error text, catalog
 * listing and finding servers through the browser service.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;
using dalveLix.CommonLibs;

// SqlServerHelper against the SQL Server stand-in in stubs/SqlServer, started once a test run.
public class SqlServerHelperTests
{
    /// <summary>
    /// Static initialization starts the server before any test in the class runs; the value is
    /// host,port text for the connection.
    /// </summary>
    static readonly string Server = StartStandIn();

    static int FreePort()
    {
        // Port 0 lets the system pick a free port, and the listener stops at once so the server
        // can bind that port.
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        return port;
    }

    static string StartStandIn()
    {
        int port = FreePort();
        // The GUID in the folder name gives each run empty databases.
        new Stubs.SqlServerStandIn(port, Path.Combine(Path.GetTempPath(), "CommonLibsTests-sql-" + Guid.NewGuid().ToString("N"))).Start();
        return "127.0.0.1," + port;
    }

    /// <summary>
    /// The login and password can be anything, since the server accepts any SQL login.
    /// </summary>
    static SqlServerHelper Helper(string database) { return new SqlServerHelper(Server, database, "sa", "any"); }

    [Fact]
    public void ConnectTestTellsWhetherTheServerAnswers()
    {
        SqlServerHelper sql = Helper("connect");
        sql.ReturnDataTable("select 1");
        Assert.True(sql.ConnectTest());
        // A second call on the same helper must also succeed.
        Assert.True(sql.ConnectTest());
        // A free port that nothing listens on, with a two-second connect timeout, must give false
        // instead of throwing.
        Assert.False(new SqlServerHelper("Data Source=127.0.0.1," + FreePort() + ";User ID=sa;pwd=any;Connect Timeout=2").ConnectTest());
        // The constructor with false throws, and its message names isLocal; the form with a
        // timeout argument throws too.
        Exception ex = Assert.Throws<Exception>(() => new SqlServerHelper("connect", false));
        Assert.Contains("isLocal", ex.Message);
        Assert.Throws<Exception>(() => new SqlServerHelper("connect", false, 5));
    }

    [Fact]
    public void RowsAreWrittenAndReadBackWithTheirTypes()
    {
        SqlServerHelper sql = Helper("rows");
        sql.ExecuteNonQuery("create table Goods (id int, qty bigint, price float, name nvarchar(50))");
        // The server counts changed rows as the difference in SQLite's total_changes, so the
        // two-row insert reports 2.
        Assert.Equal(2, sql.ExecuteNonQuery("insert into Goods values (1, 5000000000, 1.5, '苹果'), (2, null, null, null)"));
        Assert.Equal(1, sql.ExecuteNonQuery("update Goods set price = 2.5 where id = 1"));

        DataTable table = sql.ReturnDataTable("select * from Goods order by id");
        // int, bigint and float columns arrive as 4-byte and 8-byte INTN and as FLTN, which
        // SqlClient reads as int, long and double; nvarchar stays string.
        Assert.Equal(new[] { typeof(int), typeof(long), typeof(double), typeof(string) },
            new[] { table.Columns[0].DataType, table.Columns[1].DataType, table.Columns[2].DataType, table.Columns[3].DataType });
        Assert.Equal(new object[] { 1, 5000000000L, 2.5, "苹果" }, table.Rows[0].ItemArray);
        // A null in every typed column comes back as DBNull.Value.
        Assert.Equal(new object[] { 2, DBNull.Value, DBNull.Value, DBNull.Value }, table.Rows[1].ItemArray);
        // ReturnDataSet names its table Obj.
        Assert.Equal(2, sql.ReturnDataSet("select id from Goods").Tables["Obj"].Rows.Count);

        using (IDataReader reader = sql.ReturnDataReader("select name from Goods order by id"))
        {
            Assert.True(reader.Read());
            Assert.Equal("苹果", reader.GetString(0));
            Assert.True(reader.Read());
            Assert.True(reader.IsDBNull(0));
            Assert.False(reader.Read());
        }
    }

    [Fact]
    public void TransactionsCommitAllOrRollBackAll()
    {
        SqlServerHelper sql = Helper("tran");
        sql.ExecuteNonQuery("create table Log (id int)");
        sql.ExecuteSqlTran(new ArrayList { "insert into Log values (1)", "insert into Log values (2)" });
        // The second statement fails, so the first insert of that batch must be rolled back; the
        // message carries SQLite's text naming the missing table.
        Exception ex = Assert.ThrowsAny<Exception>(() => sql.ExecuteSqlTran(new ArrayList { "insert into Log values (3)", "insert into Missing values (4)" }));
        Assert.Contains("Missing", ex.Message);
        // A new helper reads on a fresh connection that only the first batch's two rows remain;
        // count(*) arrives as a long.
        Assert.Equal(2L, Helper("tran").ReturnDataTable("select count(*) from Log").Rows[0][0]);
    }

    [Fact]
    public void WrongSqlThrowsTheServersMessage()
    {
        Exception ex = Assert.ThrowsAny<Exception>(() => Helper("wrong").ExecuteNonQuery("selec 1"));
        // SQLite's error text reaches the client in the ERROR token, so its syntax error wording
        // shows in the exception.
        Assert.Contains("syntax error", ex.Message);
    }

    [Fact]
    public void CatalogListsDatabasesTablesAndColumns()
    {
        SqlServerHelper sql = Helper("catalog");
        sql.ExecuteNonQuery("create table People (id int, name nvarchar(20)); create view Names as select name from People");
        string[] databases = sql.GetDataBases();
        Assert.Contains("catalog", databases);
        // The server lists master among the databases, so GetDataBases must be leaving it out.
        Assert.DoesNotContain("master", databases);
        // The view Names is missing, so GetTables lists only objects that sysobjects marks as
        // tables.
        Assert.Equal(new[] { "People" }, sql.GetTables());
        // Lowercase people still finds People, because object_id matches names without regard to
        // case.
        Assert.Equal(new[] { "id", "name" }, sql.GetColumns("people"));
    }

    [Fact]
    public void GetServersNamesTheServerThatTheBrowserServiceAnswersFor()
    {
        Assert.NotNull(Server);   // started, the stand-in answers the browser query on UDP 1434
        // The server answers the UDP 1434 browser query with this machine's name, and GetServers
        // returns exactly that one name.
        Assert.Equal(new[] { Environment.MachineName }, SqlServerHelper.GetServers());
    }
}
