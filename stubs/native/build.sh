#!/bin/sh
# Builds the Linux stand-ins for Windows' user32.dll (MessageBoxW) and shell32.dll (SHChangeNotify)
# into stubs/native/lib/. For DllImport("user32.dll") .NET on Linux probes user32.dll.so first
# (then libuser32.dll.so, user32.dll, libuser32.dll), each also by bare name, so LD_LIBRARY_PATH
# reaches them: LD_LIBRARY_PATH=stubs/native/lib <launcher>
set -eu
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$here/lib"
for name in user32 shell32; do
    gcc -shared -fPIC -O2 -Wall -o "$here/lib/$name.dll.so" "$here/$name.c"
done
echo "built: $here/lib/user32.dll.so $here/lib/shell32.dll.so"
