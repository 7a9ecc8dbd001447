#!/usr/bin/env python3
"""Stand-in for the WeChat Channels live console page (视频号直播控制台) and its dashboard API.

LiveCoachSession.CaptureAsync reads this page over the DevTools protocol (Chrome on port 9222),
and WeChatDashboardApiProbe watches the JSON responses the page fetches from /api/live/*.
The room follows a JSONL script: each line {"at": seconds since start, ...} sets title,
session_id, status, channel, identity, method, viewers, total_viewers, likes, heat, follows,
impressions, commerce and online (list of {user, level}), and appends comments
({user, level, badges, text}) and gifts ({user, level, gift, count, value}). A new session_id
starts a fresh room (comments and gifts cleared; "elapsed" seconds already live).

Usage: server.py SCRIPT.jsonl [--port 8765]
"""
import json
import sys
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from pathlib import Path

HERE = Path(__file__).resolve().parent
SCRIPT = [json.loads(line) for line in Path(sys.argv[1]).read_text(encoding="utf-8").splitlines() if line.strip()]
PORT = int(sys.argv[sys.argv.index("--port") + 1]) if "--port" in sys.argv else 8765
START = time.time()


def room_at(elapsed):
    """The room after every script line up to `elapsed` seconds."""
    room = {"title": "", "session_id": "", "status": "未开播", "channel": "", "identity": "主播", "method": "电脑直播",
            "viewers": 0, "total_viewers": 0, "likes": 0, "heat": 0, "follows": 0, "impressions": 0,
            "commerce": "", "online": [], "comments": [], "gifts": [], "started": START, "peak": 0}
    for line in sorted(SCRIPT, key=lambda item: item.get("at", 0)):
        if line.get("at", 0) > elapsed:
            break
        if line.get("session_id", room["session_id"]) != room["session_id"]:
            room.update(comments=[], gifts=[], peak=0, started=START + line.get("at", 0) - line.get("elapsed", 0))
        for key, value in line.items():
            if key in ("comments", "gifts"):
                room[key] = room[key] + [dict(item, at=line.get("at", 0)) for item in value]
            elif key in room and key != "started":
                room[key] = value
        room["peak"] = max(room["peak"], room["viewers"])
    return room


def clock(seconds):
    seconds = max(0, int(seconds))
    return "%02d:%02d:%02d" % (seconds // 3600, seconds % 3600 // 60, seconds % 60)


def page_state(room):
    totals = {}
    for gift in room["gifts"]:
        per_user = totals.setdefault(gift["user"], {"user": gift["user"], "level": gift.get("level", 0), "value": 0, "gifts": {}})
        per_user["value"] += gift["value"]
        per_user["gifts"][gift["gift"]] = per_user["gifts"].get(gift["gift"], 0) + gift.get("count", 1)
    wecoin = sum(gift["value"] for gift in room["gifts"])
    return dict(room, duration=clock(time.time() - room["started"]),
                start_time=time.strftime("%Y-%m-%d %H:%M:%S", time.localtime(room["started"])),
                gift_count=sum(gift.get("count", 1) for gift in room["gifts"]), revenue=round(wecoin / 10, 1),
                comments=room["comments"][-30:], recent_gifts=room["gifts"][-10:],
                rank=sorted(totals.values(), key=lambda item: -item["value"])[:10],
                session_gifts=[{"user": t["user"], "level": t["level"], "gift": name, "count": count,
                                "value": sum(g["value"] for g in room["gifts"] if g["user"] == t["user"] and g["gift"] == name)}
                               for t in totals.values() for name, count in t["gifts"].items()])


def dashboard(name, now):
    """Dashboard figures computed from the room now and a minute ago."""
    room, before = room_at(now - START), room_at(now - START - 60)
    same = before["session_id"] == room["session_id"]
    commenters = {c["user"] for c in room["comments"]}
    minute = int(now // 60 * 60)
    new_watch = room["total_viewers"] - (before["total_viewers"] if same else 0)
    leave = max(0, new_watch - (room["viewers"] - (before["viewers"] if same else 0)))
    point = lambda value: [{"timestampSeconds": minute - 60, "value": 0}, {"timestampSeconds": minute, "value": value}]
    wecoin = sum(g["value"] for g in room["gifts"])
    comment_rate = round(len(room["comments"]) / max(1, room["total_viewers"]), 4)
    if name == "info":
        data = {"isLiving": room["status"] == "直播中", "tagName": "聊天", "isShoppingEnabled": bool(room["commerce"]),
                "liveObjectId": room["session_id"], "exportId": "export_" + room["session_id"],
                "liveCreateTime": int(room["started"]), "anchorNickname": room["channel"], "liveDescription": room["title"]}
    elif name == "overview":
        data = {"currentOnlineWatchUv": room["viewers"], "cumulativeWatchUv": room["total_viewers"],
                "cumulativeWatchPv": room["total_viewers"], "cumulativeNewFollowUv": room["follows"],
                "cumulativeCommentUv": len(commenters), "cumulativeCommentPv": len(room["comments"]),
                "cumulativeRewardUv": len({g["user"] for g in room["gifts"]}), "cumulativeHotQuota": room["heat"],
                "cumulativeLikePv": room["likes"], "peakOnlineWatchUv": room["peak"],
                "impressionUv": room["impressions"], "impressionPv": room["impressions"]}
    elif name == "trend":
        data = {"stepSeconds": "60", "onlineWatchUv": point(room["viewers"]), "newWatchUv": point(new_watch),
                "leavedWatchUv": point(leave), "likePv": point(room["likes"] - (before["likes"] if same else 0)),
                "commentUv": point(len(commenters - ({c["user"] for c in before["comments"]} if same else set()))),
                "hotQuota": point(room["heat"] - (before["heat"] if same else 0))}
    elif name == "message":
        data = {"messageCount": len(room["comments"]), "onlineContactCount": room["viewers"], "liveId": room["session_id"],
                "liveStatus": 1 if room["status"] == "直播中" else 2, "likeCount": room["likes"], "heatValue": room["heat"],
                "rewardTotalAmountInWecoin": wecoin, "rewardTotalAmountInHeat": wecoin, "newPkMicInfoCount": 0,
                "newPkMicInfoForBoardCount": 0}
    elif name == "content":
        data = {"commentRate": {"windowMinutes": 5, "lastWindowValue": "%.2f%%" % (comment_rate * 100), "totalValue": comment_rate},
                "likeRate": {"windowMinutes": 5, "lastWindowValue": round(room["likes"] / max(1, room["total_viewers"]), 4)}}
    else:
        return None
    return {"errCode": 0, "data": data}


class Handler(BaseHTTPRequestHandler):
    def send(self, body, kind):
        raw = body.encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(raw)))
        self.send_header("Cache-Control", "no-store")
        self.end_headers()
        self.wfile.write(raw)

    def do_GET(self):
        path = self.path.split("?")[0]
        if path == "/":
            self.send((HERE / "index.html").read_text(encoding="utf-8"), "text/html; charset=utf-8")
        elif path == "/api/room":
            self.send(json.dumps(page_state(room_at(time.time() - START)), ensure_ascii=False), "application/json")
        elif path.startswith("/api/live/") and (figures := dashboard(path[10:], time.time())) is not None:
            self.send(json.dumps(figures, ensure_ascii=False), "application/json")
        else:
            self.send_error(404)

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    print("live page stand-in on http://127.0.0.1:%d/" % PORT, flush=True)
    ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
