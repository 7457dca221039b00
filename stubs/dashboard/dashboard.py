#!/usr/bin/env python3
"""Stand-in for the haulage company's web dashboard, which cannot be had here.

It answers the calls the Fahrer-App makes (src/Connection.cs and its callers) from state held in
memory, seeded from a JSON file (company, driver, token, dispatches, offers, messages).
Python 3 standard library only, bound to 127.0.0.1.

    python3 dashboard.py PORT [seed.json]      (PORT 0 picks a free port; the line printed names it)
"""
import json
import os
import re
import sys
import threading
import uuid
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

ROUTE = ("source_city", "source_company", "dest_city", "dest_company", "cargo")
DISPATCH = {"watching": 0, "prepared_at": None, "preparation_supported": None, "market": "freight",
            "preparation_kind": None, "offer_restored": False, "quicksave_status": None,
            "urgency": 0, "unit_count": 1, "game_cargo": None}


def now():
    return datetime.now(timezone.utc).isoformat(timespec="seconds").replace("+00:00", "Z")


class Fail(Exception):
    def __init__(self, status, text):
        super().__init__(text)
        self.status, self.text = status, text


def route_of(data):
    # The plugin writes an unresolved cargo as "cargo.<id>"; the dispatches carry the bare id.
    route = {k: data.get(k) for k in ROUTE}
    if isinstance(route["cargo"], str) and route["cargo"].startswith("cargo."):
        route["cargo"] = route["cargo"][6:]
    return route if all(isinstance(v, str) and v for v in route.values()) else None


def segment_of(data):
    s, t = data.get("session_id"), data.get("tour_id")
    return f"{s}/{t}" if isinstance(s, str) and isinstance(t, str) else None


class Dashboard:
    def __init__(self, seed):
        self.lock = threading.Lock()
        self.token, self.company, self.driver = seed["token"], seed["company"]["id"], seed["driver"]["id"]
        self.dispatches = {d["id"]: {**DISPATCH, **d} for d in seed["dispatches"]}
        self.offers = {o["id"]: {**DISPATCH, **o} for o in seed["offers"]}
        self.messages = {m["id"]: m for m in seed["messages"]}
        ids = [r["id"] for m in seed["messages"] for r in m.get("replies", [])] + list(self.messages)
        self.next_id = max(ids, default=0) + 1
        # Real uploads become the driver's history; test uploads are acknowledged but kept apart.
        self.transfers, self.test_transfers = {}, {}
        self.heartbeats, self.test_heartbeats = {}, {}
        self.fuel_totals, self.preparations, self.catalogs, self.replies_by_request, self.injected = {}, {}, {}, {}, {}

    # -- inbox ---------------------------------------------------------------------------------
    def inbox(self, query, version):
        box = {"v": 1, "company_id": self.company, "user_id": self.driver, "scope": "company",
               "dispatches": list(self.dispatches.values()), "messages": list(self.messages.values()),
               "offers": list(self.offers.values()), "message_replies_supported": True,
               "message_delete_supported": True, "fuel_totals_supported": True,
               "grouped_starts": True, "grouped_tours": True}
        # Connection.LoadInbox probes version 2 and falls back to 1 when the flag is missing.
        if version == "2":
            box["quicksave_supported"] = True
        if query.get("transfers") == ["tours"]:
            box["recent_transfers"] = [e["transfer"] for e in list(self.transfers.values())[-50:]]
        return box

    # -- plugin events -------------------------------------------------------------------------
    def event(self, ev):
        test = ev.get("test") is True
        if ev.get("type") == "heartbeat":
            (self.test_heartbeats if test else self.heartbeats)[ev["game"]] = ev
            return {"received": True, "test": test}
        kind = ev.get("type")
        if kind not in ("job_started", "job_delivered"):
            raise Fail(422, "Unbekannter Ereignistyp.")
        try:
            key = "event:" + str(uuid.UUID(ev["event_id"]))
        except (ValueError, TypeError):
            raise Fail(422, "Ereignis-ID fehlt oder ist ungültig.")
        store = self.test_transfers if test else self.transfers
        if key in store:  # a repeated upload after a lost answer gets the same receipt
            return store[key]["receipt"]
        route, segment = route_of(ev), segment_of(ev)
        start = self.open_start(store, ev["game"], route, segment)
        if start:
            canonical, dispatch_id = start["receipt"]["canonical_start"], start["receipt"]["assignment"]["dispatch_id"]
            if kind == "job_delivered":
                start["open"] = False
        else:
            canonical = {"id": key, "at": ev["at"]} if kind == "job_started" else None
            dispatch_id = self.watched(ev["game"], route)
        group = canonical["id"] if canonical else key
        receipt = {"received": True, "refuel": None, "litres": None, "paid": None,
                   "assignment": {"dispatch_id": dispatch_id}, "canonical_start": canonical, "group_id": group}
        delivered = kind == "job_delivered"
        transfer = {"id": key, "kind": kind, "game": ev["game"], "at": ev["at"], "received": True, "route": route,
                    "litres": None, "paid": None, "distance_km": ev.get("distance_km") if delivered else None,
                    "income": ev.get("income") if delivered else None, "assignment": receipt["assignment"],
                    "group_id": group, "segment": segment, "cancelled_at": None}
        store[key] = {"receipt": receipt, "transfer": transfer, "open": kind == "job_started" and not start}
        return receipt

    @staticmethod
    def open_start(store, game, route, segment):
        # A tour is the newest undelivered start of the game with the same route (and the same
        # session/tour when both sides name one); repeated starts and the delivery join it.
        for entry in reversed(list(store.values())):
            t = entry["transfer"]
            if entry["open"] and t["game"] == game and t["route"] == route and \
                    (segment is None or t["segment"] is None or t["segment"] == segment):
                return entry
        return None

    def watched(self, game, route):
        for d in self.dispatches.values():
            if d["watching"] and d["game"] == game and route and all(d[k] == route[k] for k in ROUTE[:4]) \
                    and route["cargo"] in (d["cargo"], d["game_cargo"]):
                return d["id"]
        return None

    def fuel(self, b):
        game, profile, saved, litres, paid = b["game"], b["profile"], int(b["saved_us"]), int(b["litres"]), int(b["paid"])
        key = f"fuel:{game}:{profile}:{saved}"
        if key in self.transfers:
            return self.transfers[key]["receipt"]
        prev = self.fuel_totals.get((game, profile))
        # More money paid and no fewer litres than the save before, after pairing, is a refuel.
        refuel = prev is not None and saved > prev[0] and saved >= int(b["paired_us"]) \
            and paid > prev[2] and litres >= prev[1]
        if prev is None or saved > prev[0]:
            self.fuel_totals[(game, profile)] = (saved, litres, paid)
        tour = next((e for e in reversed(list(self.transfers.values()))
                     if e["open"] and e["transfer"]["game"] == game), None)
        group = tour["transfer"]["group_id"] if tour and refuel else key
        receipt = {"received": True, "refuel": refuel, "litres": litres - prev[1] if refuel else None,
                   "paid": paid - prev[2] if refuel else None, "assignment": {"dispatch_id": None},
                   "canonical_start": None, "group_id": group}
        if refuel:
            at = datetime.fromtimestamp(saved / 1e6, timezone.utc).isoformat().replace("+00:00", "Z")
            self.transfers[key] = {"receipt": receipt, "open": False, "transfer": {
                "id": key, "kind": "fuel", "game": game, "at": at, "received": True, "route": None,
                "litres": receipt["litres"], "paid": receipt["paid"], "distance_km": None, "income": None,
                "assignment": None, "group_id": group, "segment": None, "cancelled_at": None}}
        return receipt

    # -- dispatches ----------------------------------------------------------------------------
    def dispatch_action(self, id, action, b):
        if action == "accept":
            if id in self.dispatches:
                return self.dispatches[id]
            if id not in self.offers:
                raise Fail(404, "Dieses Angebot gibt es nicht mehr.")
            self.dispatches[id] = self.offers.pop(id)
            return self.dispatches[id]
        d = self.dispatches.get(id) or self.fail(404, "Auftrag nicht gefunden.")
        if action == "watch":
            d["watching"] = 1
        else:
            if b.get("game") != d["game"]:
                raise Fail(409, "Der vorbereitete Spielstand gehört zu einem anderen Spiel.")
            self.preparations[id] = b
            d["prepared_at"] = now()
        return d

    def pending_job(self, query):
        id, game = int(query["dispatch_id"][0]), query["game"][0]
        d = self.dispatches.get(id)
        if not d or d["game"] != game or d["market"] != "cargo" or d["quicksave_status"] != "pending":
            return {"job": None}
        return {"job": {**d, "dispatch_id": id, "company_id": self.company, "driver_id": self.driver}}

    def job_injected(self, b):
        d = self.dispatches.get(b["dispatch_id"])
        if not d or d["game"] != b["game"] or d["quicksave_status"] not in ("pending", "injected"):
            raise Fail(409, "Für diesen Auftrag wartet kein QuickSave.")
        # Reporting the same QuickSave again is fine; a second, different one is not.
        if self.injected.setdefault(d["id"], b["receipt_id"]) != b["receipt_id"]:
            raise Fail(409, "Für diesen Auftrag wurde schon ein anderer QuickSave gemeldet.")
        d["quicksave_status"] = "injected"
        return {"dispatch_id": d["id"], "quicksave_status": "injected"}

    def sync_catalog(self, game, b):
        depots, cargos = b["depots"], b["cargos"]
        self.catalogs[game] = {"depots": [(x["city"], x["company"]) for x in depots], "cargos": list(cargos)}
        return {"depots": len(depots), "cargos": len(cargos)}

    # -- messages ------------------------------------------------------------------------------
    def message_action(self, id, action, b):
        m = self.messages.get(id) or self.fail(404, "Nachricht nicht gefunden.")
        replies = m.setdefault("replies", [])
        if action == "read":
            through = int(b.get("through_reply_id", 0))
            m["read_at"] = m["read_at"] or now()
            for r in replies:
                if not r["from_driver"] and r["id"] <= through and not r["read_at"]:
                    r["read_at"] = now()
            return m
        if action == "reply":
            body = str(b.get("body", "")).strip()
            if not body:
                raise Fail(422, "Die Antwort ist leer.")
            key = (id, str(b["request_id"]))
            if key not in self.replies_by_request:  # a resent request adds no second reply
                reply = {"id": self.next_id, "body": body, "from_driver": True, "read_at": now()}
                self.next_id += 1
                replies.append(reply)
                self.replies_by_request[key] = reply
            return self.replies_by_request[key]
        # Deleting is refused while a dispatcher reply newer than the one the driver saw exists.
        if any(not r["from_driver"] and r["id"] > int(b.get("through_reply_id", 0)) for r in replies):
            raise Fail(409, "Der Disponent hat inzwischen geantwortet. Nachricht zuerst lesen.")
        del self.messages[id]
        return {"deleted": id}

    @staticmethod
    def fail(status, text):
        raise Fail(status, text)

    # -- routing -------------------------------------------------------------------------------
    def handle(self, method, path, query, headers, body):
        if headers.get("Authorization") != "Bearer " + self.token:
            raise Fail(401, "Fahrer-Token ungültig oder widerrufen.")
        path = path.strip("/")
        if method == "GET":
            if path == "api/v1/device/dispatches":
                return self.inbox(query, headers.get("X-CALLAREL-Quicksave", "1"))
            if path == "api/driver/pending-job":
                return self.pending_job(query)
            raise Fail(404, "Unbekannter Pfad.")
        b = json.loads(body or b"{}")
        if not isinstance(b, dict):
            raise Fail(400, "JSON-Objekt erwartet.")
        if path == "api/v1/device/events":
            return self.event(b)
        if path == "api/v1/device/fuel":
            return self.fuel(b)
        if path == "api/driver/job-injected":
            return self.job_injected(b)
        if m := re.fullmatch(r"api/v1/device/dispatches/(\d+)/(watch|accept|preparation)", path):
            return self.dispatch_action(int(m[1]), m[2], b)
        if m := re.fullmatch(r"api/v1/device/messages/(\d+)/(read|reply|delete)", path):
            return self.message_action(int(m[1]), m[2], b)
        if m := re.fullmatch(r"api/(ets2|ats)/sync-catalog", path):
            return self.sync_catalog(m[1], b)
        raise Fail(404, "Unbekannter Pfad.")


class Handler(BaseHTTPRequestHandler):
    dashboard = None

    def serve(self, method):
        url = urlsplit(self.path)
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0)) if method == "POST" else b""
        try:
            with self.dashboard.lock:
                status, reply = 200, self.dashboard.handle(method, url.path, parse_qs(url.query), self.headers, body)
        except Fail as f:
            status, reply = f.status, {"error": f.text}
        except json.JSONDecodeError:
            status, reply = 400, {"error": "Ungültiges JSON."}
        except (KeyError, IndexError, TypeError, ValueError) as e:
            status, reply = 422, {"error": f"Feld fehlt oder ist ungültig: {e}"}
        data = json.dumps(reply, ensure_ascii=False).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        self.serve("GET")

    def do_POST(self):
        self.serve("POST")


def main():
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8080
    seed = sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "seed.json")
    with open(seed, encoding="utf-8") as f:
        Handler.dashboard = Dashboard(json.load(f))
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    print(f"Dashboard-Stand-in auf http://127.0.0.1:{server.server_address[1]}", flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
