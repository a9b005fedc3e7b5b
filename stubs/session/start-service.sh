#!/bin/sh
# Stand-in for the Windows desktop session and service control manager: starts Xvfb, idle "explorer" and "winlogon"
# processes, and the service under mono-service, run by a copy of the Mono runtime named as the runner expects its parent.
# Usage: stubs/session/start-service.sh [service arguments, e.g. -testMode]   (Ctrl-C or SIGTERM stops all of it)
[ -n "$DISPLAY" ] || exec xvfb-run -a "$0" "$@"
set -e
BIN=$(cd "$(dirname "$0")/../../bin" && pwd)
RUN=$(mktemp -d "${TMPDIR:-/tmp}/renrilio-session.XXXXXX")
# Mono names another process after its executable file, so each process runs from a copy of that name.
cp /bin/sleep "$RUN/explorer"
cp /bin/sleep "$RUN/winlogon"
cp "$(readlink -f /usr/bin/mono)" "$RUN/alravia.pixtools.web.webcaptureservice"
"$RUN/explorer" infinity & EXPLORER=$!
"$RUN/winlogon" infinity & WINLOGON=$!
# The service runs in its own process group, so that stopping takes the runner and hosts it started with it.
setsid "$RUN/alravia.pixtools.web.webcaptureservice" /usr/lib/mono/4.5/mono-service.exe -d:"$BIN" -l:"$RUN/service.lock" \
   "$BIN/Renrilio.Torravo.WebCaptureService.exe" "$@" & SERVICE=$!
# Under Mono the service's stop path cannot finish (RequestAdditionalTime throws), so the group is killed.
trap 'kill -KILL -$SERVICE $EXPLORER $WINLOGON 2>/dev/null; rm -rf "$RUN"' EXIT
trap 'exit 0' INT TERM HUP
wait $SERVICE
