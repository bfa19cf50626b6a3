#!/usr/bin/env bash
# The message broker of LogProcessor.exe's log queues: Debian's rabbitmq-server on 127.0.0.1 (Mono's System.Messaging
# reaches it through its RabbitMQ provider: MONO_MESSAGING_PROVIDER=rabbitmq, queues named <host:port>\private$\<name>).
#   bash server/rabbitmq.sh start [port] [folder]   # default 5673 and /tmp/calledor-rabbitmq; returns once it listens
#   bash server/rabbitmq.sh stop [folder]           # stops it by its process id, and the Erlang port mapper (epmd)
#                                                   # that it started, if one did not run before
set -euo pipefail
cmd="${1:-start}"
# Stops the process of a pid file and waits (up to 20 s) until it has exited.
stop_pidfile() {
  if [ -f "$1" ]; then
    pid=$(cat "$1"); kill "$pid" 2>/dev/null || true
    for _ in $(seq 1 100); do kill -0 "$pid" 2>/dev/null || break; sleep 0.2; done
    rm -f "$1"
  fi
}
if [ "$cmd" = stop ]; then
  dir="${2:-/tmp/calledor-rabbitmq}"
  stop_pidfile "$dir/pid"
  stop_pidfile "$dir/epmd.pid"
  exit 0
fi
port="${2:-5673}"; dir="${3:-/tmp/calledor-rabbitmq}"
rm -rf "$dir"; mkdir -p "$dir/mnesia"; chmod -R 777 "$dir"   # the server runs as the rabbitmq user
epmd_before=$(pidof epmd || true)
dist=$(( port > 40000 ? port - 10000 : port + 20000 ))   # Erlang distribution port
RABBITMQ_NODE_IP_ADDRESS=127.0.0.1 RABBITMQ_NODE_PORT=$port RABBITMQ_DIST_PORT=$dist RABBITMQ_NODENAME=calledor$port@localhost \
RABBITMQ_MNESIA_BASE=$dir/mnesia RABBITMQ_LOGS=- RABBITMQ_PID_FILE=$dir/pid RABBITMQ_FEATURE_FLAGS_FILE=$dir/feature_flags \
RABBITMQ_ENABLED_PLUGINS_FILE=$dir/enabled_plugins setsid rabbitmq-server > "$dir/rabbitmq.log" 2>&1 < /dev/null &
for _ in $(seq 1 300); do
  if (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; then
    [ -n "$epmd_before" ] || pidof epmd > "$dir/epmd.pid" || true
    echo "rabbitmq on 127.0.0.1:$port"; exit 0
  fi
  sleep 0.2
done
echo "rabbitmq did not start (see $dir/rabbitmq.log)" >&2
exit 1
