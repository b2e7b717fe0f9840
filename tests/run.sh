#!/usr/bin/env bash
# End-to-end tests: the built bootstrap under Mono, each run inside stubs/run against the stand-ins
# (run stubs/setup and build first; see the README). One test a job of shared/JOBS.md.
set -u
cd "$(dirname "$0")/.."
export exe=$PWD/src/bin/Release/net48/StandaloneBootstrap.exe
out=$PWD/stubs/out
sha=$(sha256sum "$out/www/Launcher.jar" | cut -d' ' -f1)
passed=0 failed=0

# boot DIR: the install alone, with a report.
boot() { stubs/run mono "$exe" --prepare-only --report "$1/r.json" --data-dir "$1"; }

# windowed DIR [BEFORE [AFTER]]: the program with its window under Xvfb, BEFORE run before it starts
# and AFTER once it has, in the same namespace; each message box that shows is answered with Return
# until the program ends.
windowed() {
    stubs/run xvfb-run -a bash -c '
        eval "$2"
        mono "$exe" --data-dir "$1" --report "$1/r.json" & pid=$!
        eval "$3"
        while kill -0 $pid 2>/dev/null; do
            sleep 0.5
            for box in $(xdotool search --onlyvisible --name "Era Of Flame"); do xdotool windowfocus $box key Return; done
        done
        wait $pid' _ "$1" "${2:-}" "${3:-}"
}

# www: a copy of the stand-in server's files, served in place of them.
www() { rm -rf "$work/www"; cp -r "$out/www" "$work/www"; export STUB_WWW=$work/www; }

# fails DIR MESSAGE: exit 1 (as $code), the report holds MESSAGE, bootstrap-error.txt the stack.
fails() {
    [ "$code" = 1 ]
    grep -qF "{\"error\":\"$2\",\"errorLog\":\"$1/bootstrap-error.txt\"}" "$1/r.json"
    grep -qF "$2" "$1/bootstrap-error.txt"
    grep -q "at StandaloneBootstrap.Main" "$1/bootstrap-error.txt"
}

test_start() {
    JAVA_TOOL_OPTIONS=-Xbad _JAVA_OPTIONS=-Xbad windowed "$work/a"
    log=$work/a/launcher-startup.log
    grep -qxF "java -jar $work/a/launchers/$sha/Launcher.jar" <(sed 's/^\xef\xbb\xbf//' "$log")
    grep -qxF "JAVA_HOME=$work/a/runtimes/21.0.2+13/jdk-21.0.2+13-jre" "$log"
    grep -q '^JDK_JAVA_OPTIONS=-Djdk.net.unixdomain.tmpdir=' "$log"
    grep -qx 'JAVA_TOOL_OPTIONS=' "$log"
    grep -qx '_JAVA_OPTIONS=' "$log"
    grep -qxF 'login accessToken=[REDACTED] refreshToken: "[REDACTED]"' "$log"
    grep -qxF 'password=[REDACTED]' "$log"
    cmp "$exe" "$work/a/launchers/$sha/Launcher.exe"
    www; echo "exit 3" >> "$work/www/Launcher.jar"; stubs/setup manifest "$work/www"
    code=0; windowed "$work/b" || code=$?
    fails "$work/b" "Java exited with code 3. Details: $work/b/launcher-startup.log"
}

test_prepare_only() {
    boot "$work/a"
    grep -qF "{\"java\":\"$work/a/runtimes/21.0.2+13/jdk-21.0.2+13-jre/bin/javaw.exe\",\"launcherJar\":\"$work/a/launchers/$sha/Launcher.jar\",\"runtimeVersion\":\"21.0.2+13\",\"insecureLanFallback\":false,\"launcherSha256\":\"$sha\"}" "$work/a/r.json"
    [ "$(sha256sum < "$work/a/launchers/$sha/Launcher.jar" | cut -d' ' -f1)" = "$sha" ]
    [ ! -e "$work/a/launcher-startup.log" ]
    [ ! -e "$work/a/launchers/$sha/launcher-lan.hosts" ]
}

test_home_server() {
    STUB_LAN=1 boot "$work/a"
    grep -qF '"insecureLanFallback":true' "$work/a/r.json"
    grep -qx '127.0.0.2 launcher.game-host.example play.game-host.example' "$work/a/launchers/$sha/launcher-lan.hosts"
}

test_later_start() {
    boot "$work/a"
    echo changed >> "$work/a/launchers/$sha/Launcher.jar"
    www; rm "$work/www/java-21.0.2+13.zip"
    boot "$work/a"
    cmp "$out/www/Launcher.jar" "$work/a/launchers/$sha/Launcher.jar"
    echo "new build" >> "$work/www/Launcher.jar"; cp "$out/www/java-21.0.2+13.zip" "$work/www"
    stubs/setup manifest "$work/www"; rm "$work/www/java-21.0.2+13.zip"
    boot "$work/a"
    new=$(sha256sum "$work/www/Launcher.jar" | cut -d' ' -f1)
    cmp "$work/www/Launcher.jar" "$work/a/launchers/$new/Launcher.jar"
    cmp "$out/www/Launcher.jar" "$work/a/launchers/$sha/Launcher.jar"
}

test_cancel() {
    # The home server accepts the connection but never answers TLS, so the window waits on it.
    code=0
    windowed "$work/a" \
        'python3 -c "import socket, time; s = socket.socket(); s.bind((\"127.0.0.2\", 443)); s.listen(); time.sleep(60)" & sleep 0.5' \
        'python3 tests/close_window.py $(xdotool search --sync --onlyvisible --name "Era Of Flame" | head -1)' || code=$?
    fails "$work/a" "Download cancelled."
}

# refused NAME MESSAGE [DIR]: the install from the served copy fails with MESSAGE.
refused() { code=0; boot "${3:-$work/$1}" || code=$?; fails "${3:-$work/$1}" "$2"; }

test_failures() {
    www; echo " " >> "$work/www/bootstrap.json"
    refused signature "Invalid server manifest signature."
    www; sed -i 's/"schema":1/"schema":2/' "$work/www/bootstrap.json"; stubs/setup sign "$work/www/bootstrap.json"
    refused schema "Unsupported server manifest."
    www; sed -i 's#"launcherPath":"#"launcherPath":"../#' "$work/www/bootstrap.json"; stubs/setup sign "$work/www/bootstrap.json"
    refused path "Invalid download path."
    www; sed -i 's/"runtimeSha256":"[0-9a-f]*"/"runtimeSha256":"'"$sha"'"/' "$work/www/bootstrap.json"; stubs/setup sign "$work/www/bootstrap.json"
    refused checksum "Invalid download checksum: java-21.0.2+13.zip"
    [ ! -e "$work/checksum/runtimes/21.0.2+13" ]
    www; python3 -c 'import sys, zipfile; zipfile.ZipFile(sys.argv[1], "a").writestr("../escaped.txt", "x")' "$work/www/java-21.0.2+13.zip"
    stubs/setup manifest "$work/www"
    refused escape "Unsafe archive path."
    [ ! -e "$work/escape/runtimes/escaped.txt" ]
    [ ! -e "$work/escape/runtimes/21.0.2+13" ]
    www; python3 - "$work/www/java-21.0.2+13.zip" <<'PY'
import sys, zipfile
with zipfile.ZipFile(sys.argv[1]) as old, zipfile.ZipFile(sys.argv[1] + ".new", "w") as new:
    for entry in old.infolist():
        data = old.read(entry)
        new.writestr(entry, data.replace(b"javafx.controls", b"") if entry.filename.endswith("release") else data)
PY
    mv "$work/www/java-21.0.2+13.zip.new" "$work/www/java-21.0.2+13.zip"; stubs/setup manifest "$work/www"
    refused javafx "Java version or JavaFX modules do not match."
    unset STUB_WWW; mkdir -p "$work/partial/runtimes/21.0.2+13"
    refused partial "Incomplete Java installation. Remove this folder and retry: $work/partial/runtimes/21.0.2+13"
}

for test in test_start test_prepare_only test_home_server test_later_start test_cancel test_failures; do
    work=$(mktemp -d)
    # Not in a condition, which would turn set -e off inside the subshell.
    (set -eE; trap 'echo "  at line $LINENO: $BASH_COMMAND"' ERR; $test) > "$work.log" 2>&1
    if [ $? = 0 ]; then
        passed=$((passed + 1)); echo "ok $test"
    else
        failed=$((failed + 1)); echo "FAILED $test"; cat "$work.log"
    fi
    rm -rf "$work" "$work.log"
done
echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
