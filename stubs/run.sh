#!/usr/bin/env bash
# Stand-in network for a run or the tests: starts stubs/LiveServer (in place of the live sites) if it is not
# running, waits until it answers, then runs COMMAND with stubs/hosts mounted over /etc/hosts in a private
# mount namespace, so that the code's host names reach LiveServer and nothing else. Usage: stubs/run.sh COMMAND…
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
answers() { (exec 3<>/dev/tcp/127.0.0.1/8800) 2>/dev/null; }
if ! answers; then
  nohup dotnet "$here/LiveServer/bin/Debug/net10.0/LiveServer.dll" >"${TMPDIR:-/tmp}/liveserver.log" 2>&1 &
  for _ in $(seq 100); do answers && break; sleep 0.2; done
  answers || { echo "LiveServer did not start; see ${TMPDIR:-/tmp}/liveserver.log" >&2; exit 1; }
fi
exec unshare -m bash -c 'mount --bind "$0" /etc/hosts && exec "$@"' "$here/hosts" "$@"
