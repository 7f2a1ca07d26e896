# Stand-in for the forms site's /pip/ pages, on 127.0.0.1. Start: python3 stubs/forms_server.py PORT
import os, re, sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qsl, urlsplit

SITE = "/var/www/forms-server.example/"
SIGNERS = sys.path[0] + "/signers.txt"
handed, revisions = [], {}


class Pages(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        q = dict(parse_qsl(url.query))
        if url.path == "/pip/query.php":
            waiting = sorted(n for n in os.listdir(SITE + "uploads") if n.endswith(".pdf") and n not in handed)
            handed.extend(waiting[:1])
            answer = "%s, %d" % (waiting[0], len(handed)) if waiting else "NULL"
        elif url.path == "/pip/data-in.php":
            filed = [int(n[:-4]) for n in os.listdir(SITE + "SRR") if re.fullmatch(r"\d+\.pdf", n)]
            answer = q.get("srn") or str(max(filed, default=0) + 1)
        elif url.path == "/pip/type-check.php":
            with open(SIGNERS) as f:
                answer = "TRUE" if q["type"] + "," + q["name"] in f.read().splitlines() else "FALSE"
        elif url.path == "/pip/revi.php":
            revisions[q["srn"]] = q.get("rev", revisions.get(q["srn"], "0"))
            answer = revisions[q["srn"]]
        else:
            return self.send_error(404)
        self.send_response(200)
        self.end_headers()
        self.wfile.write(answer.encode())

    def log_message(self, *args):
        pass


for folder in ("uploads", "SRR"):
    os.makedirs(SITE + folder, exist_ok=True)
HTTPServer(("127.0.0.1", int(sys.argv[1])), Pages).serve_forever()
