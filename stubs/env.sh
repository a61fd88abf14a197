# Sourced by test.sh and the start commands (README): builds the stand-ins for the Windows DLLs
# (native/winstubs.c) and makes the Mono runtime config that maps them, both into stubs/out/,
# then sets the environment that Mono needs to run the project.
stubs_dir=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
if [ ! -f "$stubs_dir/out/mono.config" ] || [ "$stubs_dir/native/winstubs.c" -nt "$stubs_dir/out/libwinstubs.so" ]; then
  mkdir -p "$stubs_dir/out"
  gcc -shared -fPIC -O2 -o "$stubs_dir/out/libwinstubs.so" "$stubs_dir/native/winstubs.c"
  lib="$stubs_dir/out/libwinstubs.so"
  sed "s#</configuration>#\t<dllmap dll=\"i:setupapi.dll\" target=\"$lib\"/>\n\t<dllmap dll=\"i:kernel32.dll\">\n\t\t<dllentry dll=\"$lib\" name=\"MoveFileExW\" target=\"MoveFileExW\"/>\n\t</dllmap>\n\t<runtime><legacyUnhandledExceptionPolicy enabled=\"1\"/></runtime>\n</configuration>#" /etc/mono/config > "$stubs_dir/out/mono.config"
fi
export MONO_CONFIG="$stubs_dir/out/mono.config"
export MONO_IOMAP=all
