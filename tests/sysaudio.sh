#!/usr/bin/env bash
# Runs the built sysaudio.exe against the audio engine's stand-in (stubs/libMmdevapi.so).
cd "$(dirname "$0")/.."
passed=0; failed=0; tmp=$(mktemp -d)
check() { if [ "$2" = "$3" ]; then echo "ok - $1"; passed=$((passed + 1)); else echo "FAIL - $1: got '$2', want '$3'"; failed=$((failed + 1)); fi; }

out=$(mono sysaudio.exe 12x 2>$tmp/err); rc=$?
check "a pid that is not a number gives the usage line and exit 2" "$rc|$out|$(cat $tmp/err)" "2||usage: sysaudio <pid>"

out=$(LD_LIBRARY_PATH= mono sysaudio.exe 1 2>&1 >/dev/null); rc=$?
check "a failure gives error: and exit 1" "$rc|${out%%:*}" "1|error"

# A plays 'a' for 0.1 s, then 'b' for 1.2 s; B plays 'c' for 4 s (each byte of a frame the same).
sleep 60 & A=$!
sleep 60 & B=$!
{ head -c 19200 /dev/zero | tr '\0' a; head -c 230400 /dev/zero | tr '\0' b; } > "$tmp/$A.pcm"
head -c 768000 /dev/zero | tr '\0' c > "$tmp/$B.pcm"

# Reads about 1.5 s of audio, then closes the pipe; prints the exit code, stderr and the values in order.
capture() {
    LD_LIBRARY_PATH=stubs SYSAUDIO_STREAMS=$tmp timeout 30 mono sysaudio.exe "$@" 2>$tmp/err |
        head -c 288000 | tr -s '\000abc' | tr '\000' 0 > $tmp/out
    echo "${PIPESTATUS[0]}|$(cat $tmp/err)|$(cat $tmp/out)"
}
check "include: only A's sound after the grace period, then silence" "$(capture $A include)" "0|ready|b0"
check "exclude: only B's sound" "$(capture $A)" "0|ready|c"

kill $A $B; rm -rf "$tmp"
echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
