#!/usr/bin/env python3
"""Stand-in for the head-office (HQ) server's HQSService.svc, another program of the suite that can't be had here.

Usage: hqserver.py PORT DATA_FOLDER
DATA_FOLDER holds settings.json (the hods_ setting rows HQ holds for its outlets) and <process id>.json for each
data-sync process (its rows, each with a timestampvalue). Every answer is [{"data": ..., "exception": ...}]."""
import json, os, sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote

lock = threading.Lock()


def read(name):
    path = os.path.join(sys.argv[2], name)
    if not os.path.exists(path):
        return None
    with open(path, encoding='utf-8') as data:
        return json.load(data)


class Handler(BaseHTTPRequestHandler):
    def answer(self, data='', exception=''):
        body = json.dumps([{'data': data, 'exception': exception}]).encode('utf-8')
        self.send_response(200)
        self.send_header('Content-Type', 'application/json; charset=utf-8')
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def route(self):
        parts = [unquote(part) for part in self.path.split('?')[0].split('/')]
        if 'HQSService.svc' not in parts:
            return '', []
        at = parts.index('HQSService.svc')
        return parts[at + 1], parts[at + 2:]

    def do_GET(self):
        method, args = self.route()
        if method == 'OutletDataSyncGet':  # process id / last timestamp / max count
            rows = read(args[0] + '.json')
            if rows is None:
                return self.answer(exception='Data sync process %s not found in HQ server.' % args[0])
            rows = sorted((r for r in rows if r['timestampvalue'] > int(args[1])), key=lambda r: r['timestampvalue'])
            return self.answer(json.dumps(rows[:int(args[2])]))
        if method == 'OutletDataSyncSetting':  # HQ CRM id / outlet CRM id / database version / company id
            rows = [r for r in read('settings.json') or [] if str(r['hods_crm_customer_id']) == args[0]]
            if not rows:
                return self.answer(exception='No outlet datasync setting for CRM id %s in HQ server.' % args[0])
            return self.answer(json.dumps(rows))
        self.answer(exception='Unknown HQ service method %s.' % method)

    def do_POST(self):
        method, args = self.route()
        body = self.rfile.read(int(self.headers['Content-Length'])).decode('utf-8')
        if method != 'OutletDataSyncPost':
            return self.answer(exception='Unknown HQ service method %s.' % method)
        data = json.loads(body, strict=False)['Data']  # the outlet swaps the array's [ ] for ( )
        rows = json.loads('[' + data[1:-1] + ']' if data.startswith('(') else data, strict=False)
        with lock:
            rows = (read(args[0] + '.json') or []) + rows
            with open(os.path.join(sys.argv[2], args[0] + '.json'), 'w', encoding='utf-8') as stored:
                json.dump(rows, stored, indent=1)
        self.answer('success')


if __name__ == '__main__':
    server = ThreadingHTTPServer(('127.0.0.1', int(sys.argv[1])), Handler)
    print('HQ server stand-in listening on 127.0.0.1:%s, data %s' % (sys.argv[1], sys.argv[2]), flush=True)
    server.serve_forever()
