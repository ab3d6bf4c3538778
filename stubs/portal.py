# Stand-in for the chat portal, whose server can't be had here: serves the desktop manifest and a
# plain chat page on loopback. Usage: python3 stubs/portal.py PORT
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer


class Portal(BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path == '/api/desktop.php?action=manifest':
            url = 'http://%s/chat.html?desktop=1' % self.headers['Host']
            self.answer('application/json', '{"web_url":"%s"}' % url.replace('/', '\\/'))
        elif self.path.split('?')[0] == '/chat.html':
            self.answer('text/html', '<!DOCTYPE html><title>Void</title><h1>Void</h1><p>No messages yet.</p>')
        else:
            self.send_error(404)

    def answer(self, kind, text):
        self.send_response(200)
        self.send_header('Content-Type', kind)
        self.end_headers()
        self.wfile.write(text.encode())


HTTPServer(('localhost', int(sys.argv[1])), Portal).serve_forever()
