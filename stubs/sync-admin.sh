#!/usr/bin/env bash
# Stand-in for "CalneLia Exchange Sync Admin", which can't be had here: it writes the mail into
# EWSSender.xml, runs EWSSender against the Exchange stand-in on App.config's EWSUrl, and reads
# 1 (sent) or 0 back from EWSSenderLog.txt.
# Usage: stubs/sync-admin.sh TO FROM SUBJECT BODY ATTACHMENT
set -euo pipefail
if [ $# -ne 5 ]; then
    echo "usage: $0 TO FROM SUBJECT BODY ATTACHMENT" >&2
    exit 2
fi
attachment=$(realpath -m "$5")
cd "$(dirname "$0")/.."

exe=EWSSender/bin/Debug/net48/EWSSender.exe
server=stubs/ExchangeServer/bin/Debug/net48/ExchangeServer.exe
if [ ! -f "$exe" ] || [ ! -f "$server" ]; then
    dotnet build EWSSender/EWSSender.csproj
    dotnet build stubs/ExchangeServer/ExchangeServer.csproj
fi

xml() {
    printf '%s' "$1" | sed -e 's/&/\&amp;/g' -e 's/</\&lt;/g' -e 's/>/\&gt;/g'
}

# Mono's application-data folder; the rest of the program's path, backslashes included, is a file name
appdata=${XDG_CONFIG_HOME:-$HOME/.config}
files="$appdata\\CalneLia Exchange Sync Admin\\"
mkdir -p "$appdata/CalneLia Exchange Sync Admin"
rm -f "${files}EWSSenderLog.txt"
# XmlDocument.Load reads the path as a URI, whose backslashes are separators: the same file there too
printf '<?xml version="1.0" encoding="utf-8"?>\n<EWSSender>\n  <to>%s</to>\n  <from>%s</from>\n  <subject>%s</subject>\n  <body>%s</body>\n  <attachment>%s</attachment>\n</EWSSender>\n' \
    "$(xml "$1")" "$(xml "$2")" "$(xml "$3")" "$(xml "$4")" "$(xml "$attachment")" \
    | tee "${files}EWSSender.xml" > "$appdata/CalneLia Exchange Sync Admin/EWSSender.xml"

url=$(sed -n 's/.*key="EWSUrl" value="\([^"]*\)".*/\1/p' "$exe.config")
prefix=$(printf '%s' "$url" | sed -E 's#^(https?://[^/]+/).*#\1#')
output=$(mktemp)
mono "$server" "$prefix" > "$output" 2>&1 &
pid=$!
trap 'kill $pid 2>/dev/null; rm -f "$output"' EXIT
for _ in $(seq 100); do
    grep -q "listening" "$output" && break
    if ! kill -0 $pid 2>/dev/null; then
        cat "$output"
        exit 1
    fi
    sleep 0.1
done

mono "$exe"

result=$(cat "${files}EWSSenderLog.txt")
echo "EWSSenderLog.txt: $result"
echo "Exchange stand-in printed:"
cat "$output"
[ "$result" = "1" ]
