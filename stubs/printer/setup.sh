#!/bin/bash
# Stand-in for the restaurant's ticket printers (kitchen/bar command printers, the table consultation printer):
# a CUPS queue that writes every job it gets as a PDF file (Debian's cups and printer-driver-cups-pdf), so that
# System.Drawing.Printing, which goes through CUPS under Mono, has a real printer to print to. The POS reaches it by
# name only: choose the queue in CONFIG (command printers PRINT0-PRINT3, consultation PRINT4); the text ticket that
# PosTextFilePrinter writes before printing stays the output to check, the PDF is what the printer got.
# Usage: setup.sh [queue name] [PDF folder]   (default: Zenvitor-PDF, /var/spool/zenvitor-printer)
# Starts the CUPS scheduler when it is not running; run as root (it installs the packages when they are missing).
set -euo pipefail
queue="${1:-Zenvitor-PDF}"
out="${2:-/var/spool/zenvitor-printer}"
ppd=/usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd

if [ ! -f "$ppd" ] || ! command -v cupsd >/dev/null; then
  DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends cups printer-driver-cups-pdf >/dev/null
fi
mkdir -p "$out" && chmod 1777 "$out"
# cups-pdf writes into one folder for every user (jobs from root included).
sed -i -e "s|^#\?Out .*|Out $out|" -e "s|^#\?AnonDirName .*|AnonDirName $out|" /etc/cups/cups-pdf.conf
running() { lpstat -r 2>/dev/null | grep -q "is running"; }
if ! running; then
  cupsd
  for _ in $(seq 50); do running && break; sleep 0.2; done
fi
lpadmin -p "$queue" -E -v cups-pdf:/ -P "$ppd" -D "Zenvitor POS stand-in printer (PDF)"
cupsenable "$queue" && cupsaccept "$queue"
echo "Printer stand-in ready: CUPS queue $queue, PDFs in $out"
