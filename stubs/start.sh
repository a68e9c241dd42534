#!/usr/bin/env bash
# Builds HostprocFilter and runs it once here against the stand-ins: the SQL Server stand-in, started
# with the port, user and password of the shipped connection string, and the loader stand-in, put
# beside the built program. Folders that App.config names are created if missing, relative to the
# project's root, where the program runs. Exits with the program's exit code.
set -e
cd "$(dirname "$0")/.."
dotnet build src -v q -nologo
dotnet build stubs/SqlServer -v q -nologo
bin=src/bin/Debug/net10.0
cp stubs/CTS_Hostproc.exe "$bin/"

setting() { sed -n "s/.*key=\"$1\" value=\"\([^\"]*\)\".*/\1/p" src/App.config; }
mkdir -p "$(setting HostprocDir)" "$(setting OriginalDir)" "$(setting FilteredDir)"
db=$(sed -n 's/.*connectionString="\([^"]*\)".*/\1/p' src/App.config)
part() { echo "$db" | sed -n "s/.*$1=\([^;]*\).*/\1/p"; }

port=$(part 'Data Source' | cut -d, -f2)
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll "$port" "$(part 'User ID')" "$(part Password)" &
db_pid=$!
trap 'kill $db_pid' EXIT
for i in $(seq 50); do (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break || sleep 0.2; done
dotnet "$bin/HostprocFilter.dll"
