# Stand-in for the app's HTTPS server: serves the folder given (the version file) on port 443,
# which is also the port ConnectivityService reaches to tell that the backend is up.
import http.server, ssl, sys, functools

folder, cert, key = sys.argv[1:4]
handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=folder)
server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
