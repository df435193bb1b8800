# Stand-in environment, sourced by the launcher stubs/iedigest and by tests/run: a fresh copy of the
# sample registry content (stubs/registry) for each run, removed when the run ends, and the
# stand-ins of stubs/ found first.
STUBS=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
IEDIGEST_RUN=$(mktemp -d)
trap 'rm -rf "$IEDIGEST_RUN"' EXIT
mkdir -p "$IEDIGEST_RUN/home/.mono/registry"
cp -r "$STUBS/registry/CurrentUser" "$IEDIGEST_RUN/home/.mono/registry/"
cp -r "$STUBS/registry/LocalMachine" "$STUBS/registry/ClassesRoot" "$IEDIGEST_RUN/"
export HOME="$IEDIGEST_RUN/home" MONO_REGISTRY_PATH="$IEDIGEST_RUN" TMPDIR="$IEDIGEST_RUN"
export PATH="$STUBS:$PATH"
mkdir -p "$STUBS/lib"
for lib in kernel32 psapi version; do
	[ "$STUBS/lib/lib$lib.so" -nt "$STUBS/winapi.c" ] || gcc -shared -fPIC -O2 -Wall -o "$STUBS/lib/lib$lib.so" "$STUBS/winapi.c" || exit 1
done
export LD_LIBRARY_PATH="$STUBS/lib${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
