#!/bin/sh
# Stand-in for the station's printers: starts CUPS with two queues that discard what they print.
grep -q '^FileDevice Yes' /etc/cups/cups-files.conf || echo 'FileDevice Yes' >>/etc/cups/cups-files.conf
pgrep -x cupsd >/dev/null || cupsd
until lpstat -r >/dev/null 2>&1; do sleep 0.2; done
for q in Label_Zebra Office_A4; do lpadmin -p $q -E -v file:///dev/null; done
