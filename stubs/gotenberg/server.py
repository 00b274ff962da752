#!/usr/bin/env python3
"""Gotenberg stand-in: a small local replacement for the two Gotenberg routes that
Fast.Shared.Logic.PdfConverter calls.

  POST /forms/libreoffice/convert  one multipart part named "files" (.docx/.xlsx/.pptx/...);
                                   converted with LibreOffice headless, answers the PDF bytes.
  POST /forms/pdfengines/merge     several parts named "files" (PDFs); merged with qpdf in the
                                   order the parts arrive, answers the merged PDF bytes.

Needs the Debian packages libreoffice-writer-nogui, libreoffice-calc-nogui and qpdf.
Start: python3 stubs/gotenberg/server.py [port]   (default 5102, listens on 127.0.0.1)
"""
import email.parser
import email.policy
import os
import queue
import shutil
import signal
import subprocess
import sys
import tempfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


def read_files(handler):
    """The parts named "files" as (file name, bytes), in the order they arrive."""
    length = int(handler.headers.get("Content-Length", 0))
    body = handler.rfile.read(length)
    head = f"Content-Type: {handler.headers.get('Content-Type', '')}\r\n\r\n".encode()
    message = email.parser.BytesParser(policy=email.policy.HTTP).parsebytes(head + body)
    files = []
    for part in message.iter_parts():
        if part.get_param("name", header="content-disposition") == "files":
            name = os.path.basename(part.get_filename() or f"file{len(files)}")
            files.append((name, part.get_payload(decode=True) or b""))
    return files


# LibreOffice profiles, each used by one conversion at a time and kept for the next, so
# conversions can run side by side and only the first ones pay for making a profile.
profiles = queue.SimpleQueue()
profile_root = tempfile.mkdtemp(prefix="gotenberg-profiles-")


def convert(files, work):
    if len(files) != 1:
        raise ValueError("exactly one part named 'files' is expected")
    name, data = files[0]
    source = os.path.join(work, name)
    with open(source, "wb") as f:
        f.write(data)
    out = os.path.join(work, "out")
    try:
        profile = profiles.get_nowait()
    except queue.Empty:
        profile = tempfile.mkdtemp(dir=profile_root)
    try:
        subprocess.run(["soffice", "--headless", "--norestore", f"-env:UserInstallation=file://{profile}",
                        "--convert-to", "pdf", "--outdir", out, source], check=True, capture_output=True, timeout=120)
    finally:
        profiles.put(profile)
    with open(os.path.join(out, os.path.splitext(name)[0] + ".pdf"), "rb") as f:
        return f.read()


def merge(files, work):
    if not files:
        raise ValueError("no part named 'files'")
    paths = []
    for i, (_, data) in enumerate(files):
        # Numbered by arrival, so names that repeat or sort differently do not change the order.
        paths.append(os.path.join(work, f"{i:04d}.pdf"))
        with open(paths[-1], "wb") as f:
            f.write(data)
    result = os.path.join(work, "merged.pdf")
    subprocess.run(["qpdf", "--empty", "--pages", *paths, "--", result], check=True, capture_output=True, timeout=120)
    with open(result, "rb") as f:
        return f.read()


class Handler(BaseHTTPRequestHandler):
    routes = {"/forms/libreoffice/convert": convert, "/forms/pdfengines/merge": merge}

    def do_POST(self):
        route = self.routes.get(self.path.split("?")[0].rstrip("/"))
        if route is None:
            return self.answer(404, b"not found", "text/plain")
        try:
            with tempfile.TemporaryDirectory(prefix="gotenberg-") as work:
                pdf = route(read_files(self), work)
            self.answer(200, pdf, "application/pdf")
        except ValueError as e:
            self.answer(400, str(e).encode(), "text/plain")
        except (subprocess.SubprocessError, OSError) as e:
            self.answer(500, str(e).encode(), "text/plain")

    def do_GET(self):
        # Gotenberg's health route, handy to wait for the start.
        if self.path == "/health":
            return self.answer(200, b'{"status":"up"}', "application/json")
        self.answer(404, b"not found", "text/plain")

    def answer(self, status, body, content_type):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 5102
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    try:
        ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
    finally:
        shutil.rmtree(profile_root, ignore_errors=True)
