#!/usr/bin/env bash
# Starts PostgreSQL, builds and starts the program (under Xvfb where there is no display).
set -euo pipefail
cd "$(dirname "$0")"
./services.sh
# The program is written for a Russian desktop: dates, numbers and file names follow ru-RU.
# xdg-open's MIME lookup and xchm need the locale itself to read the Cyrillic file names.
locale -a | grep -qi '^ru_RU\.utf-\?8$' || {
    command -v locale-gen >/dev/null || { apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq locales >/dev/null; }
    sed -i 's/^# *ru_RU.UTF-8 UTF-8/ru_RU.UTF-8 UTF-8/' /etc/locale.gen
    grep -q '^ru_RU.UTF-8 UTF-8' /etc/locale.gen || echo 'ru_RU.UTF-8 UTF-8' >> /etc/locale.gen
    locale-gen >/dev/null
}
export LANG=ru_RU.UTF-8
dotnet build MO_Cross/MO_Cross.csproj -o build/app
# Справка (PK_MO.chm) and the two links to the PDFs of Инструкции/ open in the system's viewers.
command -v xdg-open >/dev/null && command -v xchm >/dev/null && command -v mupdf >/dev/null || { apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq xdg-utils xchm mupdf >/dev/null; }
cd build/app
if [ -z "${DISPLAY:-}" ]; then
    command -v xvfb-run >/dev/null || { apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq xvfb xauth >/dev/null; }
    exec xvfb-run -a ./MO_Cross
fi
exec ./MO_Cross
