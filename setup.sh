#!/bin/bash
# Run as root, once a machine: installs what the library, its tests and the example need.
set -e
export DEBIAN_FRONTEND=noninteractive
apt-get update
# Mono: the runtime, mcs for DLLHelper.GetValue, System.Messaging, System.Web, Mono.Data.Sqlite;
# rabbitmq-server: the message queue service for MSMQHelper.
apt-get install -y mono-devel rabbitmq-server
# RabbitMQ stands in for MSMQ: Mono's System.Messaging hands the queues to it on localhost.
rabbitmqctl status >/dev/null 2>&1 || rabbitmq-server -detached
for i in $(seq 60); do rabbitmqctl await_startup >/dev/null 2>&1 && break; sleep 2; done
rabbitmqctl await_startup
