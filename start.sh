#!/usr/bin/env bash
# Starts what the service talks to (MariaDB through setup.sh, the stand-in from stubs/ on port
# 8090, aiosmtpd on 127.0.0.1:2525 with its Mailbox in run/mail), then the service under
# mono-service in the foreground. Ctrl-C stops the service, then the rest.
set -euo pipefail
cd "$(dirname "$0")"
bash setup.sh
dotnet build src -c Release -v q -nologo
dotnet build stubs -c Release -v q -nologo
mkdir -p run src/bin/Release/net48/uploads

mono stubs/bin/Release/net48/PartnerStub.exe 8090 run/stub-received.log &
stub=$!
/usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:2525 -c aiosmtpd.handlers.Mailbox run/mail &
smtp=$!
trap 'kill $stub $smtp 2>/dev/null' EXIT

rm -f run/service.lock
bin="$PWD/src/bin/Release/net48"
mono-service --no-daemon -l:"$PWD/run/service.lock" -d:"$bin" "$bin/LabReportService.exe" &
svc=$!
trap 'kill -TERM $svc' INT TERM
wait $svc || wait $svc
