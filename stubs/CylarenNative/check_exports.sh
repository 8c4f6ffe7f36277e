#!/bin/sh
# Stand-in for the CylarenNative library (not in the repo), written for this project: checks
# that the built library exports every DllImport EntryPoint of src/NativeLib.
# Usage: check_exports.sh path/to/libCylarenNative.so [path/to/src/NativeLib]
set -eu
lib=$1
src=${2:-$(dirname "$0")/../../src/NativeLib}
want=$(mktemp)
have=$(mktemp)
trap 'rm -f "$want" "$have"' EXIT
grep -ho 'EntryPoint="[^"]*"' "$src"/*.cs | sed 's/^EntryPoint="//; s/"$//' | sort -u > "$want"
nm -D --defined-only "$lib" | awk '{print $3}' | sort -u > "$have"
missing=$(comm -23 "$want" "$have")
if [ -n "$missing" ]; then
    echo "missing exports:"
    echo "$missing"
    exit 1
fi
echo "all $(wc -l < "$want") entry points exported"
