#!/bin/bash
# Builds and runs the application: the stand-in server (stubs/Server) on localhost:5001,
# fastcgi-mono-server4 on 127.0.0.1:9000 and nginx on localhost:8080 in front of it.
#   host/app.sh start   builds and starts the three, and waits for the home page.
#   host/app.sh stop    stops them by their process ids.
#   host/app.sh test    starts them, runs the tests under tests/, and stops them.
set -e
cd "$(dirname "$0")/.."
raiz=$PWD
estado=$raiz/obj/host

parar() {
    for nombre in nginx fastcgi server; do
        if [ -f "$estado/$nombre.pid" ]; then
            kill "$(cat "$estado/$nombre.pid")" 2>/dev/null || true
            rm -f "$estado/$nombre.pid"
        fi
    done
}

arrancar() {
    parar
    mkdir -p "$estado/tmp"
    dotnet build src -v q -nologo
    dotnet build stubs/Server -v q -nologo -o "$raiz/obj/server"
    dotnet "$raiz/obj/server/Server.dll" --urls http://localhost:5001 --contentRoot "$raiz/obj/server" \
        > "$estado/server.log" 2>&1 &
    echo $! > "$estado/server.pid"
    fastcgi-mono-server4 --applications=/:"$raiz/src" --socket=tcp:127.0.0.1:9000 \
        > "$estado/fastcgi.log" 2>&1 &
    echo $! > "$estado/fastcgi.pid"
    nginx -c "$raiz/host/nginx.conf" -p "$estado" -g "daemon off;" >> "$estado/error.log" 2>&1 &
    echo $! > "$estado/nginx.pid"
    # The first request compiles the views, which takes a while under Mono.
    for i in $(seq 120); do
        if curl -sf -o /dev/null http://localhost:8080/ && curl -s -o /dev/null http://localhost:5001/; then
            echo "http://localhost:8080/ is up"
            return 0
        fi
        sleep 1
    done
    echo "the application did not start; see $estado" >&2
    parar
    return 1
}

case "$1" in
    start) arrancar ;;
    stop) parar ;;
    test)
        arrancar
        trap parar EXIT
        dotnet test tests -nologo
        ;;
    *) echo "usage: host/app.sh start|stop|test" >&2; exit 2 ;;
esac
