#!/bin/bash
# Run as root, once a machine: installs what the library, its tests and the example need.
set -e
cd "$(dirname "$0")"
export DEBIAN_FRONTEND=noninteractive
apt-get update
# Mono: the runtime, mcs for DLLHelper.GetValue, System.Messaging, System.Web, Mono.Data.Sqlite;
# rabbitmq-server: the message queue service for MSMQHelper; unixODBC and gcc for the ODBC driver below.
apt-get install -y mono-devel rabbitmq-server unixodbc-dev odbcinst gcc
# RabbitMQ stands in for MSMQ: Mono's System.Messaging hands the queues to it on localhost.
rabbitmqctl status >/dev/null 2>&1 || rabbitmq-server -detached
for i in $(seq 60); do rabbitmqctl await_startup >/dev/null 2>&1 && break; sleep 2; done
rabbitmqctl await_startup
# The ODBC driver "SQL Server" that SqlServerHelper.GetServers asks for: the stand-in in stubs/odbc.
gcc -shared -fPIC -o /usr/local/lib/libsqlserver-standin.so stubs/odbc/sqlserver.c
printf '[SQL Server]\nDescription=Stand-in: lists the servers that the SQL Server Browser service names\nDriver=/usr/local/lib/libsqlserver-standin.so\n' | odbcinst -i -d -r
