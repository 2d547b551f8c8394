#!/usr/bin/env bash
# Builds and starts the two stand-ins in the background on 127.0.0.1:
#   LicenceServer  - for the licence server (refuses every key)      port 5731 (LICENCE_PORT)
#   WeatherServer  - for NASA POWER's hourly point service (computed) port 5732 (WEATHER_PORT)
# and lays out the THERM 7.8 stand-in (stubs/Therm) in $LANVITOR_STUBS_RUN/therm.
# Their builds, logs and PIDs go to $LANVITOR_STUBS_RUN (default /tmp/lanvitor-stubs); a stand-in
# already running from there is stopped first. Only the exports go to stdout, so
#   eval "$(stubs/start.sh)"
# points this shell's program at them. stubs/stop.sh stops them.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
run=${LANVITOR_STUBS_RUN:-/tmp/lanvitor-stubs}
licence_port=${LICENCE_PORT:-5731}
weather_port=${WEATHER_PORT:-5732}
mkdir -p "$run"
"$here/stop.sh" >&2

start() {
    local name=$1 port=$2
    dotnet build "$here/$name/$name.csproj" -c Release -o "$run/$name" --nologo -v q >"$run/$name.build.log" 2>&1 \
        || { cat "$run/$name.build.log" >&2; return 1; }
    nohup dotnet "$run/$name/$name.dll" "$port" >"$run/$name.log" 2>&1 &
    echo $! >"$run/$name.pid"
    # Wait (at most 20 s) until it takes connections.
    for _ in $(seq 1 100); do
        if (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; then
            echo "$name: pid $(cat "$run/$name.pid"), http://127.0.0.1:$port (log $run/$name.log)" >&2
            return 0
        fi
        kill -0 "$(cat "$run/$name.pid")" 2>/dev/null || break
        sleep 0.2
    done
    echo "$name did not start; see $run/$name.log" >&2
    return 1
}

start LicenceServer "$licence_port"
start WeatherServer "$weather_port"
"$here/Therm/install.sh" "$run/therm"
echo "export LANVITOR_LICENCE_URL=http://127.0.0.1:$licence_port"
echo "export LANVITOR_WEATHER_URL=http://127.0.0.1:$weather_port/api/temporal/hourly/point"
