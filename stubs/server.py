# Stand-in for the launcher download server (https://launcher.game-host.example/): not that server.
# A static HTTPS file server over one folder, on the address it is given, port 443, with the
# stand-ins' certificate for launcher.game-host.example.
import functools, http.server, ssl, sys

address, folder, cert, key = sys.argv[1:]
handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=folder)
server = http.server.ThreadingHTTPServer((address, 443), handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
