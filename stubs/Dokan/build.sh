#!/usr/bin/env bash
# Builds the Dokan stand-in (dokan2.c) into libdokan2.dll.so (the name .NET probes on Linux for
# DllImport("dokan2.dll")), in the folder given (default: build/).
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
out="${1:-$here/build}"
mkdir -p "$out"
if [ ! -f "$out/libdokan2.dll.so" ] || [ "$here/dokan2.c" -nt "$out/libdokan2.dll.so" ]; then
  gcc -shared -fPIC -O2 -Wall -fvisibility=hidden -o "$out/libdokan2.dll.so" "$here/dokan2.c" -lpthread
fi
