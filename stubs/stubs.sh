#!/usr/bin/env bash
# Starts and stops the stand-ins for the hosts GST Guard talks to, all on 127.0.0.1.
#   stubs/stubs.sh start   start every stand-in, print the addresses
#   stubs/stubs.sh stop    stop them by their process ids
# State (pid files, logs, received mail and messages) goes to $GSTGUARD_STUBS_DIR (default /tmp/gstguard-stubs).
# Start also writes HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid into Mono's registry from
# /etc/machine-id when it is absent: Windows always has it, Mono's registry does not.
set -u
here=$(cd "$(dirname "$0")" && pwd)
state=${GSTGUARD_STUBS_DIR:-/tmp/gstguard-stubs}
# Debian's python3, which has the python3-pil and python3-aiosmtpd packages.
PY=/usr/bin/python3
VENDOR_PORT=47101 OCR_PORT=47102 PORTAL_PORT=47103 WHATSAPP_PORT=47104 SMTP_PORT=47125 IMAP_PORT=47143

machine_guid() {
  local dir=/etc/mono/registry/LocalMachine/software/microsoft/cryptography
  [ -f "$dir/values.xml" ] && grep -q MachineGuid "$dir/values.xml" && return
  local id; id=$(cat /etc/machine-id 2>/dev/null || cat /proc/sys/kernel/random/uuid)
  id=$(echo "$id" | tr -d '-' | sed -E 's/(.{8})(.{4})(.{4})(.{4})(.{12}).*/\1-\2-\3-\4-\5/')
  mkdir -p "$dir" && printf '<values>\n<value name="MachineGuid" type="string">%s</value>\n</values>\n' "$id" > "$dir/values.xml"
}

run() { # name command...
  local name=$1; shift
  "$@" > "$state/$name.log" 2>&1 &
  echo $! > "$state/$name.pid"
}

up() { # name caption port command... : start it if its file is there, wait for its port
  local name=$1 caption=$2 port=$3; shift 3
  [ -f "${2}" ] || return 0
  if (echo > /dev/tcp/127.0.0.1/$port) 2>/dev/null; then
    echo "stubs: port $port is taken already (an earlier run not stopped?)" >&2; return 1
  fi
  run "$name" "$@"
  wait_port "$port" && echo "$caption"
}

wait_port() {
  for _ in $(seq 50); do (echo > /dev/tcp/127.0.0.1/$1) 2>/dev/null && return 0; sleep 0.1; done
  echo "stubs: nothing answers on port $1 (see $state/*.log)" >&2; return 1
}

start() {
  mkdir -p "$state"
  machine_guid
  # One line each; a stand-in whose file is not there yet is passed over.
  up vendor "licence server and update feed  http://127.0.0.1:$VENDOR_PORT" $VENDOR_PORT $PY "$here/vendor.py" $VENDOR_PORT || return 1
  up ocr "OCR relay                       http://127.0.0.1:$OCR_PORT" $OCR_PORT $PY "$here/ocr.py" $OCR_PORT || return 1
  up portal "GST portal                      http://127.0.0.1:$PORTAL_PORT" $PORTAL_PORT $PY "$here/portal.py" $PORTAL_PORT || return 1
  up whatsapp "WhatsApp Cloud API              http://127.0.0.1:$WHATSAPP_PORT" $WHATSAPP_PORT $PY "$here/whatsapp.py" $WHATSAPP_PORT "$state/whatsapp" || return 1
  up smtp "SMTP                            127.0.0.1:$SMTP_PORT" $SMTP_PORT $PY "$here/smtp.py" $SMTP_PORT "$state/mail" || return 1
  up imap "IMAP                            127.0.0.1:$IMAP_PORT" $IMAP_PORT bash "$here/imap.sh" $IMAP_PORT "$state/imap" || return 1
}

stop() {
  for f in "$state"/*.pid; do
    [ -f "$f" ] || continue
    kill "$(cat "$f")" 2>/dev/null
    rm -f "$f"
  done
}

case "${1:-}" in
  start) start ;;
  stop) stop ;;
  *) echo "usage: $0 start|stop" >&2; exit 2 ;;
esac
