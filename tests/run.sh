#!/usr/bin/env bash
# Installs and starts what the tests need, then builds and runs all tests:
# Xvfb for the program's windows, and CUPS with a raw test queue whose device is a file,
# which stands in for a printer. Run as root on Debian; each step is skipped when done.
set -euo pipefail
cd "$(dirname "$0")/.."

QUEUE=PrintNdPdf417Test
QUEUE_FILE=/var/tmp/PrintNdPdf417Test.prn

need=()
command -v Xvfb >/dev/null || need+=(xvfb)
command -v cupsd >/dev/null || need+=(cups-daemon)
command -v lp >/dev/null || need+=(cups-client)
[ -e /usr/lib/cups/filter/gziptoany ] || need+=(cups-core-drivers)
if [ ${#need[@]} -gt 0 ]; then
    apt-get update -q
    DEBIAN_FRONTEND=noninteractive apt-get install -y -q "${need[@]}"
fi

scheduler_running() { lpstat -r 2>/dev/null | grep -q 'scheduler is running'; }
# A cupsd that is stopping holds its sockets until it is gone.
cupsd_gone() { for _ in $(seq 50); do pgrep -x cupsd >/dev/null || break; sleep 0.2; done; }

# A file device is refused unless cupsd allows it.
if ! grep -q '^FileDevice Yes' /etc/cups/cups-files.conf; then
    echo 'FileDevice Yes' >> /etc/cups/cups-files.conf
    pkill -x cupsd || true
    cupsd_gone
fi
if ! scheduler_running; then
    cupsd_gone
    cupsd
    for _ in $(seq 50); do scheduler_running && break; sleep 0.2; done
fi
lpstat -v "$QUEUE" >/dev/null 2>&1 || lpadmin -p "$QUEUE" -E -v "file://$QUEUE_FILE" -m raw

if [ -z "${DISPLAY:-}" ]; then
    export DISPLAY=:97
    if ! pgrep -f "Xvfb $DISPLAY" >/dev/null; then
        Xvfb "$DISPLAY" -screen 0 1280x1024x24 >/dev/null 2>&1 &
        sleep 1
    fi
fi

dotnet test tests/PrintNdPdf417App.Tests
