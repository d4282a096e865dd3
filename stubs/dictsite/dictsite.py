#!/usr/bin/env python3
# Stand-in for the dictionary web sites (the rosstat.gov.ru opendata pages of ОКТМО and ОКВЭД,
# nalogypro.ru's КБК file), which cannot be reached here. Serves www/ on localhost: a page per
# dictionary with its newest file's link and date, and the files. Usage: dictsite.py [port]
import functools, http.server, os, sys

port = int(sys.argv[1]) if len(sys.argv) > 1 else 5780
www = os.path.join(os.path.dirname(os.path.abspath(__file__)), "www")
http.server.SimpleHTTPRequestHandler.extensions_map[".html"] = "text/html; charset=utf-8"
handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=www)
http.server.ThreadingHTTPServer(("127.0.0.1", port), handler).serve_forever()
