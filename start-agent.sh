#!/usr/bin/env bash
# Starts the agent (002) with what it needs here: CUPS with the cups-pdf printer as default, the hosts line for
# localhost.booking-agent.example, a self-signed certificate pair for the https port 14973, the booking server
# stand-in (stubs/Servers) on 127.0.0.1:$SERVER_PORT, and then the agent itself. Ctrl+C stops the agent through
# Runner.Stop, then the server stand-in. Run as root (it edits /etc/hosts and adds the printer).
set -euo pipefail
ROOT="$(cd "$(dirname "$0")" && pwd)"
SERVER_PORT="${SERVER_PORT:-14980}"

dotnet build -v q -nologo "$ROOT/src/Veltelix.Booking.AgentService/Veltelix.Booking.AgentService.csproj"
dotnet build -v q -nologo "$ROOT/stubs/Servers/Veltelix.Stubs.Servers.csproj"

# CUPS and its PDF printer (PDFs land under ~/PDF).
cups_up() { lpstat -r 2>/dev/null | grep -q 'scheduler is running'; }
if ! cups_up; then
  /usr/sbin/cupsd
  for _ in $(seq 50); do cups_up && break; sleep 0.2; done
fi
lpstat -p PDF >/dev/null 2>&1 || lpadmin -p PDF -v cups-pdf:/ -E -P /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd
lpadmin -d PDF

grep -q 'localhost\.booking-agent\.example' /etc/hosts || echo '127.0.0.1 localhost.booking-agent.example' >> /etc/hosts

# Mono's HttpListener takes the https port's certificate from ~/.config/.mono/httplistener/<port>.cer and .pvk.
CERTS="$HOME/.config/.mono/httplistener"
if [ ! -f "$CERTS/14973.cer" ]; then
  mkdir -p "$CERTS"
  tmp=$(mktemp -d)
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost.booking-agent.example \
    -keyout "$tmp/key.pem" -out "$tmp/cert.pem" 2>/dev/null
  openssl x509 -in "$tmp/cert.pem" -outform DER -out "$CERTS/14973.cer"
  openssl rsa -in "$tmp/key.pem" -outform PVK -pvk-none -out "$CERTS/14973.pvk" 2>/dev/null
  rm -rf "$tmp"
fi

SERVER_DIR="$ROOT/stubs/Servers/bin/Debug/net48"
(cd "$SERVER_DIR" && exec mono Veltelix.Stubs.Servers.exe "$SERVER_PORT") &
server=$!
trap 'kill $server 2>/dev/null || true' EXIT

cd "$ROOT/src/Veltelix.Booking.AgentService/bin/Debug/net48"
MONO_REGISTRY_PATH="$ROOT/stubs/registry" mono Veltelix.Booking.AgentService.exe with-http "with-server-127.0.0.1:$SERVER_PORT"
