#!/usr/bin/env bash
# Starts GST Guard on this machine against the stand-ins: builds it, starts stubs/stubs.sh, points
# settings.json's LicenceServerUrl and OcrRelayUrl and the portal and WhatsApp settings at them, runs
# the program on $DISPLAY (or under xvfb-run when there is none), and stops the stand-ins at exit.
# The data folder is $GSTGUARD_DATA_DIR (default ~/.gstguard).
set -eu
here=$(cd "$(dirname "$0")" && pwd)
root=$(dirname "$here")
export GSTGUARD_DATA_DIR=${GSTGUARD_DATA_DIR:-$HOME/.gstguard}
export GSTGUARD_PORTAL_URL=http://127.0.0.1:47103 GSTGUARD_WHATSAPP_URL=http://127.0.0.1:47104
dotnet build "$root/001_EvrariaGstGuardAppForms/App.csproj" -v q -nologo
bash "$here/stubs.sh" start
trap 'bash "$here/stubs.sh" stop' EXIT
mkdir -p "$GSTGUARD_DATA_DIR"
python3 - "$GSTGUARD_DATA_DIR/settings.json" <<'PY'
import json, os, sys
path = sys.argv[1]
s = json.load(open(path)) if os.path.exists(path) else {}
s.update(LicenceServerUrl="http://127.0.0.1:47101", OcrRelayUrl="http://127.0.0.1:47102")
json.dump(s, open(path, "w"), indent=2)
PY
exe="$root/001_EvrariaGstGuardAppForms/bin/Debug/net48/GstGuard.exe"
if [ -n "${DISPLAY:-}" ]; then mono "$exe"; else xvfb-run -a mono "$exe"; fi
