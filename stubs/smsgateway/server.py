#!/usr/bin/env python3
"""Stand-in for the SMS gateway that SendSms posts to: an outside service that can't be had here.

An HTTP server on 127.0.0.1 that takes form posts with user, password, consoleid, from, to and
text. It refuses (401) any user, password or console ID other than the ones it was started with,
and appends each message it accepts, as "from<TAB>to<TAB>text", to the given file.

Usage: server.py PORT USER PASSWORD CONSOLEID FILE
"""
import http.server, sys, urllib.parse

PORT, USER, PASSWORD, CONSOLE, FILE = int(sys.argv[1]), sys.argv[2], sys.argv[3], sys.argv[4], sys.argv[5]


class Handler(http.server.BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get('Content-Length', 0))).decode('utf-8')
        form = {k: v[0] for k, v in urllib.parse.parse_qs(body, keep_blank_values=True).items()}
        if (form.get('user'), form.get('password'), form.get('consoleid')) != (USER, PASSWORD, CONSOLE):
            self.send_response(401)
        else:
            with open(FILE, 'a', encoding='utf-8') as out:
                out.write('%s\t%s\t%s\n' % (form.get('from', ''), form.get('to', ''), form.get('text', '')))
            self.send_response(200)
        self.send_header('Content-Length', '0')
        self.end_headers()


if __name__ == '__main__':
    http.server.ThreadingHTTPServer(('127.0.0.1', PORT), Handler).serve_forever()
