#!/usr/bin/env python3
"""Stand-in for the HTTP services Zenvitor POS Gourmet calls, on 127.0.0.1 (Python 3 standard library only).

Each answer is worked out from the request; what a service keeps (payments, catalogues, QR slots, messages, points,
portal links) is kept in memory while the server runs. The POS reaches it through the company's settings
(stubs/http/start.sh writes them). Routes, by the real service each one stands in for:

Ingenico ECR card-terminal middleware (IngenicoEcrPaymentTerminal; PAYMENT_TERMINAL\\BaseUrl = this server):
  GET  /health                       terminal middleware up
  POST /api/payments                 {terminalId, operation:"sale", transactionReference, currency, amount,
                                      amountMinorUnits} -> the transaction, decided at once as the card is presented:
                                      amounts whose cents are .13 are DECLINED by the issuer, all others APPROVED
                                      (approvalCode, rrn). 400 when the amount, the operation or terminalId is wrong.
  GET  /api/payments/{id}            the transaction as it stands (404 unknown)
  POST /api/payments/{id}/cancel     {terminalId, reason} -> CANCELLED (void) for an approved one; 409 for a declined
                                      one or another terminal's; a cancelled one stays cancelled
Online ordering API (OnlineOrderManager; POS_ONLINE\\ApiBaseUrl = /pedidos/api/v1/, MenuBaseUrl = /pedidos/menu/,
  EmployeeMenuBaseUrl = /pedidos/pos-mini/); every call needs "Authorization: Bearer <key>" (401 otherwise):
  GET  /pedidos/api/v1/health
  PUT  /pedidos/api/v1/catalog       the company's catalogue (products, rooms, tables); 409 when the key is a portal
                                      token (cpo1.{company}.{secret}) of another company than the body's companyId
  POST /pedidos/api/v1/slots         a QR slot -> the slot Active with its public URL; 422 CATALOG_NOT_PUBLISHED when
                                      the company has published no catalogue; 403 for another company's token
  GET  /pedidos/menu/{company}/{token}, /pedidos/pos-mini/{company}/{token}   what the phone opens: slot + catalogue
WhatsApp gateway (ZenvitorWhatsAppService; WHATSAPP\\ApiUrl = /whatsapp/):
  POST /whatsapp/messages            {to:"+<10-15 digits>", text} -> {id}; 400 for a bad number or text
  GET  /whatsapp/messages[?to=...]   the messages sent so far
Tax-id services (AccessErpCustomerManager; SERVICOS\\URL_NIF, URL_VIES, URL_PONTOS):
  GET  /empresas/api/get-empresa/{nif}      Angolan taxpayer register: 400 when the NIF is not 10 digits (company)
                                      or 9 digits + 2 letters + 3 digits (person); 404 when well formed but not
                                      registered; the taxpayer's data (nome, morada...) for those in TAXPAYERS below
  POST /vies/check-vat-number        {countryCode, vatNumber} -> VIES answer: 400 INVALID_INPUT when a PT number
                                      fails its check digit; valid true (name, address) only for VAT_REGISTER entries
  GET  /pontos/cliente/{nif}         loyalty portal page with the card's points in a 68pt figure; 404 without card
Portal link (PosPortalLinkClient; SERVICOS\\URL_PORTAL = /portal/api/):
  POST /portal/api/pos-link/start    {publicKey (PEM SPKI, RSA), deviceId, deviceName} -> {id, pollSecret,
                                      expiresAt (+10 min), verificationUrl}. The address is https, as the client
                                      demands, but this server speaks plain http: open the same path with http://
  GET|POST /portal/ligar/{id}?companyId=N[&companyUid=X]   the owner's approval for company N
  GET  /portal/api/pos-link/{id}/status   (X-POS-Link-Secret) pending | expired | approved with the token
                                      "cpo1.{companyId}.{secret}" encrypted RSA-OAEP-256 with the key the POS sent;
                                      the token is then a valid Bearer key of the online ordering API.

Keys: with --api-key (or HTTP_STANDIN_API_KEY) the terminal, WhatsApp and online ordering routes accept only those
keys (and portal tokens); without, any caller (the online API still wants some Bearer key).
Usage: python3 server.py [--port N (0 = any free port; default HTTP_STANDIN_PORT or 8765)] [--api-key KEY]... [--quiet]
It prints its address (http://127.0.0.1:PORT/) on the first line of stdout once it listens.
"""
import argparse, base64, hashlib, json, os, re, secrets, sys, threading, uuid
from datetime import datetime, timedelta, timezone
from decimal import Decimal
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote, urlsplit

# The stand-in's own registers (what the real services hold).
TAXPAYERS = {  # Angolan taxpayer register
    "5000123457": dict(nome="Distribuidora Muxima, Lda", morada="Rua Rainha Ginga, 45", localidade="Ingombota",
                       provincia="Luanda", telefone="+244222100200", email="geral@muxima.example"),
    "5401987654": dict(nome="Pescas do Namibe, SA", morada="Avenida da Praia, 3", localidade="Moçâmedes",
                       provincia="Namibe", telefone="+244264200300", email="", ),
    "004512345LA042": dict(nome="António Manuel dos Santos", morada="Bairro Alvalade, casa 17", localidade="Maianga",
                           provincia="Luanda", telefone="+244923456789", email=""),
}
VAT_REGISTER = {  # VIES: VAT numbers registered for intra-community trade
    "PT508123453": ("TASCA DO PORTO, LDA", "RUA DAS FLORES 10\n4050-262 PORTO"),
    "PT510345670": ("CAFES LUSITANIA UNIPESSOAL LDA", "AVENIDA DA LIBERDADE 200\n1250-147 LISBOA"),
}
LOCK = threading.Lock()
API_KEYS, ISSUED = set(), set()
PAYMENTS, CATALOGS, SLOTS, MESSAGES, LINKS, UIDS = {}, {}, {}, [], {}, {}
POINTS = {"5000123457": Decimal("1250"), "004512345LA042": Decimal("87.5")}


def now():
    return datetime.now(timezone.utc)


def pt_check_digit_ok(number):
    if not re.fullmatch(r"\d{9}", number):
        return False
    expected = 11 - sum(int(number[i]) * (9 - i) for i in range(8)) % 11
    return int(number[8]) == (0 if expected >= 10 else expected)


# ---- RSA-OAEP-256 with the public key the POS sent (PEM SubjectPublicKeyInfo), RFC 8017 7.1.1
def der(data, pos):
    tag, length, pos = data[pos], data[pos + 1], pos + 2
    if length & 0x80:
        count = length & 0x7F
        length, pos = int.from_bytes(data[pos:pos + count], "big"), pos + count
    return tag, data[pos:pos + length], pos + length


def rsa_public_key(pem):
    body = re.sub(r"-----[^-]+-----|\s", "", pem or "")
    _, spki, _ = der(base64.b64decode(body), 0)
    _, algorithm, pos = der(spki, 0)
    _, bits, _ = der(spki, pos)
    if b"\x2a\x86\x48\x86\xf7\x0d\x01\x01\x01" not in algorithm:
        raise ValueError("not an RSA key")
    _, key, _ = der(bits[1:], 0)
    _, modulus, pos = der(key, 0)
    _, exponent, _ = der(key, pos)
    return int.from_bytes(modulus, "big"), int.from_bytes(exponent, "big")


def mgf1(seed, length):
    out = b"".join(hashlib.sha256(seed + i.to_bytes(4, "big")).digest() for i in range((length + 31) // 32))
    return out[:length]


def oaep_sha256_encrypt(key, message):
    n, e = key
    k = (n.bit_length() + 7) // 8
    if len(message) > k - 66:
        raise ValueError("message too long")
    db = hashlib.sha256(b"").digest() + b"\0" * (k - len(message) - 66) + b"\1" + message
    seed = os.urandom(32)
    masked_db = bytes(a ^ b for a, b in zip(db, mgf1(seed, k - 33)))
    masked_seed = bytes(a ^ b for a, b in zip(seed, mgf1(masked_db, 32)))
    return pow(int.from_bytes(b"\0" + masked_seed + masked_db, "big"), e, n).to_bytes(k, "big")


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    quiet = False

    def log_message(self, fmt, *args):
        if not self.quiet:
            super().log_message(fmt, *args)

    # ---- plumbing
    def body(self):
        if "chunked" in self.headers.get("Transfer-Encoding", "").lower():
            data = b""
            while True:
                size = int(self.rfile.readline().split(b";")[0].strip() or b"0", 16)
                if size == 0:
                    while self.rfile.readline().strip():
                        pass
                    break
                data += self.rfile.read(size)
                self.rfile.readline()
        else:
            data = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        try:
            value = json.loads(data or b"{}", parse_float=Decimal)
            return value if isinstance(value, dict) else {}
        except ValueError:
            return {}

    def send(self, status, payload, content_type="application/json; charset=utf-8"):
        data = payload.encode("utf-8") if isinstance(payload, str) else json.dumps(
            payload, default=lambda v: float(v) if isinstance(v, Decimal) else str(v), ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def bearer(self):
        value = self.headers.get("Authorization", "")
        return value[7:].strip() if value.lower().startswith("bearer ") else ""

    def allowed(self, online=False):
        key = self.bearer()
        return key in API_KEYS or key in ISSUED or (not API_KEYS and (bool(key) or not online))

    def do_GET(self):
        self.route("GET")

    def do_POST(self):
        self.route("POST")

    def do_PUT(self):
        self.route("PUT")

    def route(self, method):
        url = urlsplit(self.path)
        path, query = unquote(url.path), parse_qs(url.query)
        body = self.body() if method in ("POST", "PUT") else {}
        with LOCK:
            for pattern, verbs, action in ROUTES:
                match = re.fullmatch(pattern, path)
                if match and method in verbs:
                    return action(self, method, body, query, *match.groups())
        self.send(404, {"message": f"Rota desconhecida: {method} {path}"})

    # ---- Ingenico ECR middleware
    def health(self, *_):
        self.send(200, {"status": "ok", "service": "ecr-middleware", "time": now().isoformat()})

    def sale(self, method, body, query):
        if not self.allowed():
            return self.send(401, {"message": "Chave da API inválida."})
        minor, amount = body.get("amountMinorUnits"), body.get("amount")
        terminal = str(body.get("terminalId") or "").strip()
        if body.get("operation") != "sale":
            return self.send(400, {"message": "Operação não suportada pelo terminal."})
        if not terminal:
            return self.send(400, {"message": "Indique o terminalId do terminal de pagamento."})
        if not isinstance(minor, int) or minor <= 0 or not isinstance(amount, (int, Decimal)) or round(amount * 100) != minor:
            return self.send(400, {"message": "Montante inválido."})
        declined = minor % 100 == 13
        payment = dict(transactionId=uuid.uuid4().hex, terminalId=terminal, reference=body.get("transactionReference", ""),
                       amount=amount, currency=body.get("currency", ""), createdAt=now().isoformat(),
                       status="declined" if declined else "approved",
                       message="Pagamento recusado pelo banco emissor." if declined else "Pagamento aprovado.",
                       approvalCode="" if declined else f"{secrets.randbelow(10**6):06d}",
                       rrn=f"{secrets.randbelow(10**12):012d}")
        PAYMENTS[payment["transactionId"]] = payment
        self.send(200, payment)

    def payment(self, method, body, query, payment_id, cancel):
        if not self.allowed():
            return self.send(401, {"message": "Chave da API inválida."})
        payment = PAYMENTS.get(payment_id)
        if payment is None:
            return self.send(404, {"message": "Transacção desconhecida no terminal."})
        if method == "GET" and not cancel:
            return self.send(200, payment)
        if method != "POST" or not cancel:
            return self.send(405, {"message": "Método não suportado."})
        if str(body.get("terminalId") or "").strip() != payment["terminalId"]:
            return self.send(409, {"message": "A transacção pertence a outro terminal."})
        if payment["status"] == "declined":
            return self.send(409, {"message": "A transacção foi recusada; não há pagamento a anular."})
        if payment["status"] != "cancelled":
            payment.update(status="cancelled", message="Pagamento anulado no terminal.", cancelReason=body.get("reason", ""))
        self.send(200, payment)

    # ---- online ordering API
    def online(self, method, body, query, operation):
        key = self.bearer()
        if not self.allowed(online=True):
            return self.send(401, {"code": "UNAUTHORIZED", "message": "Token/API key inválido."})
        token = re.fullmatch(r"cpo1\.(\d+)\.[^.]+", key)
        company = str(body.get("companyId") or "").strip()
        if operation == "health" and method == "GET":
            return self.send(200, {"status": "ok", "companyId": token.group(1) if token else "", "time": now().isoformat()})
        if operation == "catalog" and method == "PUT":
            if token and company != token.group(1):
                return self.send(409, {"code": "COMPANY_MISMATCH", "message": "O token pertence a outra empresa."})
            if not company or not isinstance(body.get("products"), list):
                return self.send(422, {"code": "INVALID_CATALOG", "message": "Catálogo sem empresa ou artigos."})
            version = CATALOGS.get(company, {}).get("version", 0) + 1
            CATALOGS[company] = dict(body, version=version, receivedAt=now().isoformat())
            return self.send(200, {"companyId": company, "version": version, "products": len(body["products"]),
                                   "rooms": len(body.get("rooms") or []), "tables": len(body.get("tables") or [])})
        if operation == "slots" and method == "POST":
            if token and company != token.group(1):
                return self.send(403, {"code": "FORBIDDEN", "message": "O token não autoriza esta empresa."})
            if company not in CATALOGS:
                return self.send(422, {"code": "CATALOG_NOT_PUBLISHED", "message": "Publique o catálogo primeiro."})
            if not body.get("id") or not body.get("token") or not isinstance(body.get("shiftId"), int) or body["shiftId"] <= 0:
                return self.send(422, {"code": "INVALID_SLOT", "message": "QR sem identificação ou turno."})
            uid = UIDS.get(company) or body.get("companyUid") or company
            root = "menu" if body.get("channel") in ("QrCode", 1) else "pos-mini"
            slot = dict(body, companyUid=uid, status="Active", version=1, updatedAt=now().isoformat(),
                        publicUrl=f"http://{self.headers.get('Host')}/pedidos/{root}/{uid}/{body['token']}")
            SLOTS[slot["id"]] = slot
            return self.send(201, slot)
        self.send(404, {"message": "Operação desconhecida."})

    def menu(self, method, body, query, root, uid, token):
        slot = next((s for s in SLOTS.values() if s["token"] == token and s["companyUid"] == uid), None)
        if slot is None or slot["status"] != "Active":
            return self.send(404, {"message": "Este QR não está activo."})
        catalog = CATALOGS.get(str(slot["companyId"]), {})
        self.send(200, {"slot": slot, "menuName": catalog.get("menuName"), "products": catalog.get("products", []),
                        "rooms": catalog.get("rooms"), "tables": catalog.get("tables")})

    # ---- WhatsApp gateway
    def messages(self, method, body, query):
        if not self.allowed():
            return self.send(401, {"message": "Chave da API inválida."})
        if method == "GET":
            wanted = query.get("to", [None])[0]
            return self.send(200, {"messages": [m for m in MESSAGES if wanted in (None, m["to"])]})
        to, text = str(body.get("to") or ""), body.get("text")
        if not re.fullmatch(r"\+[1-9]\d{9,14}", to):
            return self.send(400, {"message": "Número de destino inválido."})
        if not isinstance(text, str) or not text.strip() or len(text) > 4096:
            return self.send(400, {"message": "Texto da mensagem inválido."})
        message = dict(id="wamid." + uuid.uuid4().hex, to=to, text=text, receivedAt=now().isoformat())
        MESSAGES.append(message)
        self.send(200, {"id": message["id"], "status": "accepted"})

    # ---- tax-id services
    def company(self, method, body, query, nif):
        nif = nif.strip().upper()
        if not re.fullmatch(r"\d{10}|\d{9}[A-Z]{2}\d{3}", nif):
            return self.send(400, {"nif": nif, "erro": "NIF com formato inválido."})
        taxpayer = TAXPAYERS.get(nif)
        if taxpayer is None:
            return self.send(404, {"nif": nif, "erro": "Contribuinte não encontrado."})
        self.send(200, dict(taxpayer, nif=nif, pais="Angola", estadoContribuinte="Activo"))

    def vies(self, method, body, query):
        country = str(body.get("countryCode") or "").upper()
        number = re.sub(r"[\s.-]", "", str(body.get("vatNumber") or "")).upper()
        if not re.fullmatch(r"[A-Z]{2}", country) or not number or country == "PT" and not pt_check_digit_ok(number):
            return self.send(400, {"actionSucceed": False, "errorWrappers": [{"error": "INVALID_INPUT"}]})
        name, address = VAT_REGISTER.get(country + number, ("---", "---"))
        self.send(200, {"countryCode": country, "vatNumber": number, "requestDate": now().isoformat(),
                        "valid": country + number in VAT_REGISTER, "name": name, "address": address})

    def points(self, method, body, query, nif):
        nif = nif.strip().upper()
        if nif not in POINTS:
            return self.send(404, f"<html><body><p>O NIF {nif} não tem cartão de pontos.</p></body></html>", "text/html; charset=utf-8")
        figure = format(POINTS[nif].normalize(), "f").replace(".", ",")
        self.send(200, f"<html><body><h1>Os seus pontos</h1><p>Cliente {nif}</p>"
                       f"<div style=\"font-size:68pt;color:#b00\"><b>{figure}</b></div></body></html>", "text/html; charset=utf-8")

    # ---- portal link
    def link_start(self, method, body, query):
        try:
            key = rsa_public_key(body.get("publicKey"))
        except (ValueError, TypeError, IndexError):
            return self.send(400, {"message": "Chave pública inválida."})
        link = dict(id=uuid.uuid4().hex, pollSecret=secrets.token_urlsafe(24), expiresAt=now() + timedelta(minutes=10),
                    key=key, deviceId=str(body.get("deviceId") or ""), deviceName=str(body.get("deviceName") or ""))
        LINKS[link["id"]] = link
        self.send(200, {"id": link["id"], "pollSecret": link["pollSecret"], "expiresAt": link["expiresAt"].isoformat(),
                        "verificationUrl": f"https://{self.headers.get('Host')}/portal/ligar/{link['id']}"})

    def link_approve(self, method, body, query, link_id):
        link, company = LINKS.get(link_id), (query.get("companyId") or [""])[0]
        if link is None or now() >= link["expiresAt"]:
            return self.send(404, "Pedido de ligação inexistente ou expirado.", "text/plain; charset=utf-8")
        if not company.isdigit() or int(company) <= 0:
            return self.send(400, "Indique a empresa a autorizar (?companyId=N).", "text/plain; charset=utf-8")
        uid = (query.get("companyUid") or [f"EMP-{company}"])[0]
        link.update(companyId=int(company), companyUid=uid, token=f"cpo1.{company}.{secrets.token_urlsafe(24)}")
        ISSUED.add(link["token"])
        UIDS[company] = uid
        self.send(200, f"Posto «{link['deviceName']}» autorizado para a empresa {company} ({uid}).", "text/plain; charset=utf-8")

    def link_status(self, method, body, query, link_id):
        link = LINKS.get(link_id)
        if link is None:
            return self.send(404, {"message": "Pedido de ligação desconhecido."})
        if self.headers.get("X-POS-Link-Secret") != link["pollSecret"]:
            return self.send(403, {"message": "Segredo da ligação inválido."})
        if "token" not in link:
            return self.send(200, {"status": "expired" if now() >= link["expiresAt"] else "pending"})
        encrypted = oaep_sha256_encrypt(link["key"], link["token"].encode("utf-8"))
        self.send(200, {"status": "approved", "algorithm": "RSA-OAEP-256", "encryptedToken": base64.b64encode(encrypted).decode(),
                        "companyId": link["companyId"], "companyUid": link["companyUid"]})


ROUTES = [
    (r"/health", ("GET",), Handler.health),
    (r"/api/payments", ("POST",), Handler.sale),
    (r"/api/payments/([^/]+)(/cancel)?", ("GET", "POST"), Handler.payment),
    (r"/pedidos/api/v1/(health|catalog|slots)", ("GET", "PUT", "POST"), Handler.online),
    (r"/pedidos/(menu|pos-mini)/([^/]+)/([^/]+)", ("GET",), Handler.menu),
    (r"/whatsapp/messages", ("GET", "POST"), Handler.messages),
    (r"/empresas/api/get-empresa/([^/]+)", ("GET",), Handler.company),
    (r"/vies/check-vat-number", ("POST",), Handler.vies),
    (r"/pontos/cliente/([^/]+)", ("GET",), Handler.points),
    (r"/portal/api/pos-link/start", ("POST",), Handler.link_start),
    (r"/portal/ligar/([^/]+)", ("GET", "POST"), Handler.link_approve),
    (r"/portal/api/pos-link/([^/]+)/status", ("GET",), Handler.link_status),
]

if __name__ == "__main__":
    parser = argparse.ArgumentParser(description="Stand-in for the HTTP services Zenvitor POS Gourmet calls.")
    parser.add_argument("--port", type=int, default=int(os.environ.get("HTTP_STANDIN_PORT") or 8765))
    parser.add_argument("--api-key", action="append", default=[k for k in [os.environ.get("HTTP_STANDIN_API_KEY")] if k])
    parser.add_argument("--quiet", action="store_true")
    options = parser.parse_args()
    API_KEYS.update(options.api_key)
    Handler.quiet = options.quiet
    server = ThreadingHTTPServer(("127.0.0.1", options.port), Handler)
    server.daemon_threads = True
    print(f"http://127.0.0.1:{server.server_address[1]}/", flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
