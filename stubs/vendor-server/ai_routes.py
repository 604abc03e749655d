#!/usr/bin/env python3
"""The vendor server's cloud AI endpoints (its Gemini proxy), for the vendor-server stand-in
(server.py beside this file). No model runs: each answer is computed from the request, in the
form the program's clients read (src/Services/GeminiProxyClient.cs, GeminiRefineService.cs,
GeminiTranslateService.cs, GeminiCloudLightService.cs):

    POST /v1/refine/stream     {licenseKey, machineId, text, asrLanguage, outputStyle, cloudModel}
        -> server-sent events 'data: {"delta": "..."}', then 'data: [DONE]': the text back
           normalised (spaces collapsed, first letter capitalised, a closing full stop).
    POST /v1/translate/stream  {licenseKey, machineId, text, style, model} -> the same events,
    POST /v1/translate         the same body -> {"ok": true, "text": ...}: an English rendering
           that counts the words of each sentence ("Sentence 1 has 4 words."), never Hungarian.
    POST /v1/light/process     {license_key, machine_id, mode, style, cloud_model, audio_base64,
           audio_mime_type, audio_duration_ms} -> {"ok", "text", "server_elapsed_ms",
           "finish_reason", "possibly_incomplete", "model_used", "fallback"}: a sentence giving the
           length of the uploaded MP3 as 96 kbit/s audio, in Hungarian for dictate_hu, else English.

A request without a licence key is refused with "license_invalid". A path set through server.py's
POST /__stub/answers answers as set there instead.

server.py installs these at its start.
"""
import base64
import json
import re
import sys
import time

MP3_BITS_PER_SECOND = 96000


def normalise(text):
    text = re.sub(r"\s+", " ", text or "").strip()
    if not text:
        return text
    text = text[0].upper() + text[1:]
    return text if text[-1] in ".!?…" else text + "."


def english_rendering(hungarian):
    counts = [len(re.findall(r"\w+", s)) for s in re.split(r"(?<=[.!?…])\s+", hungarian or "")]
    counts = [n for n in counts if n > 0]
    if not counts:
        return "Nothing was said."
    return " ".join("Sentence %d has %d %s." % (i + 1, n, "word" if n == 1 else "words")
                    for i, n in enumerate(counts))


def pieces(text):
    """Word-sized pieces with their leading spaces, as a streamed answer arrives."""
    return re.findall(r"\s*\S+", text)


def _licensed(body, key):
    return isinstance(body, dict) and bool(str(body.get(key) or "").strip())


def _stream(handler, text):
    handler.send_response(200)
    handler.send_header("Content-Type", "text/event-stream; charset=utf-8")
    handler.send_header("Cache-Control", "no-cache")
    handler.send_header("Connection", "close")
    handler.end_headers()
    for piece in pieces(text):
        handler.wfile.write(("data: %s\n\n" % json.dumps({"delta": piece})).encode("utf-8"))
        handler.wfile.flush()
        time.sleep(0.005)
    handler.wfile.write(b"data: [DONE]\n\n")
    handler.wfile.flush()
    handler.close_connection = True


def refine_stream(handler, body):
    if not _licensed(body, "licenseKey"):
        return handler._send(401, {"ok": False, "error": "license_invalid"})
    _stream(handler, normalise(body.get("text")))


def translate_stream(handler, body):
    if not _licensed(body, "licenseKey"):
        return handler._send(401, {"ok": False, "error": "license_invalid"})
    _stream(handler, english_rendering(body.get("text")))


def translate(handler, body):
    if not _licensed(body, "licenseKey"):
        return handler._send(200, {"ok": False, "error": "license_invalid"})
    handler._send(200, {"ok": True, "text": english_rendering(body.get("text"))})


def light_process(handler, body):
    started = time.time()
    if not _licensed(body, "license_key"):
        return handler._send(200, {"ok": False, "error": "license_invalid"})
    try:
        audio = base64.b64decode(body.get("audio_base64") or "", validate=True)
    except ValueError:
        audio = b""
    if not audio:
        return handler._send(400, {"ok": False, "error": "audio_missing"})

    seconds = len(audio) * 8 / MP3_BITS_PER_SECOND
    if body.get("mode") == "dictate_hu":
        text = "Ez a felvétel %s másodperc hosszú." % ("%.1f" % seconds).replace(".", ",")
    else:
        text = "This recording is %.1f seconds long." % seconds
    handler._send(200, {
        "ok": True,
        "text": text,
        "server_elapsed_ms": int((time.time() - started) * 1000),
        "finish_reason": "STOP",
        "possibly_incomplete": False,
        "model_used": body.get("cloud_model"),
        "fallback": False,
    })


# POST path -> handler(request_handler, json_body)
ROUTES = {
    "/v1/refine/stream": refine_stream,
    "/v1/translate/stream": translate_stream,
    "/v1/translate": translate,
    "/v1/light/process": light_process,
}


def install(server):
    """Puts ROUTES in front of the server module's POST handling; its overrides still win."""
    original = server.Handler.do_POST

    def do_POST(self):
        path = self.path.split("?", 1)[0]
        with server.lock:
            computed = path in ROUTES and path not in server.overrides
        if not computed:
            return original(self)
        body = self._read_json()
        with server.lock:
            server.calls.append({"path": path, "body": body})
        ROUTES[path](self, body)

    server.Handler.do_POST = do_POST

