#!/usr/bin/env bash
# Starts the stand-ins that TagTool needs: Debian's RabbitMQ broker (installed if missing) and the stub tag service.
set -e
cd "$(dirname "$0")/.."
if ! command -v rabbitmq-server >/dev/null; then
    apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q rabbitmq-server
fi
if ! rabbitmqctl -q status >/dev/null 2>&1; then
    setsid rabbitmq-server >/tmp/rabbitmq-server.log 2>&1 < /dev/null &
fi
for i in $(seq 60); do
    rabbitmqctl -q await_startup >/dev/null 2>&1 && break
    sleep 2
done
rabbitmqctl -q await_startup
if ! pgrep -f TagService.dll >/dev/null; then
    dotnet build -c Release -v q stubs/TagService
    setsid dotnet stubs/TagService/bin/Release/net10.0/TagService.dll >/tmp/tagservice.log 2>&1 < /dev/null &
    for i in $(seq 60); do
        grep -q "TagService ready" /tmp/tagservice.log && break
        sleep 1
    done
    grep "TagService ready" /tmp/tagservice.log
fi
