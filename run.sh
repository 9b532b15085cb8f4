#!/usr/bin/env bash
# Builds everything (installing Mono and Xvfb from Debian's packages when missing), then
#   ./run.sh test          runs the tests under Xvfb;
#   ./run.sh COMMAND ...   runs the example against the stand-in site with its sample data.
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v mono >/dev/null || ! command -v xvfb-run >/dev/null || [ ! -f /usr/lib/mono/4.5/Mono.WebBrowser.dll ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y mono-runtime mono-devel libmono-system-windows-forms4.0-cil \
    libmono-system-web4.0-cil libmono-webbrowser4.0-cil xvfb xauth
fi
dotnet build OOServer.slnx -v q
# Mono's WebBrowser loads the stand-in engine; the plug-in's paths with backslashes stay as they are.
export MONO_BROWSER_ENGINE=webkit MONO_PATH=$PWD/stubs/mono-webkit/bin/Debug/net48 MONO_IOMAP=all
if [ "${1:-}" = test ]; then
  exec xvfb-run -a dotnet test OOServer.slnx --no-build
fi
port=${MARKETSITE_PORT:-8642}
mono stubs/MarketSite/bin/Debug/net48/MarketSite.exe "$port" stubs/MarketSite/sample.txt &
site=$!
trap 'kill $site' EXIT
for i in $(seq 100); do (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 0.1; done
http_proxy=http://127.0.0.1:$port xvfb-run -a mono example/bin/Debug/net48/example.exe "$@"
