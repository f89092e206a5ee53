#!/usr/bin/env bash
# Builds the whole Evriza suite into bin/ and runs the xunit tests under Mono and Xvfb.
# On a clean Debian machine (as root, or with sudo) it first installs what is missing.
set -euo pipefail
cd "$(dirname "$0")"

pakketten=(mono-devel libgdiplus xvfb xauth ghostscript fonts-liberation2 fonts-dejavu-core qpdf poppler-utils softhsm2 opensc openssl xdotool tesseract-ocr cups printer-driver-cups-pdf xdg-utils mupdf)
ontbreekt=()
for p in "${pakketten[@]}"; do dpkg -s "$p" >/dev/null 2>&1 || ontbreekt+=("$p"); done
if [ ${#ontbreekt[@]} -gt 0 ]; then
  als_root=""; [ "$(id -u)" = 0 ] || als_root=sudo
  $als_root apt-get update
  DEBIAN_FRONTEND=noninteractive $als_root apt-get install -y --no-install-recommends "${ontbreekt[@]}"
fi

# The printer the PDF editor's print test prints to: CUPS with cups-pdf, which writes each job as a PDF in /var/spool/cups-pdf/evriza.
als_root=""; [ "$(id -u)" = 0 ] || als_root=sudo
lpstat -r 2>/dev/null | grep -q "is running" || $als_root cupsd
if ! lpstat -p Evriza-PDF >/dev/null 2>&1; then
  printf 'Out /var/spool/cups-pdf/evriza\nAnonDirName /var/spool/cups-pdf/evriza\n' | $als_root tee /etc/cups/cups-pdf-evriza.conf >/dev/null
  $als_root lpadmin -p Evriza-PDF -E -v cups-pdf:/evriza -m lsb/usr/cups-pdf/CUPS-PDF_noopt.ppd
fi

dotnet build Evriza.sln -c Release -nologo

pakketmap=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: *//')
runner="$pakketmap/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
# The tests get a HOME and TMPDIR of their own: a clean HKCU (Mono keeps it under ~/.mono/registry), LocalAppData and temp.
testhome=$(mktemp -d)
trap 'rm -rf "$testhome"' EXIT
HOME="$testhome" TMPDIR="$testhome" PATH="$PWD/bin/path:$PATH" xvfb-run -a mono "$runner" bin/Evriza.Tests.dll -noshadow "$@"
