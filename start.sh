#!/bin/bash
# Starts the outlet database and HQ server stand-ins, then the service under mono-service, until stopped.
# Usage: ./start.sh OUTLET_DATA_SCRIPT HQ_DATA_FOLDER [DATABASE_FILE]
# A new database file (outlet.db by default) gets the schema and the data script; HQ keeps what is posted in its folder.
set -e
script=$(realpath "$1") hq=$(realpath "$2") database=$(realpath "${3:-outlet.db}")
cd "$(dirname "$0")"
dotnet build src/HQOutletDataSyncService.csproj
trap 'kill $(jobs -p) 2> /dev/null' EXIT
python3 stubs/sqlserver.py 14330 "$database" src/HQOutletDatasync/HQOutletDataSyncSchema.sql "$script" &
python3 stubs/hqserver.py 8085 "$hq" &
sleep 1
mono-service --no-daemon src/bin/Debug/net48/HQOutletDataSyncService.exe
