#!/usr/bin/env bash
# STAND-IN for the thermostat device: starts two stand-in devices (stubs/ThermostatDevice.cs) on
# pseudo-terminals linked at /dev/ttyUSB0 and /dev/ttyUSB1, runs the command given to it under
# xvfb-run -a with stubs/ptyshim.c preloaded, stops the devices and returns the command's exit code.
# While the file named by THERMOSTAT_EXT_ERR exists, the devices' external sensors answer "Err".
# Incubator has no datalogger.
set -u
here=$(cd "$(dirname "$0")" && pwd)
device=$here/bin/Debug/net48/ThermostatDevice.exe
export THERMOSTAT_EXT_ERR=${THERMOSTAT_EXT_ERR:-/tmp/thermostat-ext-err}
rm -f "$THERMOSTAT_EXT_ERR"
gcc -shared -fPIC -o "$here/bin/ptyshim.so" "$here/ptyshim.c" -ldl || exit 1
pids=()
for n in 0 1; do
    name=$([ $n = 0 ] && echo "Greenhouse" || echo "Incubator --no-datalogger")
    socat PTY,link=/dev/ttyUSB$n,raw,echo=0 \
        EXEC:"mono $device --name $name --ext-err $THERMOSTAT_EXT_ERR" &
    pids+=($!)
done
for n in 0 1; do
    for i in $(seq 50); do [ -e /dev/ttyUSB$n ] && break; sleep 0.1; done
done
LD_PRELOAD=$here/bin/ptyshim.so xvfb-run -a "$@"
status=$?
kill "${pids[@]}" 2>/dev/null
wait
exit $status
