#!/bin/bash
# Runs the launcher's three jobs and its error path against a layout with the stand-ins in stubs/.
# Usage, from the project's root: bash tests/run.sh
dir=$(mktemp -d)
log="/usr/share/BradeRio Corp/PCSpeaker/pcspeaker.log"
pidfile="/usr/share/BradeRio Corp/PCSpeaker/pcspeaker.pid"
pass=0
fail=0

# Prints the ids of running processes whose command line names this layout's server script. The
# brackets keep grep from finding its own command line.
server_pids() {
    grep -las "$dir/app/server/index.j[s]" /proc/[0-9]*/cmdline | cut -d/ -f3
}

# Ends every server that this run started, then removes the layout.
cleanup() {
    for pid in $(server_pids); do kill "$pid"; done
    rm -rf "$dir"
}
trap cleanup EXIT

# Waits up to 20 s until the command given succeeds.
wait_until() {
    for i in $(seq 100); do "$@" && return 0; sleep 0.2; done
    return 1
}

# Marks where the log ends now, so that new_log prints only what a case added.
mark_log() {
    start=$(stat -c %s "$log" 2>/dev/null || echo 0)
}
new_log() {
    tail -c "+$((start + 1))" "$log" 2> /dev/null
}
new_log_has() {
    new_log | grep -q "$1"
}
stopped_last() {
    [ "$(new_log | tail -n 1 | cut -d' ' -f3-)" = 'Server stopped.' ]
}

# Counts a case as passed when the status given is 0.
result() {
    if [ "$2" -eq 0 ]; then pass=$((pass + 1)); echo "PASS $1"; else fail=$((fail + 1)); echo "FAIL $1"; fi
}

bash stubs/layout.sh "$dir" > /dev/null || { echo "0 passed, 1 failed"; exit 1; }
cd "$dir"

# No flag: the server's line, then the browser's, and the server runs on after the launcher returns.
test_no_flag() {
    timeout 20 dotnet Program.dll > out.txt 2>&1 || return 1
    local server browser pids
    server=$(grep -n '^Server listening on localhost:38080$' out.txt | cut -d: -f1)
    browser=$(grep -n '^Browser opened: https://localhost:38080/dashboard$' out.txt | cut -d: -f1)
    pids=$(server_pids)
    for pid in $pids; do kill "$pid"; done
    [ -n "$server" ] && [ -n "$browser" ] && [ "$server" -lt "$browser" ] && [ -n "$pids" ]
}
test_no_flag; result "no flag starts the server, then opens the browser" $?

# --browser: the browser opens and no server is started.
test_browser() {
    timeout 20 dotnet Program.dll --browser > out.txt 2>&1 || return 1
    grep -qx 'Browser opened: https://localhost:38080/dashboard' out.txt && [ -z "$(server_pids)" ]
}
test_browser; result "--browser opens the browser only" $?

# --server: pid file and log while node runs; once node ends, the launcher exits and cleans up.
test_server() {
    mark_log
    timeout 20 dotnet Program.dll --server > out.txt 2>&1 &
    local launcher=$!
    wait_until new_log_has '] Server listening on localhost:38080$' || return 1
    local pid
    pid=$(cat "$pidfile")
    [ "$(server_pids)" = "$pid" ] || return 1
    new_log_has '] PCSpeaker Server Starting$' && new_log_has "] Server started (PID: $pid)$" || return 1
    kill "$pid"
    wait "$launcher" || return 1
    [ ! -e "$pidfile" ] && stopped_last
}
test_server; result "--server logs the server and cleans up after it" $?

# --server with node.exe or index.js missing: the error is logged and no server starts.
test_missing() {
    local file=$1 name=$2
    mv "$file" "$file.away"
    mark_log
    timeout 20 dotnet Program.dll --server > out.txt 2>&1
    mv "$file.away" "$file"
    new_log | grep -qF "] ERROR: $name not found at: $dir/$file" && ! new_log_has 'Server started'
}
test_missing nodejs/node.exe node.exe; result "--server logs a missing node.exe" $?
test_missing app/server/index.js index.js; result "--server logs a missing index.js" $?

# --server with a script that writes to stdout and stderr at once: every line reaches the log.
test_both_pipes() {
    local lines=5000
    mv app/server/index.js app/server/index.js.away
    echo "for (let i = 0; i < $lines; i++) { console.log('out ' + i); console.error('err ' + i); }" > app/server/index.js
    mark_log
    timeout 20 dotnet Program.dll --server > out.txt 2>&1
    mv app/server/index.js.away app/server/index.js
    [ "$(new_log | grep -c '] out [0-9]*$')" = "$lines" ] && [ "$(new_log | grep -c '] \[ERR\] err [0-9]*$')" = "$lines" ] && stopped_last
}
test_both_pipes; result "--server logs every line of stdout and stderr" $?

echo "$pass passed, $fail failed"
[ "$fail" -eq 0 ]
