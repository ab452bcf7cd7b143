#!/bin/sh
# Stand-in of the host program xsp4: rebuilds Debian's xsp4 (mono-xsp4 4.2) for Mono 6.8, which it doesn't start
# with (mono/mono#18500: xsp4 4.2 references Mono.Security.Protocol.Tls.*, which Mono 6 removed). The five type
# references are pointed at XspTlsStub.dll and the strong name is dropped. HTTP only, no --https.
# Needs only mono-complete (mcs, Mono.Cecil 0.11 in the GAC) and mono-xsp4. Writes everything to bin/ beside this
# script; run bin/xsp4 as /usr/bin/xsp4 from a site's folder: bin/xsp4 --port PORT --address 127.0.0.1 --nonstop
set -e
cd "$(dirname "$(readlink -f "$0")")"
mkdir -p bin
cd bin
CECIL=/usr/lib/mono/gac/Mono.Cecil/0.11.0.0__0738eb9f132ed756/Mono.Cecil.dll
mcs -nologo -target:library -out:XspTlsStub.dll ../XspTlsStub.cs
mcs -nologo -out:PatchXsp.exe -r:$CECIL ../PatchXsp.cs
mono PatchXsp.exe /usr/lib/mono/4.5/xsp4.exe xsp4.exe
cat > xsp4.exe.config <<'CFG'
<?xml version="1.0"?>
<configuration>
  <runtime>
    <!-- keep xsp alive when Mono's WCF fault writer throws on a pool thread -->
    <legacyUnhandledExceptionPolicy enabled="true" />
  </runtime>
</configuration>
CFG
cat > xsp4 <<'SH'
#!/bin/sh
# drop-in for /usr/bin/xsp4 using the patched copy next to this script
D=$(dirname "$(readlink -f "$0")")
MONO_PATH="$D${MONO_PATH:+:$MONO_PATH}" exec /usr/bin/mono $MONO_OPTIONS "$D/xsp4.exe" "$@"
SH
chmod +x xsp4
echo "ok: $(pwd)/xsp4"
