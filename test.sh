#!/usr/bin/env bash
# Builds the launcher and runs its self-test and both previews under Xvfb.
set -u
cd "$(dirname "$0")"
dotnet build || exit 1
out=bin/Debug/net48
passed=0 failed=0
rm -f "$out/self-test.txt"
if xvfb-run -a mono "$out/ZenleDor.exe" --self-test; then
    cat "$out/self-test.txt"
    passed=$((passed + $(grep -c '^PASS ' "$out/self-test.txt")))
else
    echo "FAIL self-test"; failed=$((failed + 1))
fi
for preview in render-preview render-download-preview; do
    rm -f "$out/$preview.png"
    if xvfb-run -a mono "$out/ZenleDor.exe" "--$preview" "$out/$preview.png" &&
        file "$out/$preview.png" | grep -q 'PNG image data, 980 x 540'; then
        echo "PASS $preview"; passed=$((passed + 1))
    else
        echo "FAIL $preview"; failed=$((failed + 1))
    fi
done
echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
