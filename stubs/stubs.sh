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

wait_port() {
  for _ in $(seq 50); do (echo > /dev/tcp/127.0.0.1/$1) 2>/dev/null && return 0; sleep 0.1; done
  echo "stubs: nothing answers on port $1 (see $state/*.log)" >&2; return 1
}

start() {
  mkdir -p "$state"
  machine_guid
  # One line each; a stand-in whose file is not there yet is passed over.
  run vendor $PY "$here/vendor.py" $VENDOR_PORT && wait_port $VENDOR_PORT &&
    echo "licence server and update feed  http://127.0.0.1:$VENDOR_PORT"
  [ -f "$here/ocr.py" ] && run ocr $PY "$here/ocr.py" $OCR_PORT && wait_port $OCR_PORT &&
    echo "OCR relay                       http://127.0.0.1:$OCR_PORT"
  [ -f "$here/portal.py" ] && run portal $PY "$here/portal.py" $PORTAL_PORT && wait_port $PORTAL_PORT &&
    echo "GST portal                      http://127.0.0.1:$PORTAL_PORT"
  [ -f "$here/whatsapp.py" ] && run whatsapp $PY "$here/whatsapp.py" $WHATSAPP_PORT "$state/whatsapp" && wait_port $WHATSAPP_PORT &&
    echo "WhatsApp Cloud API              http://127.0.0.1:$WHATSAPP_PORT"
  [ -f "$here/smtp.py" ] && run smtp $PY "$here/smtp.py" $SMTP_PORT "$state/mail" && wait_port $SMTP_PORT &&
    echo "SMTP                            127.0.0.1:$SMTP_PORT"
  [ -f "$here/imap.sh" ] && run imap bash "$here/imap.sh" $IMAP_PORT "$state/imap" && wait_port $IMAP_PORT &&
    echo "IMAP                            127.0.0.1:$IMAP_PORT"
  return 0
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
