#!/usr/bin/env python3
# Sustituto del servidor web de actualizaciones del fabricante (para pruebas).
# Uso: python3 update_server.py CARPETA PUERTO
# Sirve en 127.0.0.1:PUERTO los ficheros de CARPETA para cualquier host y ruta:
# el fichero servido es el último segmento de la URL pedida, así que vale tanto
# como proxy (http_proxy, "GET http://host/fichero") como de servidor directo.
# Cada línea de petición se registra en stderr; si el fichero no existe, 404.
import os
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import urlsplit, unquote

CARPETA = sys.argv[1]
PUERTO = int(sys.argv[2])


class Manejador(BaseHTTPRequestHandler):
    def do_GET(self):
        nombre = os.path.basename(unquote(urlsplit(self.path).path))
        ruta = os.path.join(CARPETA, nombre)
        if not nombre or not os.path.isfile(ruta):
            datos, estado = b"Not found\n", 404
        else:
            with open(ruta, "rb") as f:
                datos, estado = f.read(), 200
        self.send_response(estado)
        self.send_header("Content-Type", "application/octet-stream")
        self.send_header("Content-Length", str(len(datos)))
        self.end_headers()
        self.wfile.write(datos)

    def log_request(self, code="-", size="-"):
        sys.stderr.write("%s %s\n" % (self.requestline, code))
        sys.stderr.flush()


HTTPServer(("127.0.0.1", PUERTO), Manejador).serve_forever()
