"""Stand-in for the save-game adapter's ets2_dispatcher.py (the real one edits the games' binary QuickSaves).

catalog: reads depots and cargos from the newest <home>/profiles/<hex>/save/quicksave/game.sii (written after
         --process-start if given) and prints {"status":"catalog",...}; none → code "no_quicksave", exit 1.
watch:   prints {"status":"waiting_for_quicksave"}, waits for a QuickSave newer than --since-ns (ends when stdin
         closes with --parent-stdin, or at --timeout), offers the job (route, cargo, urgency, unit count) at the
         source depot's cargo market in it, writes the --receipt file and prints the same ready_to_load line.
Errors: {"status":"error","error":"German text"} as the last line and exit 1. Python 3 standard library only.
The plain-text game.sii form is the one described at the top of prepare_slot.py:
  company : company.volatile.<company>.<city> {
   job_offer[]: <dest company>.<dest city> cargo.<cargo> <urgency 0-2> <unit count>
  }
"""
import argparse, glob, json, os, re, sys, threading, time

p = argparse.ArgumentParser()
p.add_argument("command", choices=("catalog", "watch"))
p.add_argument("--game", required=True)
p.add_argument("--home", required=True)
p.add_argument("--process-start", type=float)
p.add_argument("--since-ns", type=int, default=0)
p.add_argument("--dispatch-id", type=int)
p.add_argument("--timeout", type=float, default=3600)
p.add_argument("--parent-stdin", action="store_true")
p.add_argument("--urgency", type=int, default=0)
p.add_argument("--unit-count", type=int, default=1)
for name in ("key", "receipt", "source-city", "source-company", "dest-city", "dest-company", "cargo", "base-cargo"):
    p.add_argument("--" + name)
a = p.parse_args()


def out(result, code=0):
    print(json.dumps(dict(result, game=a.game), ensure_ascii=False), flush=True)
    if code:
        sys.exit(code)


def fail(message):
    out({"status": "error", "error": message}, 1)


def newest(after_ns):
    """The newest QuickSave of a profile with an even-length hex id, written after after_ns."""
    found = [(os.stat(f).st_mtime_ns, f) for f in glob.glob(os.path.join(glob.escape(a.home), "profiles", "*", "save", "quicksave", "game.sii"))
             if re.fullmatch(r"(?:[0-9A-Fa-f]{2})+", f.split(os.sep)[-4])]
    found = [item for item in found if item[0] > after_ns]
    return max(found)[1] if found else None


def read(path):
    with open(path, encoding="utf-8-sig", errors="replace") as f:
        text = f.read()
    if not text.lstrip().startswith("SiiNunit"):
        fail("Der QuickSave ist nicht lesbar (verschlüsselt oder kein game.sii).")
    return text.splitlines()


def companies(lines):
    """(line index, company, city) of every company unit."""
    for i, line in enumerate(lines):
        m = re.fullmatch(r"\s*company : company\.volatile\.([^.\s]+)\.([^.\s]+) \{\s*", line)
        if m:
            yield i, m[1], m[2]


started = int(a.process_start) * 10**9 - 1 if a.process_start is not None else -1
if a.command == "catalog":
    save = newest(started)
    if save is None:
        out({"status": "error", "code": "no_quicksave", "error": f"Kein {a.game.upper()}-QuickSave gefunden."}, 1)
    lines = read(save)
    depots = [{"city": city, "company": company} for _, company, city in companies(lines)]
    cargos = sorted({l.split(":", 1)[1].split()[1].removeprefix("cargo.")
                     for l in lines if l.strip().startswith("job_offer[]:") and len(l.split()) > 2})
    out({"status": "catalog", "depots": depots, "cargos": cargos})
    sys.exit(0)

out({"status": "waiting_for_quicksave"})
closed = threading.Event()
if a.parent_stdin:
    # The app closes this pipe when it stops waiting; EOF ends the watch. A raw read holds no stdin
    # buffer lock, so exiting while this thread still reads cannot abort the interpreter.
    threading.Thread(target=lambda: (all(iter(lambda: os.read(0, 4096), b"")), closed.set()), daemon=True).start()
deadline = time.monotonic() + a.timeout
seen = None
while True:
    save = newest(max(a.since_ns, started))
    if save:
        # The game may still be writing: the file is taken once its mtime and size held for one poll.
        state = (save, os.stat(save).st_mtime_ns, os.stat(save).st_size)
        if state == seen:
            break
        seen = state
    if closed.wait(0.3):
        fail("Das Warten auf den QuickSave wurde beendet.")
    if time.monotonic() > deadline:
        fail("Kein neuer QuickSave innerhalb der Wartezeit.")

lines = read(save)
target, cargo = f"{a.dest_company}.{a.dest_city}", f"cargo.{a.cargo}"
depot = next((i for i, company, city in companies(lines) if (company, city) == (a.source_company, a.source_city)), None)
if depot is None:
    fail(f"Das Startdepot {a.source_company} in {a.source_city} fehlt im QuickSave.")
end = next(j for j in range(depot + 1, len(lines)) if lines[j].strip() == "}")
# An older offer of the same route and cargo is replaced by this job.
lines[depot + 1:end] = [f" job_offer[]: {target} {cargo} {a.urgency} {a.unit_count}"] + [
    l for l in lines[depot + 1:end] if not (l.strip().startswith("job_offer[]:") and l.split()[1:3] == [target, cargo])]
temp = save + ".tmp"
with open(temp, "w", encoding="utf-8", newline="\n") as f:
    f.write("\n".join(lines) + "\n")
os.replace(temp, save)
stat = os.stat(save)
result = {"status": "ready_to_load", "dispatch_id": a.dispatch_id, "key": a.key,
          "game_cargo": a.cargo if a.base_cargo else None,
          "note": f"Eingetragen: {a.cargo} von {a.source_company} ({a.source_city}) nach {a.dest_company} ({a.dest_city}).",
          "save_path": os.path.abspath(save), "save_size": stat.st_size, "save_mtime_ns": stat.st_mtime_ns}
os.makedirs(os.path.dirname(os.path.abspath(a.receipt)), exist_ok=True)
with open(a.receipt + ".tmp", "w", encoding="utf-8") as f:
    json.dump(dict(result, game=a.game), f, ensure_ascii=False)
os.replace(a.receipt + ".tmp", a.receipt)
out(result)
