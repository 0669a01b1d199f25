#!/bin/sh
# The printer stand-in: real CUPS from Debian's packages (cups, printer-driver-cups-pdf) with the
# cups-pdf virtual printer "PDF" as the default printer. Started without systemd; run as root.
# Each job comes out as a PDF in ~/PDF of the user who printed (as root: /root/PDF).
set -e
mkdir -p /run/cups
pgrep -x cupsd >/dev/null || /usr/sbin/cupsd
for i in 1 2 3 4 5 6 7 8 9 10; do lpstat -r | grep -q "is running" && break; sleep 1; done
lpadmin -p PDF -v cups-pdf:/ -m lsb/usr/cups-pdf/CUPS-PDF_opt.ppd -E
lpadmin -d PDF
