#!/usr/bin/env bash
# Stops the stand-ins stubs/start.sh started, by the PIDs it wrote.
run=${LANVITOR_STUBS_RUN:-/tmp/lanvitor-stubs}
for name in LicenceServer WeatherServer; do
    f="$run/$name.pid"
    [ -f "$f" ] || continue
    pid=$(cat "$f")
    # Only a process that is still that stand-in is stopped (a PID can be reused).
    if grep -q "$name.dll" "/proc/$pid/cmdline" 2>/dev/null; then
        kill "$pid" && echo "$name: stopped pid $pid"
    fi
    rm -f "$f"
done
