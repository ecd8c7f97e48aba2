#!/usr/bin/env python3
"""Stand-in for the Baidu, Quark and 123 cloud share services (the real ones can't be reached here).

A small standard-library HTTP server for the program's ApiHost setting: each request arrives as
/<service host>/<path>, e.g. /pan.baidu.com/share/list?... It answers only the endpoints that
BaiduApi, QuarkApi and Pan123Api call, from real folders on disk:

  --shares DIR   every folder DIR/KEY or DIR/KEY@CODE is a share with that key (and code), reachable as
                 https://pan.baidu.com/s/1KEY, https://pan.quark.cn/s/KEY, https://www.123pan.com/s/KEY
  --rate KB      optional: limits each download connection to KB kilobytes a second

Accounts are a plain sign-in stand-in: any non-empty BDUSS / __puus cookie or 123 token is accepted, and
the account name is taken from it. Baidu and Quark keep each account's saved copies in memory, so that
transfer/save, download links and delete do real work; each change prints "copies SERVICE N", the number
of copies that account now holds. Files are served with Range support.
Run: python3 stubs/netdisk.py --port 8765 --shares DIR
"""
import argparse, hashlib, json, os, re, threading, time, uuid
from http.cookies import SimpleCookie
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, quote, urlsplit

ARGS = None
LOCK = threading.Lock()
IDS, PATHS = {}, {}     # (key, rel) <-> numeric id
LINKS = {}              # download token -> (absolute file path, account or None)
BAIDU = {}              # BDUSS -> {saved path: absolute file path}
QUARK = {}              # __puus -> {saved fid: absolute file path}
TASKS = {}              # quark task id -> list of saved fids
RANDSK = {}             # baidu randsk -> share key


def shares():
    out = {}
    for name in os.listdir(ARGS.shares):
        if os.path.isdir(os.path.join(ARGS.shares, name)):
            key, _, code = name.partition('@')
            out[key] = (os.path.join(ARGS.shares, name), code)
    return out


def node_id(key, rel):
    with LOCK:
        if (key, rel) not in IDS:
            IDS[(key, rel)] = len(IDS) + 1001
            PATHS[IDS[(key, rel)]] = (key, rel)
        return IDS[(key, rel)]


def children(key, rel):
    root = shares()[key][0]
    folder = os.path.realpath(os.path.join(root, rel))
    if not (folder + os.sep).startswith(os.path.realpath(root) + os.sep) and folder != os.path.realpath(root):
        raise KeyError(rel)
    items = []
    for name in sorted(os.listdir(folder), key=lambda n: (not os.path.isdir(os.path.join(folder, n)), n)):
        full = os.path.join(folder, name)
        r = (rel + '/' + name).lstrip('/')
        items.append({'name': name, 'rel': r, 'dir': os.path.isdir(full), 'full': full,
                      'size': 0 if os.path.isdir(full) else os.path.getsize(full), 'id': node_id(key, r)})
    return items


def cookie(handler, name):
    c = SimpleCookie()
    try:
        c.load(handler.headers.get('Cookie', ''))
    except Exception:
        return ''
    return c[name].value if name in c else ''


def report(service, saved):
    # one line a change, so that a caller can see what an account still holds
    print('copies %s %d' % (service, len(saved)), flush=True)


def new_link(path, account):
    token = uuid.uuid4().hex
    with LOCK:
        LINKS[token] = (path, account)
    return token


class Handler(BaseHTTPRequestHandler):
    def log_message(self, *a):
        pass

    def reply(self, obj, status=200):
        data = json.dumps(obj, ensure_ascii=False).encode()
        self.send_response(status)
        self.send_header('Content-Type', 'application/json; charset=utf-8')
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        raw = self.rfile.read(int(self.headers.get('Content-Length') or 0)).decode()
        if raw.startswith('{'):
            return json.loads(raw)
        return {k: v[0] for k, v in parse_qs(raw).items()}

    def send_file(self, path):
        size = os.path.getsize(path)
        start, end = 0, size - 1
        m = re.match(r'bytes=(\d*)-(\d*)$', self.headers.get('Range', ''))
        if m:
            start = int(m.group(1) or 0)
            end = min(int(m.group(2)), size - 1) if m.group(2) else size - 1
            if start >= size:
                self.send_response(416)
                self.send_header('Content-Range', 'bytes */%d' % size)
                self.send_header('Content-Length', '0')
                self.end_headers()
                return
        self.send_response(206 if m else 200)
        self.send_header('Content-Type', 'application/octet-stream')
        self.send_header('Content-Length', str(end - start + 1))
        self.send_header('Accept-Ranges', 'bytes')
        if m:
            self.send_header('Content-Range', 'bytes %d-%d/%d' % (start, end, size))
        self.end_headers()
        with open(path, 'rb') as f:
            f.seek(start)
            left = end - start + 1
            while left > 0:
                chunk = f.read(min(65536, left))
                if not chunk:
                    break
                try:
                    self.wfile.write(chunk)
                except OSError:
                    return
                left -= len(chunk)
                if ARGS.rate:
                    time.sleep(len(chunk) / 1024.0 / ARGS.rate)

    def do_GET(self):
        self.route('GET')

    def do_POST(self):
        self.route('POST')

    def route(self, method):
        parts = urlsplit(self.path)
        host, _, path = parts.path.lstrip('/').partition('/')
        q = {k: v[0] for k, v in parse_qs(parts.query).items()}
        form = self.body() if method == 'POST' else {}
        try:
            if host == 'pan.baidu.com':
                return self.baidu('/' + path, q, form)
            if host == 'drive-h.quark.cn' or host == 'pan.quark.cn':
                return self.quark('/' + path, q, form)
            if host == 'www.123pan.com':
                return self.pan123('/' + path, q, form)
            if path.startswith('file/'):
                return self.download(host, path[5:])
        except KeyError:
            return self.reply({'errno': 2, 'code': 404, 'message': '文件不存在', 'err_msg': '文件不存在'}, 404)
        self.send_error(404)

    # ---------------- Baidu ----------------
    def baidu(self, path, q, form):
        bduss = cookie(self, 'BDUSS')
        if path == '/api/loginStatus':
            if not bduss:
                return self.reply({'errno': -6, 'err_msg': '用户未登录'})
            return self.reply({'errno': 0, 'login_info': {'username': 'baidu_' + bduss[:6], 'bdstoken': hashlib.md5(bduss.encode()).hexdigest()}})
        if path == '/share/verify':
            key = q.get('surl', '')
            if key not in shares():
                return self.reply({'errno': -12, 'err_msg': '分享不存在或已失效'})
            if form.get('pwd') != shares()[key][1]:
                return self.reply({'errno': -9, 'err_msg': '提取码错误'})
            randsk = quote(uuid.uuid4().hex)
            RANDSK[randsk] = key
            return self.reply({'errno': 0, 'randsk': randsk})
        if path == '/share/list':
            key = q.get('shorturl', '')
            if key not in shares():
                return self.reply({'errno': -12, 'err_msg': '分享不存在或已失效'})
            if shares()[key][1] and RANDSK.get(cookie(self, 'BDCLND')) != key:
                return self.reply({'errno': -9, 'err_msg': '请输入提取码'})
            page, num = int(q.get('page', 1)), int(q.get('num', 100))
            items = children(key, '' if q.get('root') == '1' else q.get('dir', '/').lstrip('/'))
            out = [{'fs_id': i['id'], 'server_filename': i['name'], 'path': '/' + i['rel'], 'size': i['size'],
                    'isdir': 1 if i['dir'] else 0} for i in items[(page - 1) * num:page * num]]
            reply = {'errno': 0, 'list': out}
            if q.get('root') == '1':
                reply.update({'share_id': node_id(key, ''), 'uk': 1, 'title': '/' + items[0]['name'] if items else key})
            return self.reply(reply)
        if not bduss:
            return self.reply({'errno': -6, 'err_msg': '用户未登录'})
        if q.get('bdstoken') and q['bdstoken'] != hashlib.md5(bduss.encode()).hexdigest():
            return self.reply({'errno': -6, 'err_msg': '身份验证失败'})
        saved = BAIDU.setdefault(bduss, {})
        if path == '/share/transfer':
            moved = []
            for fs_id in json.loads(form['fsidlist']):
                key, rel = PATHS[int(fs_id)]
                full = os.path.join(shares()[key][0], rel)
                name, n = os.path.basename(rel), 1
                stem, ext = os.path.splitext(name)
                while form['path'] + '/' + name in saved:
                    name, n = '%s(%d)%s' % (stem, n, ext), n + 1
                saved[form['path'] + '/' + name] = full
                moved.append({'from': '/' + rel, 'to': form['path'] + '/' + name, 'from_fs_id': fs_id})
            report('baidu', saved)
            return self.reply({'errno': 0, 'extra': {'list': moved}})
        if path == '/api/filemetas':
            info = [{'path': p, 'dlink': 'https://d.pcs.baidu.com/file/' + new_link(saved[p], bduss)}
                    for p in json.loads(q['target'])]
            return self.reply({'errno': 0, 'info': info})
        if path == '/api/filemanager' and q.get('opera') == 'delete':
            for p in json.loads(form['filelist']):
                del saved[p]
            report('baidu', saved)
            return self.reply({'errno': 0, 'info': []})
        raise KeyError(path)

    # ---------------- Quark ----------------
    def quark(self, path, q, form):
        puus = cookie(self, '__puus')
        if path == '/account/info':
            if not puus:
                return self.reply({'success': False, 'code': 'AUTH_ERROR', 'msg': '未登录'})
            return self.reply({'success': True, 'data': {'nickname': 'quark_' + puus[:6]}})
        path = path[len('/1/clouddrive'):]
        if path == '/share/sharepage/token':
            key = form.get('pwd_id', '')
            if key not in shares():
                return self.reply({'status': 404, 'code': 41006, 'message': '分享不存在'}, 404)
            if form.get('passcode', '') != shares()[key][1]:
                return self.reply({'status': 400, 'code': 41008, 'message': '提取码错误'}, 400)
            return self.reply({'status': 200, 'code': 0, 'message': 'ok',
                               'data': {'stoken': 'st' + hashlib.md5(key.encode()).hexdigest(), 'title': key}})
        if path == '/share/sharepage/detail':
            key = q.get('pwd_id', '')
            if key not in shares() or q.get('stoken') != 'st' + hashlib.md5(key.encode()).hexdigest():
                return self.reply({'status': 400, 'code': 41004, 'message': '分享 token 无效'}, 400)
            rel = '' if q.get('pdir_fid', '0') == '0' else PATHS[int(q['pdir_fid'], 16)][1]
            items = children(key, rel)
            page, size = int(q.get('_page', 1)), int(q.get('_size', 50))
            out = [{'fid': '%032x' % i['id'], 'file_name': i['name'], 'size': i['size'], 'dir': i['dir'],
                    'file_type': 0 if i['dir'] else 1, 'share_fid_token': 'tk%d' % i['id']}
                   for i in items[(page - 1) * size:page * size]]
            return self.reply({'status': 200, 'code': 0, 'data': {'list': out},
                               'metadata': {'_total': len(items), '_page': page, '_size': size, '_count': len(out)}})
        if not puus:
            return self.reply({'status': 401, 'code': 31001, 'message': '用户未登录'}, 401)
        saved = QUARK.setdefault(puus, {})
        if path == '/share/sharepage/save':
            fids = []
            for fid, token in zip(form['fid_list'], form['fid_token_list']):
                if token != 'tk%d' % int(fid, 16):
                    return self.reply({'status': 400, 'code': 41013, 'message': '文件 token 无效'}, 400)
                key, rel = PATHS[int(fid, 16)]
                new = uuid.uuid4().hex
                saved[new] = os.path.join(shares()[key][0], rel)
                fids.append(new)
            report('quark', saved)
            task = uuid.uuid4().hex
            TASKS[task] = fids
            return self.reply({'status': 200, 'code': 0, 'data': {'task_id': task}})
        if path == '/task':
            return self.reply({'status': 200, 'code': 0, 'data': {'status': 2, 'save_as': {'save_as_top_fids': TASKS[q['task_id']]}}})
        if path == '/file/download':
            return self.reply({'status': 200, 'code': 0, 'data': [
                {'fid': f, 'download_url': 'https://video-h.pds.quark.cn/file/' + new_link(saved[f], puus)} for f in form['fids']]})
        if path == '/file/delete':
            for f in form['filelist']:
                del saved[f]
            report('quark', saved)
            return self.reply({'status': 200, 'code': 0, 'data': {'task_id': uuid.uuid4().hex}})
        raise KeyError(path)

    # ---------------- 123 ----------------
    def pan123(self, path, q, form):
        auth = self.headers.get('Authorization', '')
        token = auth[7:] if auth.startswith('Bearer ') else ''
        if path == '/b/api/share/get':
            key = q.get('shareKey', '')
            if key not in shares():
                return self.reply({'code': 5103, 'message': '分享不存在或已失效'})
            if q.get('SharePwd', '') != shares()[key][1]:
                return self.reply({'code': 5103, 'message': '分享提取码错误'})
            parent = int(q.get('ParentFileId', 0))
            items = children(key, '' if parent == 0 else PATHS[parent][1])
            page = int(q.get('Page', 1))
            out = [{'FileId': i['id'], 'FileName': i['name'], 'Type': 1 if i['dir'] else 0, 'Size': i['size'],
                    'Etag': hashlib.md5(i['rel'].encode()).hexdigest(), 'S3KeyFlag': '%s-0' % key}
                   for i in items[(page - 1) * 100:page * 100]]
            return self.reply({'code': 0, 'message': 'ok', 'data': {'InfoList': out, 'Len': len(out),
                               'Next': str(page + 1) if page * 100 < len(items) else '-1'}})
        if not token:
            return self.reply({'code': 401, 'message': 'token is expired'}, 401)
        if path == '/b/api/user/info':
            return self.reply({'code': 0, 'data': {'Nickname': 'u123_' + token[:6]}})
        if path == '/b/api/share/download/info':
            key, rel = PATHS[int(form['FileID'])]
            if key != form.get('ShareKey') or form.get('Etag') != hashlib.md5(rel.encode()).hexdigest():
                return self.reply({'code': 400, 'message': '文件信息不符'})
            link = new_link(os.path.join(shares()[key][0], rel), None)
            return self.reply({'code': 0, 'data': {'DownloadURL': 'https://download.123pan.cn/file/' + link + '?redirect=1'}})
        raise KeyError(path)

    # ---------------- downloads ----------------
    def download(self, host, token):
        with LOCK:
            entry = LINKS.get(token)
        if entry is None:
            return self.send_error(404)
        full, account = entry
        # Baidu's and Quark's links are for the account that saved the copy: its cookie must come along
        if account is not None and account not in (cookie(self, 'BDUSS'), cookie(self, '__puus')):
            return self.reply({'errno': 31045, 'code': 31045, 'message': '没有访问权限'}, 403)
        if host == 'download.123pan.cn':
            return self.reply({'code': 0, 'data': {'redirect_url': 'https://dl.123pan.cn/file/' + token}})
        if host == 'd.pcs.baidu.com':
            self.send_response(302)
            self.send_header('Location', '/allall01.baidupcs.com/file/' + token)
            self.send_header('Content-Length', '0')
            self.end_headers()
            return
        self.send_file(full)


def main():
    global ARGS
    p = argparse.ArgumentParser()
    p.add_argument('--port', type=int, default=8765)
    p.add_argument('--shares', required=True)
    p.add_argument('--rate', type=float, default=0)
    ARGS = p.parse_args()
    server = ThreadingHTTPServer(('127.0.0.1', ARGS.port), Handler)
    server.daemon_threads = True
    print('netdisk stand-in on http://127.0.0.1:%d' % ARGS.port, flush=True)
    server.serve_forever()


if __name__ == '__main__':
    main()
