#!/usr/bin/env bash
# Builds the Linux stand-in of the macOS native library EvroBexMacosNative
# (EvroBexMacosNative.c) into <outdir>/libEvroBexMacosNative.so.
# Usage: stubs/native/build.sh [outdir]   (default outdir: stubs/native/bin)
set -euo pipefail
here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
out="${1:-$here/bin}"
mkdir -p "$out"
gcc -shared -fPIC -O2 -Wall -o "$out/libEvroBexMacosNative.so" "$here/EvroBexMacosNative.c" -lpthread
echo "$out/libEvroBexMacosNative.so"
