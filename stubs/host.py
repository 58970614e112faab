# Stand-in for the release host releases.launcher.example, which can't be reached here: a static HTTPS file server.
# The launcher reaches it through http_proxy: it answers CONNECT with 200, wraps the connection in TLS and serves
# the GETs that follow from the folder given. Usage: host.py FOLDER CERT KEY; prints its port, logs requests to stderr.
import functools, http.server, ssl, sys

class Handler(http.server.SimpleHTTPRequestHandler):
    def do_CONNECT(self):
        self.send_response(200)
        self.end_headers()
        self.request = self.server.tls.wrap_socket(self.request, server_side=True)
        self.setup()
        self.close_connection = False

server = http.server.ThreadingHTTPServer(("127.0.0.1", 0), functools.partial(Handler, directory=sys.argv[1]))
server.tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
server.tls.load_cert_chain(sys.argv[2], sys.argv[3])
print(server.server_address[1], flush=True)
server.serve_forever()
