#!/usr/bin/env python3
"""Stand-in for ScrollShot's browser extension. It speaks the bridge protocol of ScrollShot
(http://127.0.0.1:32189): GET /hello for the token, POST /poll for commands, POST /result with each
answer, and carries out prepare / scroll / position / restore on a page simulated from its options."""
import argparse, json, time, urllib.error, urllib.request, uuid

parser = argparse.ArgumentParser(description=__doc__)
parser.add_argument("--url", default="https://example.com/long-page")
parser.add_argument("--page-height", type=float, default=6000)
parser.add_argument("--viewport-height", type=float, default=800)
parser.add_argument("--sticky", type=int, default=1)
parser.add_argument("--fixed", type=int, default=1)
parser.add_argument("--moving", type=int, default=0)
parser.add_argument("--video", type=int, default=0)
parser.add_argument("--bridge", default="http://localhost:32189")
options = parser.parse_args()

client = uuid.uuid4().hex
position = 0.0
sessions = {}  # session id -> position before prepare


def call(path, body=None):
    request = urllib.request.Request(options.bridge + path, headers={"X-ScrollShot-Client": "v1"},
                                     data=None if body is None else json.dumps(body).encode("utf-8"),
                                     method="GET" if body is None else "POST")
    with urllib.request.urlopen(request, timeout=10) as response:
        return json.loads(response.read().decode("utf-8"))


def carry_out(action, args):
    global position
    if action == "prepare":
        sessions[args["id"]] = position
        return {"viewportHeight": options.viewport_height, "sticky": options.sticky, "fixed": options.fixed,
                "motion": options.moving, "video": options.video}
    if args.get("session") not in sessions:
        raise ValueError("unknown session")
    if action == "scroll":
        position = max(0.0, min(options.page_height - options.viewport_height, position + float(args["pixels"])))
        return {"position": position}
    if action == "position":
        return {"position": position}
    if action == "restore":
        position = sessions.pop(args["session"])
        return {"restored": True}
    raise ValueError("unknown action " + action)


token = None
while True:
    try:
        if token is None:
            token = call("/hello")["token"]
            print("hello: connected as", client, flush=True)
            polls = 0
        command = call("/poll", {"token": token, "client": client, "url": options.url})["command"]
        polls += 1
        if polls == 1:
            print("poll: waiting for commands for", options.url, flush=True)
        if command:
            answer = {"token": token, "client": client, "id": command["id"]}
            try:
                answer["result"] = carry_out(command["action"], command["args"])
            except Exception as error:
                answer["error"] = str(error)
            print(command["action"], json.dumps(command["args"], sort_keys=True), "->", answer.get("result", answer.get("error")), flush=True)
            call("/result", answer)
    except (urllib.error.URLError, ConnectionError, OSError):
        # ScrollShot is not running, or restarted with a new token: say hello again.
        token = None
        time.sleep(1)
