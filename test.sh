#!/usr/bin/env bash
# Installs what a new machine lacks, builds every project (the WPF program included) and runs all tests.
set -euo pipefail
cd "$(dirname "$0")"

if ! command -v socat >/dev/null || ! command -v gcc >/dev/null; then
    apt-get update
    apt-get install -y socat gcc
fi

# The modem-line preload library lets UART open a socat pty as a serial port.
mkdir -p stubs/modemlines/bin
gcc -shared -fPIC -O2 -Wall -o stubs/modemlines/bin/libmodemlines.so stubs/modemlines/modemlines.c -ldl

dotnet build G708.sln
LD_PRELOAD="$PWD/stubs/modemlines/bin/libmodemlines.so" dotnet test tests/Tests.csproj --no-build "$@"
