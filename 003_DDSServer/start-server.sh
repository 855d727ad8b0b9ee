#!/bin/sh
# Starts the backup server from its build output with a registry, windir and data of its own under
# /var/lib/restoresure (the default policy's DataPath is \var\lib\restoresure\DATA), after the SMTP sink
# (127.0.0.1:2525, mails in /var/lib/restoresure/mail/new) and the portal stand-in (127.0.0.1:8181, uploads in
# /var/lib/restoresure/portal). It stops when a line is entered, standard input ends or it gets SIGTERM.
# Run it in a loopback-only network namespace: unshare -n sh -c 'ip link set lo up; 003_DDSServer/start-server.sh'
here=$(cd "$(dirname "$0")" && pwd)
home=/var/lib/restoresure
export MONO_IOMAP=all MONO_TRACE_LISTENER=Console.Out windir=$home/windir MONO_REGISTRY_PATH=$home/registry
mkdir -p "$windir" "$home/mail/new" "$home/mail/cur" "$home/mail/tmp" "$home/portal"
[ -f "$windir/DDSServerPolicy.xml" ] || cp "$here/DDSServerPolicy.xml" "$windir/"
sh "$here/setup-registry.sh"

/usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:2525 -c aiosmtpd.handlers.Mailbox "$home/mail" & smtp=$!
/usr/bin/python3 "$here/../stubs/PortalStandIn/portal_standin.py" 8181 "$home/portal" & portal=$!
sleep 1

exec 3<&0
mono "$here/bin/Debug/net48/DDSServer.exe" <&3 & server=$!
trap 'kill -TERM $server' TERM INT
wait $server
wait $server
kill $smtp $portal
