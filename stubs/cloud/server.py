# Stand-in for the product's cloud (country lookup and install-stats collection), for local runs only.
# Usage: python3 server.py PORT STORE_DIR COUNTRY_JSON
import json, os, sys, urllib.parse
from email.parser import BytesParser
from http.server import BaseHTTPRequestHandler, HTTPServer

PORT, STORE, COUNTRY = int(sys.argv[1]), sys.argv[2], sys.argv[3]


class Handler(BaseHTTPRequestHandler):
    def answer(self, code, body):
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        if urllib.parse.urlsplit(self.path).path != "/api/getcountry":
            return self.answer(404, b'{"error":"not found"}')
        with open(COUNTRY, "rb") as f:
            self.answer(200, f.read())

    def do_POST(self):
        if urllib.parse.urlsplit(self.path).path != "/stats/installstats":
            return self.answer(404, b'{"error":"not found"}')
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        ctype = self.headers.get("Content-Type", "")
        n = len([f for f in os.listdir(STORE) if f.endswith(".json")]) + 1
        fields = {}
        if ctype.startswith("multipart/form-data"):
            msg = BytesParser().parsebytes(b"Content-Type: " + ctype.encode() + b"\r\n\r\n" + body)
            for part in msg.get_payload():
                name, filename = part.get_param("name", header="content-disposition"), part.get_filename()
                data = part.get_payload(decode=True) or b""
                if filename:
                    saved = "%d_%s" % (n, os.path.basename(filename))
                    with open(os.path.join(STORE, saved), "wb") as f:
                        f.write(data)
                    fields[name] = saved
                else:
                    fields[name] = data.decode("utf-8", "replace")
        else:
            fields = dict(urllib.parse.parse_qsl(body.decode("utf-8", "replace"), keep_blank_values=True))
        with open(os.path.join(STORE, "%d.json" % n), "w") as f:
            json.dump(fields, f, indent=1)
        self.answer(200, b'{"success":true}')


HTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
