#!/bin/bash
# Starts the MyBoat device stand-in, runs the given command beside it, then stops the stand-in.
#   bash stubs/with-device.sh COMMAND [ARGS...]
# The stand-in (stubs/myboat_device.py) serves the device end of a socat pseudo-terminal pair and
# Modbus TCP on 127.0.0.1:$MYBOAT_TCP_PORT (15020 unless set). The command gets MYBOAT_PORT, the
# program's end of the pair (/dev/ttyUSB9 when run as root, so that the port search finds it), and
# LD_PRELOAD of stubs/ptyioctl.so (built here), without which Mono's SerialPort cannot open a pty.
set -u
here=$(cd "$(dirname "$0")" && pwd)
gcc -shared -fPIC -o "$here/ptyioctl.so" "$here/ptyioctl.c" -ldl || exit 1
run=$(mktemp -d)
if [ "$(id -u)" = 0 ]; then port=/dev/ttyUSB9; else port=$run/ttyMyBoat; fi
export MYBOAT_PORT=$port MYBOAT_TCP_PORT=${MYBOAT_TCP_PORT:-15020}

socat pty,link="$port",raw,echo=0 pty,link="$run/device",raw,echo=0 &
socat_pid=$!
for i in $(seq 50); do [ -e "$port" ] && [ -e "$run/device" ] && break; sleep 0.1; done
python3 "$here/myboat_device.py" --serial "$run/device" --tcp "$MYBOAT_TCP_PORT" --data "$here/myboat_device.json" &
device_pid=$!
for i in $(seq 50); do (exec 3<>"/dev/tcp/127.0.0.1/$MYBOAT_TCP_PORT") 2>/dev/null && break; sleep 0.1; done

echo "MyBoat device stand-in: serial port $port, Modbus TCP 127.0.0.1:$MYBOAT_TCP_PORT" >&2
LD_PRELOAD="$here/ptyioctl.so${LD_PRELOAD:+:$LD_PRELOAD}" "$@"
status=$?
kill "$device_pid" "$socat_pid" 2>/dev/null
wait "$device_pid" "$socat_pid" 2>/dev/null
rm -rf "$run"
exit $status
