#!/usr/bin/env bash
# Запуск примера: замена сервера SailPlay на https://localhost:5443 и пример хоста iiko Front с плагином.
# Действия кассира читаются из стандартного ввода (help — список).
set -euo pipefail
cd "$(dirname "$0")/../.."
dotnet build stubs/SailPlay.Server -v q -nologo >/dev/null
dotnet build examples/Host -v q -nologo >/dev/null
work="${TMPDIR:-/tmp}/sailplay-example"
mkdir -p "$work"
dotnet stubs/SailPlay.Server/bin/Debug/net10.0/SailPlay.Server.dll --port 5443 --cert "$work/cert.pem" >"$work/server.log" 2>&1 &
server=$!
trap 'kill $server 2>/dev/null' EXIT
for _ in $(seq 100); do [ -f "$work/cert.pem" ] && (exec 3<>/dev/tcp/127.0.0.1/5443) 2>/dev/null && break; sleep 0.2; done
cert-sync --user "$work/cert.pem" >/dev/null
mono examples/Host/bin/Debug/net48/Host.exe https://localhost:5443 "$work/configs"
