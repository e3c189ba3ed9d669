#!/bin/bash
# Run as root, once a machine: installs what the library, its tests and the example need.
set -e
export DEBIAN_FRONTEND=noninteractive
apt-get update
# Mono: the runtime, mcs for DLLHelper.GetValue, System.Messaging, System.Web, Mono.Data.Sqlite
apt-get install -y mono-devel
