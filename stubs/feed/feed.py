#!/usr/bin/env python3
"""Stands in for the update server behind https://updates.example/client/ (Engine.Feed), which
can't be had here. Python 3's standard library and openssl only.

  feed.py sample <game> [--interactive [--deferred]]   make a sample game folder
  feed.py publish <game> <feed> <version>               publish a game folder as a signed feed
  feed.py serve <feed>                                  serve it over HTTPS on 127.0.0.1:443

serve needs root: it adds updates.example to /etc/hosts, makes a CA and a server certificate in
stubs/feed/build/ with openssl, and has the system and Mono trust the CA (update-ca-certificates,
then cert-sync from ca-certificates-mono)."""
import base64, hashlib, http.server, io, json, os, random, re, shutil, ssl, subprocess, sys, zipfile
import xml.etree.ElementTree as ElementTree

HERE = os.path.dirname(os.path.abspath(__file__))
REPO = os.path.dirname(os.path.dirname(HERE))
CHUNK_SIZE = 8 * 1024 * 1024  # Engine.ChunkSize
HOST = "updates.example"
# DER prefix of the DigestInfo for SHA-256 (PKCS #1 v1.5).
SHA256_INFO = bytes.fromhex("3031300d060960864801650304020105000420")


def write(path, data):
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, "wb") as f:
        f.write(data)


def sample(game, interactive, deferred):
    subprocess.run(["dotnet", "build", os.path.join(REPO, "stubs", "client"), "-c", "Release"], check=True)
    client = os.path.join(game, "Client")
    os.makedirs(client, exist_ok=True)
    shutil.copy(os.path.join(REPO, "stubs", "client", "bin", "Release", "net48", "Ralverix.Client.exe"), client)
    write(os.path.join(client, "Ralverix.Client.dll"), b"placeholder for the game client's library\n")
    runtime = {"runtimeOptions": {"tfm": "net8.0", "includedFrameworks": [{"name": "Microsoft.NETCore.App", "version": "8.0.0"}]}}
    write(os.path.join(client, "Ralverix.Client.runtimeconfig.json"), json.dumps(runtime).encode())
    for name in ["System.Private.CoreLib.dll", "System.Runtime.dll", "hostfxr.dll", "hostpolicy.dll", "coreclr.dll", "clrjit.dll",
                 "SDL3.dll", "FNA3D.dll", "FAudio.dll", "opus.dll", "zlib.dll", "libtheorafile.dll", "msquic.dll"]:
        write(os.path.join(client, name), ("placeholder for " + name + "\n").encode())
    with open(os.path.join(client, "Ralverix.Client.dll"), "rb") as f:
        config = {"protocol": 1, "clientSha256": hashlib.sha256(f.read()).hexdigest().upper()}
    if interactive:
        config["interactiveProtocol"] = 2
        if deferred:
            config["deferredWindow"] = True
    write(os.path.join(client, "Ralverix.Startup.config"), json.dumps(config).encode())
    rng = random.Random(1)
    # The world file spans two chunks.
    for name, size in [("world.dat", CHUNK_SIZE + 1024 * 1024), ("art.dat", 2 * 1024 * 1024), ("tiles.dat", 4096)]:
        write(os.path.join(game, "GameData", name), rng.randbytes(size))


def sign(data):
    key = ElementTree.parse(os.path.join(HERE, "PrivateKey.xml")).getroot()
    number = lambda tag: int.from_bytes(base64.b64decode(key.find(tag).text), "big")
    n, d = number("Modulus"), number("D")
    k = (n.bit_length() + 7) // 8
    info = SHA256_INFO + hashlib.sha256(data).digest()
    padded = b"\x00\x01" + b"\xff" * (k - len(info) - 3) + b"\x00" + info
    return pow(int.from_bytes(padded, "big"), d, n).to_bytes(k, "big")


def publish(game, feed, version):
    files = []
    for top, dirs, names in os.walk(game):
        dirs.sort()
        for name in sorted(names):
            full = os.path.join(top, name)
            path = os.path.relpath(full, game).replace(os.sep, "/")
            with open(full, "rb") as f:
                data = f.read()
            chunks = []
            for at in range(0, len(data), CHUNK_SIZE):
                piece = data[at:at + CHUNK_SIZE]
                digest = hashlib.sha256(piece).hexdigest().upper()
                packed = io.BytesIO()
                with zipfile.ZipFile(packed, "w", zipfile.ZIP_DEFLATED) as archive:
                    archive.writestr(zipfile.ZipInfo("data", (1980, 1, 1, 0, 0, 0)), piece, zipfile.ZIP_DEFLATED)
                packed = packed.getvalue()
                zip_name = "chunks/" + digest + ".zip"
                write(os.path.join(feed, zip_name), packed)
                chunks.append({"size": len(piece), "sha256": digest, "zip": zip_name,
                               "zipSha256": hashlib.sha256(packed).hexdigest().upper(), "zipSize": len(packed)})
            files.append({"path": path, "sha256": hashlib.sha256(data).hexdigest().upper(), "size": len(data), "chunks": chunks})
    manifest = json.dumps({"version": version, "files": files}).encode()
    envelope = {"manifest": base64.b64encode(manifest).decode(), "signature": base64.b64encode(sign(manifest)).decode()}
    write(os.path.join(feed, "manifest.json.tmp"), json.dumps(envelope).encode())
    os.replace(os.path.join(feed, "manifest.json.tmp"), os.path.join(feed, "manifest.json"))
    print("version %d: %d files" % (version, len(files)))


def trust():
    build = os.path.join(HERE, "build")
    os.makedirs(build, exist_ok=True)
    ca, server = os.path.join(build, "ca"), os.path.join(build, "server")
    if not os.path.exists(server + ".crt"):
        openssl = lambda *args: subprocess.run(["openssl"] + list(args), check=True)
        openssl("req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650", "-subj", "/CN=Ralverix update-server stand-in CA",
                "-keyout", ca + ".key", "-out", ca + ".crt")
        openssl("req", "-newkey", "rsa:2048", "-nodes", "-subj", "/CN=" + HOST, "-keyout", server + ".key", "-out", server + ".csr")
        write(server + ".ext", ("subjectAltName=DNS:" + HOST + "\nextendedKeyUsage=serverAuth\n").encode())
        openssl("x509", "-req", "-in", server + ".csr", "-CA", ca + ".crt", "-CAkey", ca + ".key", "-CAcreateserial", "-days", "825",
                "-extfile", server + ".ext", "-out", server + ".crt")
    shutil.copy(ca + ".crt", "/usr/local/share/ca-certificates/ralverix-update-server-stand-in.crt")
    subprocess.run(["update-ca-certificates"], check=True)
    subprocess.run(["cert-sync", "/etc/ssl/certs/ca-certificates.crt"], check=True)
    with open("/etc/hosts") as f:
        hosts = f.read()
    if not re.search(r"^127\.0\.0\.1\s.*\b" + re.escape(HOST) + r"\b", hosts, re.M):
        with open("/etc/hosts", "a") as f:
            f.write("127.0.0.1 " + HOST + "\n")
    return server


def serve(feed):
    feed = os.path.abspath(feed)

    class Handler(http.server.BaseHTTPRequestHandler):
        def do_GET(self):
            path = self.path.split("?", 1)[0]
            parts = path[len("/client/"):].split("/")
            full = os.path.join(feed, *parts)
            if not path.startswith("/client/") or any(p in ("", ".", "..") for p in parts) or not os.path.isfile(full):
                return self.send_error(404)
            size = os.path.getsize(full)
            start, end = 0, size - 1
            asked = re.fullmatch(r"bytes=(\d+)-(\d*)", self.headers.get("Range", ""))
            if asked:
                start, end = int(asked.group(1)), min(int(asked.group(2) or size - 1), size - 1)
                if start > end:
                    self.send_response(416)
                    self.send_header("Content-Range", "bytes */%d" % size)
                    self.send_header("Content-Length", "0")
                    return self.end_headers()
                self.send_response(206)
                self.send_header("Content-Range", "bytes %d-%d/%d" % (start, end, size))
            else:
                self.send_response(200)
            self.send_header("Content-Type", "application/json" if path.endswith(".json") else "application/zip")
            self.send_header("Content-Length", str(end - start + 1))
            self.end_headers()
            with open(full, "rb") as f:
                f.seek(start)
                self.wfile.write(f.read(end - start + 1))

    server = trust()
    httpd = http.server.ThreadingHTTPServer(("127.0.0.1", 443), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(server + ".crt", server + ".key")
    httpd.socket = context.wrap_socket(httpd.socket, server_side=True)
    print("serving %s as https://%s/client/" % (feed, HOST), flush=True)
    httpd.serve_forever()


if __name__ == "__main__":
    args = sys.argv[1:]
    if args[:1] == ["sample"] and len(args) >= 2:
        sample(args[1], "--interactive" in args, "--deferred" in args)
    elif args[:1] == ["publish"] and len(args) == 4:
        publish(args[1], args[2], int(args[3]))
    elif args[:1] == ["serve"] and len(args) == 2:
        serve(args[1])
    else:
        sys.exit(__doc__)
