#!/usr/bin/env bash
# El entorno en que corren todos los programas y pruebas, con los stand-ins de stubs/ en lugar de lo que
# aqui no existe: arranca el servidor simulado (stubs/ServidorSimulado, que hace las veces del sitio de
# certificados, del OCSP y de los servidores TSA) si nada escucha ya en su puerto, exporta MONO_IOMAP=all,
# http_proxy/https_proxy hacia el, SIMULADO_DATOS, PATH con stubs/bin (explorer.exe) y EXPLORADOR_LOG, corre el comando
# (bajo xvfb-run -a si no hay DISPLAY), detiene el servidor que arranco y sale con el codigo del comando.
# No compila nada: antes, dotnet build Security.slnx.
# Uso: stubs/entorno.sh <comando> [args...]   (desde cualquier carpeta)
# Variables: PUERTO_SIMULADO (8089), SIMULADO_DATOS (stubs/ServidorSimulado/datos; la PKI se genera ahi).
set -u
[ $# -gt 0 ] || { echo "Uso: $0 <comando> [args...]" >&2; exit 2; }
STUBS="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
PUERTO="${PUERTO_SIMULADO:-8089}"
DATOS="${SIMULADO_DATOS:-$STUBS/ServidorSimulado/datos}"
mkdir -p "$DATOS" && DATOS="$(cd "$DATOS" && pwd)"
SERVIDOR="$STUBS/ServidorSimulado/bin/Debug/ServidorSimulado.exe"

escucha() { (exec 3<>"/dev/tcp/127.0.0.1/$PUERTO") 2>/dev/null; }

PID=""
if ! escucha; then
    [ -f "$SERVIDOR" ] || { echo "entorno.sh: falta $SERVIDOR (dotnet build Security.slnx)" >&2; exit 1; }
    mono "$SERVIDOR" "$PUERTO" "$DATOS" >>"$DATOS/servidor.log" 2>&1 &
    PID=$!
    trap '[ -n "$PID" ] && kill "$PID" 2>/dev/null; wait "$PID" 2>/dev/null' EXIT
    trap 'exit 130' INT; trap 'exit 143' TERM
    for _ in $(seq 600); do
        escucha && break
        kill -0 "$PID" 2>/dev/null || { echo "entorno.sh: el servidor simulado no arranco (ver $DATOS/servidor.log)" >&2; exit 1; }
        sleep 0.2
    done
    escucha || { echo "entorno.sh: el servidor simulado no responde en el puerto $PUERTO" >&2; exit 1; }
fi

export MONO_IOMAP=all SIMULADO_DATOS="$DATOS" PATH="$STUBS/bin:$PATH" EXPLORADOR_LOG="${EXPLORADOR_LOG:-$DATOS/explorador.log}"
export http_proxy="http://127.0.0.1:$PUERTO" https_proxy="http://127.0.0.1:$PUERTO"
export HTTP_PROXY="$http_proxy" HTTPS_PROXY="$https_proxy" no_proxy="" NO_PROXY=""

if [ -z "${DISPLAY:-}" ]; then xvfb-run -a "$@"; else "$@"; fi
exit $?
