#!/usr/bin/env bash
# Builds the installer with the studio inside: publishes the studio for win-x64 with its runtime,
# zips it, writes the manifest ApplicationInstaller verifies, publishes the setup as one file with
# both embedded, then checks that the setup carries them and that the manifest matches the zip.
# Usage: build/package-setup.sh [output folder, default artifacts]  (needs dotnet and python3)
set -euo pipefail
repo=$(cd "$(dirname "$0")/.." && pwd)
out=$(mkdir -p "${1:-$repo/artifacts}" && cd "${1:-$repo/artifacts}" && pwd)
version=$(sed -n 's:.*<Version>\(.*\)</Version>.*:\1:p' "$repo/001_MiriLixSetup/MiriLix.Setup.csproj")
studio=$out/studio payload=$out/setup-payload setup=$out/setup
rm -rf "$studio" "$payload" "$setup"
dotnet publish "$repo/003_MiriLixDesktopViews/MiriLix.Desktop.csproj" -c Release -r win-x64 --self-contained -p:Version="$version" -o "$studio"
python3 - "$studio" "$payload" "$version" <<'PY'
import hashlib, json, os, sys, zipfile
studio, payload, version = sys.argv[1:]
os.makedirs(payload)
files = sorted(os.path.relpath(os.path.join(d, n), studio).replace(os.sep, '/') for d, _, ns in os.walk(studio) for n in ns)
if 'MiriLixStudio.exe' not in files: sys.exit('MiriLixStudio.exe missing from the studio publish')
sha = lambda path: hashlib.sha256(open(path, 'rb').read()).hexdigest()
archive = os.path.join(payload, 'MiriLix.Payload.zip')
with zipfile.ZipFile(archive, 'w', zipfile.ZIP_DEFLATED) as z:
    for f in files: z.write(os.path.join(studio, f), f)
entries = [{'Path': f, 'Bytes': os.path.getsize(os.path.join(studio, f)), 'Sha256': sha(os.path.join(studio, f))} for f in files]
manifest = {'Version': version, 'Sha256': sha(archive), 'Bytes': os.path.getsize(archive), 'InstalledBytes': sum(e['Bytes'] for e in entries), 'Files': entries}
json.dump(manifest, open(os.path.join(payload, 'MiriLix.Payload.json'), 'w'), separators=(',', ':'))
PY
dotnet publish "$repo/001_MiriLixSetup/MiriLix.Setup.csproj" -c Release -p:PayloadDirectory="$payload/" -o "$setup"
python3 - "$setup/MiriLixSetup.exe" "$payload" <<'PY'
import hashlib, json, sys, zipfile
exe, payload = sys.argv[1:]
manifest, archive = open(payload + '/MiriLix.Payload.json', 'rb').read(), open(payload + '/MiriLix.Payload.zip', 'rb').read()
setup = open(exe, 'rb').read()
# A single-file bundle stores the setup assembly uncompressed, so both resources appear verbatim.
if manifest not in setup or archive not in setup: sys.exit('the setup does not carry the payload')
m = json.loads(manifest)
if (m['Bytes'], m['Sha256']) != (len(archive), hashlib.sha256(archive).hexdigest()): sys.exit('manifest does not match the zip')
with zipfile.ZipFile(payload + '/MiriLix.Payload.zip') as z:
    found = {i.filename: (i.file_size, hashlib.sha256(z.read(i)).hexdigest()) for i in z.infolist()}
if found != {f['Path']: (f['Bytes'], f['Sha256']) for f in m['Files']} or 'MiriLixStudio.exe' not in found or sum(s for s, _ in found.values()) != m['InstalledBytes']:
    sys.exit('manifest files do not match the zip')
print(f"{exe}: version {m['Version']}, {len(found)} files, {m['Bytes']} bytes payload")
PY
