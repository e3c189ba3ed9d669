/* Stand-in for the ODBC driver "SQL Server", which SqlServerHelper.GetServers reaches through
 * unixODBC. It is not that driver: it holds only the entry points that the driver manager calls on
 * GetServers' path. Its SQLBrowseConnect asks the SQL Server Browser service on this machine for its
 * instances (a CLNT_UCAST_EX request to UDP 127.0.0.1:1434, MC-SQLR) and lists them, HOST for the
 * default instance MSSQLSERVER and HOST\INSTANCE for a named one. It connects to nothing.
 * setup.sh builds it and registers it with odbcinst. */
#include <arpa/inet.h>
#include <poll.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <sql.h>
#include <sqlext.h>

SQLRETURN SQL_API SQLAllocHandle(SQLSMALLINT type, SQLHANDLE input, SQLHANDLE *output)
{
    *output = calloc(1, 1);
    return *output ? SQL_SUCCESS : SQL_ERROR;
}

SQLRETURN SQL_API SQLSetEnvAttr(SQLHENV env, SQLINTEGER attribute, SQLPOINTER value, SQLINTEGER length)
{
    return SQL_SUCCESS;
}

/* Adds the servers named in one SVR_RESP to list: RESP_DATA holds
 * "ServerName;H;InstanceName;I;...;;" once an instance. */
static void add_servers(char *data, char *list, size_t size)
{
    char *end, *key, *value, *server, *instance;
    for (; *data; data = end)
    {
        if ((end = strstr(data, ";;"))) { *end = '\0'; end += 2; }
        else end = data + strlen(data);
        server = instance = NULL;
        while ((key = strsep(&data, ";")) && (value = strsep(&data, ";")))
        {
            if (!strcasecmp(key, "ServerName")) server = value;
            else if (!strcasecmp(key, "InstanceName")) instance = value;
        }
        if (server && instance)
            snprintf(list + strlen(list), size - strlen(list), "%s%s%s%s", *list ? "," : "", server,
                     strcasecmp(instance, "MSSQLSERVER") ? "\\" : "", strcasecmp(instance, "MSSQLSERVER") ? instance : "");
    }
}

SQLRETURN SQL_API SQLBrowseConnect(SQLHDBC dbc, SQLCHAR *in, SQLSMALLINT in_length,
                                   SQLCHAR *out, SQLSMALLINT out_size, SQLSMALLINT *out_length)
{
    char list[4096] = "", answer[65536], result[8192];
    struct sockaddr_in browser = { .sin_family = AF_INET, .sin_port = htons(1434) };
    struct pollfd wait = { .events = POLLIN };
    unsigned char request = 0x03;   /* CLNT_UCAST_EX */
    ssize_t got;

    browser.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    wait.fd = socket(AF_INET, SOCK_DGRAM, 0);
    if (wait.fd >= 0 && sendto(wait.fd, &request, 1, 0, (struct sockaddr *)&browser, sizeof browser) == 1)
    {
        /* SVR_RESP: 0x05, RESP_SIZE (2 bytes, little-endian), RESP_DATA */
        while (poll(&wait, 1, 1000) > 0 && (got = recv(wait.fd, answer, sizeof answer - 1, 0)) > 3)
        {
            answer[got] = '\0';
            if (answer[0] == 0x05) add_servers(answer + 3, list, sizeof list);
        }
    }
    if (wait.fd >= 0) close(wait.fd);

    snprintf(result, sizeof result, "SERVER:Server={%s};UID:Login ID=?;PWD:Password=?", list);
    if (out_length) *out_length = (SQLSMALLINT)strlen(result);
    if (out && out_size > 0) snprintf((char *)out, out_size, "%s", result);
    return SQL_NEED_DATA;
}
