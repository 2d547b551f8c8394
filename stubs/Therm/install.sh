#!/bin/sh
# Builds the THERM 7.8 stand-in and lays out a THERM folder the way ThermRunner expects it with
# LANVITOR_THERM_DIR set: THERM7.exe (here a script that runs the stand-in), Sim/ and therm7.8.ini.
# Usage: stubs/Therm/install.sh [folder]   (default /tmp/therm). Only the export goes to stdout, so
#   eval "$(stubs/Therm/install.sh)"
# points this shell's program at it.
set -e
HERE=$(cd "$(dirname "$0")" && pwd)
DIR=$(mkdir -p "${1:-/tmp/therm}" && cd "${1:-/tmp/therm}" && pwd)
# build from a copy, so nothing is written into the source tree
rm -rf "$DIR/src" && mkdir -p "$DIR/src" "$DIR/Sim"
cp "$HERE"/*.cs "$HERE"/*.csproj "$DIR/src/"
dotnet build "$DIR/src/ThermStandIn.csproj" -c Release -o "$DIR/bin" --nologo -v q >"$DIR/build.log" 2>&1 \
    || { cat "$DIR/build.log" >&2; exit 1; }
cat > "$DIR/THERM7.exe" <<SH
#!/bin/sh
exec dotnet "$DIR/bin/ThermStandIn.dll" "\$@"
SH
chmod +x "$DIR/THERM7.exe"
[ -f "$DIR/therm7.8.ini" ] || printf '[THERM stand-in]\nVersion=7.8\n' > "$DIR/therm7.8.ini"
echo "THERM stand-in: $DIR/THERM7.exe (build log $DIR/build.log)" >&2
echo "export LANVITOR_THERM_DIR=$DIR"
