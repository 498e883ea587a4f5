#!/bin/sh
# Stand-in for the station's printers: starts CUPS with two queues that discard what they print.
grep -q '^FileDevice Yes' /etc/cups/cups-files.conf ||
 { echo 'FileDevice Yes' >>/etc/cups/cups-files.conf; pkill -x cupsd; while pgrep -x cupsd >/dev/null; do sleep 0.2; done; }
pgrep -x cupsd >/dev/null || cupsd
until lpstat -r | grep -q 'is running'; do sleep 0.2; done
for q in Label_Zebra Office_A4; do lpadmin -p $q -E -v file:///dev/null; done
