#!/bin/bash
# Setup for VanzariPrint under Mono (as root, idempotent): installs from Debian what the program
# and the tests need, builds and maps the host stand-ins of this folder.
set -e
cd "$(dirname "$0")"
PACHETE="mono-complete libgdiplus xvfb xauth fonts-liberation gcc cups cups-client cups-bsd x11-utils"
if ! dpkg -s $PACHETE >/dev/null 2>&1; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $PACHETE >/dev/null
fi

# kernel32 and user32: small C libraries, mapped for the assembly VanzariPrint only (the installed
# copy is the exe alone, so the map lives in Mono's per-assembly config, not beside the exe).
LIB=/usr/local/lib/vanzariprint
mkdir -p "$LIB" /etc/mono/assemblies/VanzariPrint
cc -shared -fPIC -O2 -o "$LIB/libkernel32.so" kernel32.c
cc -shared -fPIC -O2 -o "$LIB/libuser32.so" user32.c -lgdiplus
cat > /etc/mono/assemblies/VanzariPrint/VanzariPrint.config <<CFG
<configuration>
  <dllmap dll="kernel32.dll" target="$LIB/libkernel32.so"/>
  <dllmap dll="user32.dll" target="$LIB/libuser32.so"/>
</configuration>
CFG
# schtasks.exe and notepad.exe, started from PATH (Environment.SystemDirectory is empty under Mono).
install -m 0755 schtasks.exe notepad.exe /usr/local/bin/

# printer: a CUPS backend writing each job into /var/spool/vanzari-print/<queue>, two raw queues
# using it (Imprimanta-1 the default), and cupsd, which no service starts on a new machine.
install -m 0700 imprimanta-dosar /usr/lib/cups/backend/dosar
# asks the scheduler, not pgrep: a cupsd killed a moment ago still stands in the process table
raspunde() { lpstat -r 2>/dev/null | grep -q "scheduler is running"; }
raspunde || cupsd
for i in $(seq 50); do raspunde && break; sleep 0.1; done
for q in Imprimanta-1 Imprimanta-2; do
    lpstat -p $q >/dev/null 2>&1 || lpadmin -p $q -E -v dosar:/var/spool/vanzari-print/$q -m raw 2>/dev/null
done
lpadmin -d Imprimanta-1
echo "setup: gata"
