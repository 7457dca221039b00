"""Stand-in for the save-game adapter's prepare_slot.py (the real one edits the games' binary saves).

It copies the chosen game.sii into a new save slot folder beside it (save/fahrer_<key>/game.sii + info.sii),
enters the route's job there and prints one PreparedSlot JSON line; errors go to stderr with exit 1.
Freight market: the job becomes the player's current_job. Cargo market (market_reload): the source depot
must offer the route in its cargo market; a missing offer is added (offer_restored) and the slot gets a
reload id. Python 3 standard library only.

Plain-text game.sii form shared with ets2_dispatcher.py (SII-like, one unit per block):
  SiiNunit
  {
  economy : _nameless.economy {
   total_fuel_litres: 1200
   total_fuel_price: 3000
  }
  company : company.volatile.<company>.<city> {
   job_offer[]: <dest company>.<dest city> cargo.<cargo> <urgency 0-2> <unit count>
  }
  player : _nameless.player {
   current_job: <source company>.<source city> <dest company>.<dest city> cargo.<cargo>
   market_reload: <uuid>
  }
  }
"""
import argparse, glob, json, os, re, subprocess, sys, tempfile, time, uuid

p = argparse.ArgumentParser()
for name in ("game", "market", "key", "source-city", "source-company", "dest-city", "dest-company", "cargo"):
    p.add_argument("--" + name, required=True)
for name in ("game-cargo", "save", "active-home", "process-start", "dispatch-id", "decoder"):
    p.add_argument("--" + name)
a = p.parse_args()


def fail(message):
    print(message, file=sys.stderr)
    sys.exit(1)


def block(lines, kind, name=None):
    """Index of the unit's opening line and of its closing brace, or None."""
    for i, line in enumerate(lines):
        m = re.fullmatch(r"\s*(\w+) : (\S+) \{\s*", line)
        if m and m[1] == kind and (name is None or m[2] == name):
            return i, next(j for j in range(i + 1, len(lines)) if lines[j].strip() == "}")
    return None


save = a.save
if save is None:
    # The newest save of any profile written since the game process started; slots written here don't count.
    start = float(a.process_start or 0)
    saves = [f for f in glob.glob(os.path.join(glob.escape(a.active_home), "profiles", "*", "save", "*", "game.sii"))
             if os.path.getmtime(f) >= start and not f.split(os.sep)[-2].startswith("fahrer_")]
    if not saves:
        fail(f"Kein {a.game}-Spielstand seit dem Spielstart gefunden. Im Spiel speichern und erneut versuchen.")
    save = max(saves, key=os.path.getmtime)
if not os.path.isfile(save):
    fail(f"Spielstand nicht gefunden: {save}")
with open(save, "rb") as f:
    data = f.read()
if data[:4] in (b"ScsC", b"BSII"):
    if not a.decoder:
        fail("Der Spielstand ist verschlüsselt und kein Decoder ist eingerichtet (CALLAREL_DECODER).")
    with tempfile.TemporaryDirectory() as temp:
        decoded = os.path.join(temp, "game.sii")
        if subprocess.run([a.decoder, save, decoded], capture_output=True).returncode != 0 or not os.path.exists(decoded):
            fail("Der Decoder konnte den Spielstand nicht lesen.")
        with open(decoded, "rb") as f:
            data = f.read()
text = data.decode("utf-8-sig", "replace")
if not text.lstrip().startswith("SiiNunit"):
    fail("Die gewählte Datei ist kein lesbarer Spielstand (game.sii).")
lines = text.splitlines()

cargo = a.game_cargo or a.cargo
source = f"{a.source_company}.{a.source_city}"
target = f"{a.dest_company}.{a.dest_city}"
for company, city in ((a.source_company, a.source_city), (a.dest_company, a.dest_city)):
    if block(lines, "company", f"company.volatile.{company}.{city}") is None:
        fail(f"Das Depot {company} in {city} gibt es in diesem Spielstand nicht.")
player = block(lines, "player")
if player is None:
    fail("Im Spielstand fehlt der Spielerblock.")

# The player fields are entered first, so the company block's line numbers stay valid afterwards.
start, end = player
fields = [l for l in lines[start + 1:end] if l.split(":")[0].strip() not in ("current_job", "market_reload")]
result = {"game": a.game, "route": {"source_city": a.source_city, "source_company": a.source_company,
          "dest_city": a.dest_city, "dest_company": a.dest_company, "cargo": a.cargo},
          "market": a.market, "game_cargo": a.game_cargo}
if a.market == "cargo":
    reload_id = str(uuid.uuid4())
    lines[start + 1:end] = fields + [f" market_reload: {reload_id}"]
    start, end = block(lines, "company", f"company.volatile.{source}")
    matches = any(l.split(":", 1)[1].split()[:2] == [target, f"cargo.{cargo}"]
                  for l in lines[start + 1:end] if l.strip().startswith("job_offer[]:"))
    if not matches:
        lines.insert(start + 1, f" job_offer[]: {target} cargo.{cargo} 0 1")
    result.update(preparation_kind="market_reload", reload_id=reload_id, selected_offer_matches=matches,
                  offer_restored=not matches,
                  note="Die Fracht im Frachtmarkt des Startdepots annehmen." if matches else
                  "Die Fracht fehlte im Frachtmarkt und wird am Startdepot wieder angeboten.")
else:
    lines[start + 1:end] = fields + [f" current_job: {source} {target} cargo.{cargo}"]
    result["note"] = "Der Auftrag ist im Spielstand als aktueller Auftrag eingetragen."

name = (f"Auftrag #{a.dispatch_id}" if a.dispatch_id else f"Fahrer-App {a.key[:8]}") + f" {a.source_city} – {a.dest_city}"
# The same key (one dispatch on one server) always reuses its slot folder.
folder = os.path.join(os.path.dirname(os.path.dirname(os.path.abspath(save))), "fahrer_" + a.key[:16])
os.makedirs(folder, exist_ok=True)
with open(os.path.join(folder, "game.sii"), "w", encoding="utf-8", newline="\n") as f:
    f.write("\n".join(lines) + "\n")
with open(os.path.join(folder, "info.sii"), "w", encoding="utf-8", newline="\n") as f:
    f.write(f'SiiNunit\n{{\nsave_container : _nameless.save {{\n name: "{name}"\n time: {int(time.time())}\n}}\n}}\n')
result["name"] = name
print(json.dumps(result, ensure_ascii=False))
