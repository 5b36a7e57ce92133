#!/usr/bin/env bash
# Запуск примера: замена сервера SailPlay на https://localhost:5443 и пример хоста iiko Front с плагином.
# Действия кассира читаются из стандартного ввода (help — список).
set -euo pipefail
cd "$(dirname "$0")/../.."
dotnet build stubs/SailPlay.Server -v q -nologo >/dev/null
dotnet build examples/Host -v q -nologo >/dev/null
# Сертификат общий с тестами: Mono хранит доверенные сертификаты по имени субъекта (localhost), второй заменил бы первый.
cert="${TMPDIR:-/tmp}/sailplay-server/cert.pem"
work="${TMPDIR:-/tmp}/sailplay-example"
mkdir -p "$work" "$(dirname "$cert")"
dotnet stubs/SailPlay.Server/bin/Debug/net10.0/SailPlay.Server.dll --port 5443 --cert "$cert" >"$work/server.log" 2>&1 &
server=$!
trap 'kill $server 2>/dev/null' EXIT
for _ in $(seq 100); do [ -f "$cert" ] && (exec 3<>/dev/tcp/127.0.0.1/5443) 2>/dev/null && break; sleep 0.2; done
# cert-sync, заменяя доверенный сертификат с тем же субъектом другим, оставляет хранилище пустым: второй вызов добавляет.
cert-sync --user "$cert" >/dev/null && cert-sync --user "$cert" >/dev/null
mono examples/Host/bin/Debug/net48/Host.exe https://localhost:5443 "$work/configs"
