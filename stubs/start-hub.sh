#!/bin/sh
# Starts VDS Hub on this machine with the stand-ins from stubs/: the stand-in web service on a
# loopback port (unless WELDAREL_API_URL already names a service) and the stand-in browser on PATH.
# Arguments are passed to the Hub (--startup, a weldarel://play?... link).
here=$(cd "$(dirname "$0")" && pwd)
root=$(dirname "$here")
export PATH="$here/bin:$PATH"
if [ -z "$WELDAREL_API_URL" ]; then
  port=${STUB_PORT:-5080}
  export WELDAREL_API_URL="http://127.0.0.1:$port"
  dotnet build "$here/server" -v q -nologo >/dev/null || exit 1
  (cd "$here/server/bin/Debug/net10.0" && exec dotnet StubServer.dll --urls "$WELDAREL_API_URL") \
    >"${TMPDIR:-/tmp}/vds-stub-server.log" 2>&1 &
  server=$!
  trap 'kill $server 2>/dev/null' EXIT INT TERM
  i=0
  until curl -sf "$WELDAREL_API_URL/api/news" >/dev/null; do
    i=$((i + 1)); [ $i -gt 120 ] && { echo "stand-in service did not start" >&2; exit 1; }
    sleep 1
  done
fi
dotnet run --project "$root/src/Launcher" -- "$@"
