#!/usr/bin/env bash
# Starts the stand-in for the hosted render service on a free loopback port, in the background, and prints
# the settings that point the plug-ins' code at it:
#
#   eval "$(stubs/RenderService/start.sh)"     # then run anything; stop it with: kill "$PRILALOR_STANDIN_PID"
#
# It builds the stand-in when needed, makes its self-signed certificate once (openssl) and has Mono trust it
# (cert-sync --user), and puts the stand-in browser (browser/xdg-open) first on PATH so sign-in completes.
# PRILALOR_STANDIN_DIR (default: .state beside this script) keeps the certificate; each start gets its own
# run folder in it with the log, the address and what the stand-in browser was asked to open (opened).
# PRILALOR_STANDIN_PORT asks for a port (default: any free one); PRILALOR_STANDIN_PARENT names a process whose
# end also ends the stand-in.
set -euo pipefail
here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
dir="${PRILALOR_STANDIN_DIR:-$here/.state}"
mkdir -p "$dir"

if [ ! -s "$dir/cert.pem" ] || [ ! -s "$dir/key.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 825 -subj "/CN=127.0.0.1" \
    -addext "subjectAltName=IP:127.0.0.1,DNS:127.0.0.1,DNS:localhost" -addext "basicConstraints=critical,CA:TRUE" \
    -keyout "$dir/key.pem" -out "$dir/cert.pem" >/dev/null 2>&1
fi
# Mono keeps its own trust store: the certificate goes into the user's. Mono matches no IP address
# entries, hence the DNS:127.0.0.1 entry above.
if command -v cert-sync >/dev/null; then cert-sync --user "$dir/cert.pem" >/dev/null 2>&1 || true; fi

dll="$here/bin/RenderService.dll"
if [ ! -f "$dll" ] || [ -n "$(find "$here" -maxdepth 1 \( -name '*.cs' -o -name '*.csproj' \) -newer "$dll")" ]; then
  dotnet build "$here/RenderService.csproj" -c Release -o "$here/bin" -nologo -v q >&2
fi

# Run folders of earlier days go; each start makes its own.
find "$dir" -maxdepth 1 -name 'run.*' -mtime +1 -exec rm -rf {} + 2>/dev/null || true
run="$(mktemp -d "$dir/run.XXXXXX")"
cp "$dir/cert.pem" "$dir/key.pem" "$run/"
nohup dotnet "$dll" --state "$run" --port "${PRILALOR_STANDIN_PORT:-0}" --parent "${PRILALOR_STANDIN_PARENT:-0}" \
  >"$run/log" 2>&1 </dev/null &
pid=$!
for _ in $(seq 1 300); do
  [ -s "$run/address" ] && break
  kill -0 "$pid" 2>/dev/null || { cat "$run/log" >&2; exit 1; }
  sleep 0.1
done
[ -s "$run/address" ] || { echo "The stand-in did not start; see $run/log" >&2; kill "$pid"; exit 1; }
site="$(head -n1 "$run/address")"
curl -fsS --cacert "$dir/cert.pem" "$site/health" >/dev/null

echo "export PRILALOR_MCP_URL=$site/mcp"
echo "export PRILALOR_AUTH_URL=$site/api/auth/oauth2"
echo "export PRILALOR_STANDIN_URL=$site"
echo "export PRILALOR_STANDIN_CA=$dir/cert.pem"
echo "export PRILALOR_STANDIN_PID=$pid"
echo "export PRILALOR_STANDIN_OPENED=$run/opened"
echo "export PATH=\"$here/browser:\$PATH\""
