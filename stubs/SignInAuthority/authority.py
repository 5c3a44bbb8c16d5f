#!/usr/bin/env python3
# Stand-in for the MSAL sign-in authority (Hosts.AuthAuthority, a B2C-shaped https authority): authorize and token endpoints.
import base64, hashlib, hmac, html, json, os, secrets, ssl, sys, time, uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs, urlencode

STATE = os.environ.get('COLORI_STANDIN_DIR', '/tmp/colori-standins')
TENANT = str(uuid.uuid5(uuid.NAMESPACE_DNS, 'colori.tenant'))
CODES = {}  # one-time authorization codes -> what the token request must match


def b64(data):
	return base64.urlsafe_b64encode(data if isinstance(data, bytes) else json.dumps(data).encode()).rstrip(b'=').decode()


def shared_secret():
	path = os.path.join(STATE, 'secret')
	os.makedirs(STATE, exist_ok=True)
	try:
		with open(os.open(path, os.O_WRONLY | os.O_CREAT | os.O_EXCL, 0o600), 'w') as f:
			f.write(os.urandom(32).hex())
	except FileExistsError:
		pass
	return open(path).read().strip().encode()


def signed(claims):
	"""An HS256 JWT signed with the secret the server stand-in checks."""
	head = b64({'alg': 'HS256', 'typ': 'JWT'}) + '.' + b64(claims)
	return head + '.' + b64(hmac.new(shared_secret(), head.encode(), hashlib.sha256).digest())


def verified(token):
	try:
		head, body, sig = token.split('.')
		claims = json.loads(base64.urlsafe_b64decode(body + '=' * (-len(body) % 4)))
		return claims if hmac.compare_digest(signed(claims).split('.')[2], sig) and claims['exp'] > time.time() else None
	except Exception:
		return None


def person(login):
	"""A test user from a login name such as "test" or "ada.lovelace"."""
	login = login.split('@')[0].strip().lower() or 'test.user'
	return {'oid': str(uuid.uuid5(uuid.NAMESPACE_DNS, login + '.colori.user')), 'name': login.replace('.', ' ').replace('_', ' ').title(),
		'email': f'{login}@example.com', 'login': login}


class Handler(BaseHTTPRequestHandler):
	def send(self, status, body, kind='application/json'):
		body = (json.dumps(body) if kind == 'application/json' else body).encode()
		self.send_response(status)
		self.send_header('Content-Type', kind)
		self.send_header('Content-Length', str(len(body)))
		self.send_header('Cache-Control', 'no-store')
		self.end_headers()
		self.wfile.write(body)

	def authority(self):
		return 'https://' + self.headers.get('Host', 'localhost') + self.path.lower().split('oauth2/')[0]

	def do_GET(self):
		url = urlsplit(self.path)
		q = {k: v[0] for k, v in parse_qs(url.query).items()}
		if not url.path.lower().endswith('/oauth2/v2.0/authorize'):
			return self.send(404, {'error': 'not_found'})
		if q.get('response_type') != 'code' or not q.get('redirect_uri') or not q.get('client_id'):
			return self.send(400, {'error': 'invalid_request'})
		code = secrets.token_urlsafe(24)
		CODES[code] = dict(user=person(q.get('login_hint') or os.environ.get('COLORI_TEST_USER', 'test.user')), client_id=q['client_id'],
			redirect_uri=q['redirect_uri'], challenge=q.get('code_challenge'), nonce=q.get('nonce'), expires=time.time() + 300)
		reply = {'code': code, 'state': q.get('state', '')}
		if q.get('response_mode') == 'form_post':
			fields = ''.join(f'<input type="hidden" name="{k}" value="{html.escape(v)}">' for k, v in reply.items())
			return self.send(200, f'<!doctype html><html><body onload="document.forms[0].submit()"><form method="post" action="{html.escape(q["redirect_uri"])}">{fields}'
				'<noscript><button>Continue</button></noscript></form></body></html>', 'text/html')
		self.send_response(302)
		self.send_header('Location', q['redirect_uri'] + ('&' if '?' in q['redirect_uri'] else '?') + urlencode(reply))
		self.send_header('Content-Length', '0')
		self.end_headers()

	def do_POST(self):
		form = {k: v[0] for k, v in parse_qs(self.rfile.read(int(self.headers.get('Content-Length') or 0)).decode()).items()}
		if not self.path.lower().split('?')[0].endswith('/oauth2/v2.0/token'):
			return self.send(404, {'error': 'not_found'})
		nonce = None
		if form.get('grant_type') == 'authorization_code':
			grant = CODES.pop(form.get('code', ''), None)
			verifier = form.get('code_verifier', '')
			if not grant or grant['expires'] < time.time() or grant['client_id'] != form.get('client_id') or grant['redirect_uri'] != form.get('redirect_uri') \
				or grant['challenge'] and b64(hashlib.sha256(verifier.encode()).digest()) != grant['challenge']:
				return self.send(400, {'error': 'invalid_grant', 'error_description': 'The authorization code is invalid or expired.'})
			user, nonce = grant['user'], grant['nonce']
		elif form.get('grant_type') == 'refresh_token':
			claims = verified(form.get('refresh_token', ''))
			if not claims or claims.get('typ') != 'refresh' or claims['aud'] != form.get('client_id'):
				return self.send(400, {'error': 'invalid_grant', 'error_description': 'The refresh token is invalid or expired.'})
			user = person(claims['login'])
		else:
			return self.send(400, {'error': 'unsupported_grant_type'})
		now, client, issuer = int(time.time()), form['client_id'], self.authority()
		common = {'iss': issuer, 'sub': user['oid'], 'oid': user['oid'], 'tid': TENANT, 'name': user['name'], 'email': user['email'], 'iat': now, 'nbf': now}
		id_token = dict(common, aud=client, exp=now + 3600, preferred_username=user['email'], ver='2.0', **({'nonce': nonce} if nonce else {}))
		policy = issuer.rstrip('/').split('/')[-1]
		self.send(200, {
			'token_type': 'Bearer', 'expires_in': 3600, 'ext_expires_in': 3600, 'scope': form.get('scope', ''),
			'access_token': signed(dict(common, aud=client, exp=now + 3600, scp=form.get('scope', ''), typ='access')),
			'refresh_token': signed({'typ': 'refresh', 'login': user['login'], 'aud': client, 'iat': now, 'exp': now + 14 * 86400}),
			'refresh_token_expires_in': 14 * 86400,
			'id_token': b64({'alg': 'none', 'typ': 'JWT'}) + '.' + b64(id_token) + '.',
			'client_info': b64({'uid': f'{user["oid"]}-{policy}', 'utid': TENANT}),
		})

	def log_message(self, format, *args):
		if os.environ.get('COLORI_STANDIN_VERBOSE'):
			super().log_message(format, *args)


if __name__ == '__main__':
	port = int(sys.argv[1] if len(sys.argv) > 1 else os.environ.get('COLORI_AUTHORITY_PORT', '18766'))
	shared_secret()
	tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
	tls.load_cert_chain(os.path.join(STATE, 'tls', 'localhost.crt'), os.path.join(STATE, 'tls', 'localhost.key'))
	server = ThreadingHTTPServer(('127.0.0.1', port), Handler)
	server.socket = tls.wrap_socket(server.socket, server_side=True, do_handshake_on_connect=False)
	server.serve_forever()
