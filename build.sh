#!/usr/bin/env bash
# Builds TorlaVel, its tests and the stand-ins in stubs/.
#   ./build.sh        build only
#   ./build.sh test   build, then run every test under Mono on a virtual display
#   ./build.sh run    build, start the stub server (port 5080) and the app on $DISPLAY
set -euo pipefail
cd "$(dirname "$0")"
root=$PWD
app=$root/src/bin/Debug/net48
tests=$root/tests/TorlaVel.Tests/bin/Debug/net48
server=$root/stubs/Server/bin/Debug/net10.0/Server.dll
installer=$root/stubs/Installer/bin/Debug/net48/Installer.exe

dotnet build stubs/Server -nologo -v q -clp:ErrorsOnly
dotnet build stubs/Installer -nologo -v q -clp:ErrorsOnly
dotnet build stubs/Uninstall -nologo -v q -clp:ErrorsOnly
dotnet build tests/TorlaVel.Tests -nologo -v q -clp:ErrorsOnly
for out in "$app" "$tests"; do
    cc -shared -fPIC -O2 -o "$out/libuser32.so" stubs/user32/user32.c -lX11 -lXtst -lpthread
    cp stubs/Uninstall/bin/Debug/net48/Uninstall.exe "$out/"
done

case "${1:-}" in
test)
    runner=$(ls -d ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net4*/ | tail -1)xunit.console.exe
    export TORLAVEL_ENV=local TORLAVEL_SERVER=http://127.0.0.1:5091 HOME
    HOME=$(mktemp -d)
    xvfb-run -a -s "-screen 0 1280x800x24" mono "$runner" \
        "$tests/TorlaVel.Tests.dll" -parallel none -noshadow -xml "$root/test-results.xml"
    ;;
run)
    export TORLAVEL_ENV=local TORLAVEL_SERVER=http://127.0.0.1:5080
    dotnet "$server" --port 5080 --installer "$installer" &
    server_pid=$!
    trap 'kill $server_pid' EXIT
    until curl -s -o /dev/null "$TORLAVEL_SERVER/companion/ping"; do sleep 0.3; done
    mono "$app/TorlaVel.exe" "${@:2}"
    ;;
esac
