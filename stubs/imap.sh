#!/usr/bin/env bash
# Stand-in for the practice's IMAP mailbox (practice.json Mailbox), for runs and tests on this machine.
# Debian's dovecot-imapd in the foreground with its own config (stubs/imap.conf): 127.0.0.1, the port
# given, no TLS, plain login as office@practice.test / mailbox-password (stubs/imap.passwd), one
# maildir under the state folder. On first start the maildir is seeded, unread, with stubs/mail/*.eml.
# Usage: imap.sh PORT STATE_FOLDER
set -eu
here=$(cd "$(dirname "$0")" && pwd)
port=$1 state=$(mkdir -p "$2" && cd "$2" && pwd)
new=$state/home/Maildir/new
if [ ! -d "$new" ]; then
  mkdir -p "$new" "$state/home/Maildir/cur" "$state/home/Maildir/tmp"
  n=0
  for f in "$here"/mail/*.eml; do n=$((n + 1)); cp "$f" "$new/$(date +%s).seed$n.$(hostname)"; done
fi
cp "$here/imap.passwd" "$state/passwd"
# As root, dovecot's own unprivileged users run its helpers and the mail belongs to nobody (dovecot
# serves no mail as root); otherwise everything runs as this user.
login=$(id -un) internal=$(id -un) user=$(id -un) group=$(id -gn)
if [ "$(id -u)" = 0 ]; then
  login=dovenull internal=dovecot user=nobody group=nogroup
  chown -R $user:$group "$state/home"
fi
sed -e "s|@STATE@|$state|g" -e "s|@PORT@|$port|g" -e "s|@MAIL_USER@|$user|g" -e "s|@MAIL_GROUP@|$group|g" \
  -e "s|@LOGIN_USER@|$login|g" -e "s|@INTERNAL_USER@|$internal|g" \
  "$here/imap.conf" > "$state/dovecot.conf"
exec /usr/sbin/dovecot -F -c "$state/dovecot.conf"
