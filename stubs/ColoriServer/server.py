#!/usr/bin/env python3
# Stand-in for the Colori server (Hosts.Server: /info, /account/*, /community/library/*, /generative/language) and the update feed.
import argparse, base64, hashlib, hmac, html, json, os, re, struct, threading, time, uuid, zlib
from datetime import datetime, timedelta, timezone
from email.parser import BytesParser
from email.policy import HTTP
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs

STATE = os.environ.get('COLORI_STANDIN_DIR', '/tmp/colori-standins')
START_CREDITS = int(os.environ.get('COLORI_START_CREDITS', '5'))
LOCK = threading.Lock()


def shared_secret():
	path = os.path.join(STATE, 'secret')
	os.makedirs(STATE, exist_ok=True)
	try:
		with open(os.open(path, os.O_WRONLY | os.O_CREAT | os.O_EXCL, 0o600), 'w') as f:
			f.write(os.urandom(32).hex())
	except FileExistsError:
		pass
	return open(path).read().strip().encode()


def verify_token(token):
	"""Claims of a valid, unexpired HS256 access token issued by the sign-in stand-in, else None."""
	try:
		head, body, sig = token.split('.')
		good = base64.urlsafe_b64encode(hmac.new(shared_secret(), f'{head}.{body}'.encode(), hashlib.sha256).digest()).rstrip(b'=').decode()
		claims = json.loads(base64.urlsafe_b64decode(body + '=' * (-len(body) % 4)))
		ok = hmac.compare_digest(sig, good) and claims.get('typ') == 'access' and claims['exp'] > time.time()
		return claims if ok else None
	except Exception:
		return None


def png(width, height, pixel):
	"""A PNG file of pixel(x, y) -> (r, g, b) bytes."""
	rows = b''.join(b'\0' + bytes(v for x in range(width) for v in pixel(x, y)) for y in range(height))
	chunk = lambda kind, data: struct.pack('>I', len(data)) + kind + data + struct.pack('>I', zlib.crc32(kind + data))
	return b'\x89PNG\r\n\x1a\n' + chunk(b'IHDR', struct.pack('>IIBBBBB', width, height, 8, 2, 0, 0, 0)) + chunk(b'IDAT', zlib.compress(rows)) + chunk(b'IEND', b'')


def hue(h):
	return tuple(int(255 * min(1, max(0, abs((h * 6 + o) % 6 - 3) - 1))) for o in (0, 4, 2))


BARS = [(191, 191, 191), (191, 191, 0), (0, 191, 191), (0, 191, 0), (191, 0, 191), (191, 0, 0), (0, 0, 191)]
STILLS = {
	'gradient.png': png(192, 108, lambda x, y: tuple(int(v * (1 - y / 108)) for v in hue(x / 192))),
	'bars.png': png(192, 108, lambda x, y: BARS[x * 7 // 192] if y < 80 else (x * 255 // 191,) * 3),
	'sunset.png': png(192, 108, lambda x, y: (255, 200, 120) if (x - 96) ** 2 + (y - 70) ** 2 < 300 else (min(255, 120 + y * 2), 60 + y, 140 - y)),
}

# Prompt rules: keywords, title, controls, OpenCL C lines working on float3 c (colour) and float2 uv (0..1 position).
def slider(id, label, lo, hi, default):
	return {'class': 'slider', 'id': id, 'label': label, 'min': lo, 'max': hi, 'default': default}

RULES = [
	(('warm', 'warmer', 'sunset', 'golden'), 'Warm', [slider('warmth', 'Warmth', 0, 1, 0.4)],
		'c += (float3)(0.12f, 0.03f, -0.12f) * warmth;'),
	(('cool', 'cooler', 'cold', 'blue'), 'Cool', [slider('coolness', 'Coolness', 0, 1, 0.4)],
		'c += (float3)(-0.10f, 0.0f, 0.12f) * coolness;'),
	(('black and white', 'b&w', 'mono', 'monochrome', 'grayscale', 'greyscale', 'desaturate'), 'Mono', [slider('mono', 'Amount', 0, 1, 1)],
		'c = mix(c, (float3)(dot(c, LUMA)), mono);'),
	(('sepia', 'vintage'), 'Sepia', [slider('sepia', 'Sepia', 0, 1, 0.8)],
		'c = mix(c, dot(c, LUMA) * (float3)(1.07f, 0.74f, 0.43f), sepia);'),
	(('invert', 'inverted', 'negative'), 'Invert', [slider('invert', 'Invert', 0, 1, 1)],
		'c = mix(c, 1.0f - c, invert);'),
	(('contrast', 'punchy'), 'Contrast', [slider('contrast', 'Contrast', 0, 2, 1.3)],
		'c = (c - 0.5f) * contrast + 0.5f;'),
	(('saturation', 'saturate', 'vivid', 'vibrant', 'colourful', 'colorful'), 'Saturation', [slider('saturation', 'Saturation', 0, 2, 1.4)],
		'c = mix((float3)(dot(c, LUMA)), c, saturation);'),
	(('bright', 'brighter', 'brighten', 'exposure', 'dark', 'darker', 'darken'), 'Exposure', [slider('exposure', 'Exposure', -2, 2, 0.5)],
		'c *= exp2(exposure);'),
	(('tint', 'duotone', 'wash'), 'Tint', [{'class': 'color', 'id': 'tint', 'label': 'Tint', 'default': '#FF9933'}, slider('tint_amount', 'Amount', 0, 1, 0.3)],
		'c = mix(c, c * tint.xyz, tint_amount);'),
	(('posterize', 'posterise', 'poster', 'comic'), 'Posterize', [{'class': 'choice', 'id': 'levels', 'label': 'Levels', 'options': ['4', '8', '16'], 'default': 1}],
		'c = floor(c * (float)((4 << levels) - 1) + 0.5f) / (float)((4 << levels) - 1);'),
	(('vignette', 'corners'), 'Vignette', [slider('vignette', 'Strength', 0, 1, 0.5), slider('vignette_radius', 'Radius', 0.2, 1.5, 0.8)],
		'c *= 1.0f - vignette * smoothstep(vignette_radius * 0.5f, vignette_radius, length(uv - 0.5f) * 1.41421f);'),
	(('pulse', 'pulsing', 'flicker', 'animated'), 'Pulse', [slider('pulse', 'Pulse', 0, 1, 0.3)],
		'c *= 1.0f + 0.25f * pulse * sin(time * 6.2831853f);'),
]
GENERIC = ((), 'Boost', [slider('strength', 'Strength', 0, 2, 1.2)], 'c = mix((float3)(dot(c, LUMA)), c, strength);')
ARG_TYPE = {'slider': 'float', 'color': 'float4', 'choice': 'int'}


def effect_reply(prompt):
	"""The reply a language model would give: a ```code block with the kernel and a ```metadata block."""
	text = prompt.lower()
	rules = [r for r in RULES if any(re.search(r'(?<![a-z])' + re.escape(k) + r'(?![a-z])', text) for k in r[0])] or [GENERIC]
	controls = [dict(c) for r in rules for c in r[2]]
	for c in controls:
		if c['id'] == 'exposure' and re.search(r'\bdark', text):
			c['default'] = -0.5
		c.setdefault('initial', c['default'])
	title = ' '.join(r[1] for r in rules)
	kernel = '_'.join(r[1].lower() for r in rules)
	args = ''.join(f', {ARG_TYPE[c["class"]]} {c["id"]}' for c in controls)
	body = '\n'.join('\t' + r[3] for r in rules)
	code = f'''#define LUMA ((float3)(0.2126f, 0.7152f, 0.0722f))
__constant sampler_t smp = CLK_NORMALIZED_COORDS_FALSE | CLK_ADDRESS_CLAMP_TO_EDGE | CLK_FILTER_NEAREST;

__kernel void {kernel}(read_only image2d_t in, write_only image2d_t out, float time, uint frame, float duration{args})
{{
	int2 p = (int2)(get_global_id(0), get_global_id(1));
	int2 size = get_image_dim(out);
	if (p.x >= size.x || p.y >= size.y) return;
	float4 px = read_imagef(in, smp, p);
	float3 c = px.xyz;
	float2 uv = ((float2)(p.x, p.y) + 0.5f) / (float2)(size.x, size.y);
{body}
	write_imagef(out, p, (float4)(fmax(c, 0.0f), px.w));
}}'''
	metadata = json.dumps({'title': title, 'kernel': kernel, 'controls': controls}, indent=2)
	return f'Here is a GPU effect for "{prompt}".\n\n```code\n{code}\n```\n\n```metadata\n{metadata}\n```\n'


def load(name, default):
	try:
		return json.load(open(os.path.join(STATE, name)))
	except (OSError, ValueError):
		return default


def save(name, value):
	with open(os.path.join(STATE, name + '.tmp'), 'w') as f:
		json.dump(value, f, indent=1)
	os.replace(os.path.join(STATE, name + '.tmp'), os.path.join(STATE, name))


def page(title, body):
	return f'<!doctype html><html><head><meta charset="utf-8"><title>{html.escape(title)}</title></head><body><h1>{html.escape(title)}</h1>{body}</body></html>'


class Handler(BaseHTTPRequestHandler):
	def send(self, status, body=b'', kind='application/json'):
		if not isinstance(body, bytes):
			body = (json.dumps(body) if kind == 'application/json' else body).encode()
		self.send_response(status)
		self.send_header('Content-Type', kind)
		self.send_header('Content-Length', str(len(body)))
		self.end_headers()
		self.wfile.write(body)

	def base(self):
		return 'http://' + (self.headers.get('Host') or f'127.0.0.1:{self.server.server_port}')

	def user(self):
		"""The state of the bearer token's user, created on first sight; None without a valid token."""
		auth = self.headers.get('Authorization', '')
		claims = verify_token(auth[7:]) if auth.startswith('Bearer ') else None
		if claims is None:
			return None
		now = datetime.now(timezone.utc)
		user = USERS.setdefault(claims['oid'], {'EntraObjectId': claims['oid'], 'Subscription': 'Free', 'Credits': START_CREDITS,
			'NextCreditReplenishment': (now + timedelta(days=1)).isoformat()})
		user.update(Name=claims.get('name'), Email=claims.get('email'))
		if datetime.fromisoformat(user['NextCreditReplenishment']) <= now:
			user['Credits'] = max(user['Credits'], START_CREDITS)
			user['NextCreditReplenishment'] = (now + timedelta(days=1)).isoformat()
		save('users.json', USERS)
		return user

	def do_GET(self):
		url = urlsplit(self.path)
		path, query = url.path, parse_qs(url.query)
		if path == '/info':
			return self.send(200, {'MinimumClientVersion': os.environ.get('COLORI_MIN_CLIENT_VERSION', '1.0.0'), 'ServerVersion': '1.0.0'})
		if path == '/latest-version.json':
			return self.send(200, {'version': ARGS.latest_version, 'download-url': self.base() + '/download', 'release-notes': f'Version {ARGS.latest_version} of the stand-in feed.'})
		if path.startswith('/stills/') and path[8:] in STILLS:
			return self.send(200, STILLS[path[8:]], 'image/png')
		if path == '/community':
			items = ''.join(f'<li><a href="/community/effects/{i}">{html.escape(e["Name"])}</a> by {html.escape(e["Author"] or "")}</li>' for i, e in EFFECTS.items())
			return self.send(200, page('Community library', f'<ul>{items}</ul>'), 'text/html')
		m = re.fullmatch(r'/community/effects/(\w+)(?:/([\w.-]+))?', path)
		if m and m[1] in EFFECTS:
			effect = EFFECTS[m[1]]
			if m[2] in effect['Previews']:
				return self.send(200, open(os.path.join(STATE, 'effects', m[1], m[2]), 'rb').read(), 'image/png' if m[2].endswith('.png') else 'image/jpeg')
			if m[2] is None:
				images = ''.join(f'<img src="/community/effects/{m[1]}/{p}" alt="{p}">' for p in effect['Previews'])
				return self.send(200, page(effect['Name'], f'<p>{html.escape(effect["Prompt"] or "")}</p>{images}<pre>{html.escape(effect["OpenCL"])}</pre>'), 'text/html')
		if path in ('/pages/account', '/pages/upgrade') and query.get('user', [''])[0] in USERS:
			user = USERS[query['user'][0]]
			body = f'<p>{html.escape(user["Name"] or "")} &lt;{html.escape(user["Email"] or "")}&gt;: {user["Subscription"]}, {user["Credits"]} credits</p>'
			if path == '/pages/upgrade':
				body += f'<form method="post" action="/pages/upgrade?user={user["EntraObjectId"]}"><button>Upgrade to Pro</button></form>'
			return self.send(200, page('Account', body), 'text/html')
		if path == '/download':
			return self.send(200, page('Download', f'<p>Version {html.escape(ARGS.latest_version)}</p>'), 'text/html')
		if path == '/account/me':
			with LOCK:
				user = self.user()
			return self.send(200, user) if user else self.send(401)
		if path == '/community/library/stills':
			with LOCK:
				user = self.user()
			return self.send(200, ['/stills/' + name for name in STILLS]) if user else self.send(401)
		self.send(404)

	def do_POST(self):
		url = urlsplit(self.path)
		body = self.rfile.read(int(self.headers.get('Content-Length') or 0))
		if url.path == '/pages/upgrade':
			with LOCK:
				user = USERS.get(parse_qs(url.query).get('user', [''])[0])
				if user:
					user.update(Subscription='Pro', Credits=max(user['Credits'], 100))
					save('users.json', USERS)
			return self.send(200, page('Upgraded', '<p>Your plan is now Pro.</p>'), 'text/html') if user else self.send(404)
		with LOCK:
			user = self.user()
		if user is None:
			return self.send(401)
		pages = {'/account/manage/link': 'account', '/account/upgrade/link': 'upgrade'}
		if url.path in pages:
			return self.send(200, {'Url': f'{self.base()}/pages/{pages[url.path]}?user={user["EntraObjectId"]}'})
		if url.path == '/community/library/link':
			return self.send(200, {'Url': self.base() + '/community'})
		if url.path == '/community/library/new':
			return self.new_effect(user, body)
		if url.path == '/generative/language':
			return self.generate(user, body)
		self.send(404)

	def new_effect(self, user, body):
		message = BytesParser(policy=HTTP).parsebytes(b'Content-Type: ' + self.headers.get('Content-Type', '').encode() + b'\r\n\r\n' + body)
		if not message.is_multipart():
			return self.send(400)
		request, previews = None, {}
		for part in message.iter_parts():
			name = part.get_param('name', header='content-disposition')
			if name == 'json':
				request = json.loads(part.get_payload(decode=True))
			elif name == 'previews' and part.get_filename():
				previews[re.sub(r'[^\w.-]', '_', os.path.basename(part.get_filename()))] = part.get_payload(decode=True)
		if not request or not request.get('Name') or not request.get('OpenCL'):
			return self.send(400)
		id = uuid.uuid4().hex[:12]
		folder = os.path.join(STATE, 'effects', id)
		os.makedirs(folder)
		for name, data in previews.items():
			open(os.path.join(folder, name), 'wb').write(data)
		effect = {'Name': request['Name'], 'OpenCL': request['OpenCL'], 'Metadata': request.get('Metadata'), 'Prompt': request.get('Prompt'),
			'Author': user['Name'], 'Previews': sorted(previews)}
		json.dump(effect, open(os.path.join(folder, 'effect.json'), 'w'), indent=1)
		with LOCK:
			EFFECTS[id] = effect
		self.send(200, {'Url': f'{self.base()}/community/effects/{id}'})

	def generate(self, user, body):
		try:
			prompt = json.loads(body)['Prompt'].strip()
		except (ValueError, KeyError, TypeError, AttributeError):
			return self.send(400)
		with LOCK:
			if prompt and user['Credits'] <= 0:
				return self.send(402)
			if prompt:
				user['Credits'] -= 1
				save('users.json', USERS)
		self.send_response(200)
		self.send_header('Content-Type', 'text/event-stream')
		self.send_header('Cache-Control', 'no-cache')
		self.end_headers()
		if not prompt:
			self.wfile.write(b'event: error\ndata: {"error": "empty prompt"}\n\n')
			return
		for line in effect_reply(prompt).splitlines(keepends=True):
			self.wfile.write(f'data: {json.dumps({"text": line})}\n\n'.encode())
			self.wfile.flush()
			time.sleep(0.005)
		self.wfile.write(b'data: [DONE]\n\n')

	def log_message(self, format, *args):
		if os.environ.get('COLORI_STANDIN_VERBOSE'):
			super().log_message(format, *args)


if __name__ == '__main__':
	parser = argparse.ArgumentParser()
	parser.add_argument('port', nargs='?', type=int, default=int(os.environ.get('COLORI_SERVER_PORT', '18765')))
	parser.add_argument('--latest-version', default=os.environ.get('COLORI_LATEST_VERSION', '9.0.0'))
	ARGS = parser.parse_args()
	os.makedirs(os.path.join(STATE, 'effects'), exist_ok=True)
	shared_secret()
	USERS = load('users.json', {})
	EFFECTS = {id: load(f'effects/{id}/effect.json', None) for id in sorted(os.listdir(os.path.join(STATE, 'effects')))}
	EFFECTS = {id: e for id, e in EFFECTS.items() if e}
	ThreadingHTTPServer(('127.0.0.1', ARGS.port), Handler).serve_forever()
