#!/usr/bin/env bash
# Builds the native stand-ins into stubs/lib: libadvapi32.so and libwinspool.drv.so.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$here/lib"
gcc -shared -fPIC -O2 -Wall -o "$here/lib/libadvapi32.so" "$here/advapi32.c"
gcc -shared -fPIC -O2 -Wall -o "$here/lib/libwinspool.drv.so" "$here/winspool.c"
