#!/usr/bin/env python3
"""Stand-in for the Doubao model API on Volcengine Ark (OpenAI-style POST /chat/completions).

LiveCoachAI.Windows (FastCoachAnalyzer, LiveBigBoardAnalyzer) posts {"model", "messages":[system,
user], "max_tokens", "temperature", "thinking"} with "Authorization: Bearer KEY". This server
answers each request from that request alone: the task named at the head of the system prompt
(【提词主句】 main line, 【主句重写】 rewrite, 【方向建议】/【方向修复】 directions, 【直播大屏】 big-board
report) picks the answer's JSON shape, and the viewer names, comment text, question and facts found
in the user JSON fill it. Usage counts come from the text lengths. Wrong or missing key: 401.

Usage: model_server.py --port 8790 --key KEY [--host 127.0.0.1]
Then point the app at it: DOUBAO_BASE_URL=http://127.0.0.1:8790 DOUBAO_API_KEY=KEY
"""
import argparse
import json
import re
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

import vision  # local vision model stand-in (LocalVisionSemanticService)

NAME_KEYS = ("name", "nickname", "user", "viewer", "姓名")
TEXT_KEYS = ("text", "comment", "content", "question", "evidence", "证据", "原话")
LEVEL = re.compile(r"(?i)\s*lv\.?\s*\d+\s*")
SPEAKER = re.compile(r"^([^:：]{1,24})[:：]\s*(.+)$")
CLAUSE_SPLIT = re.compile(r"[，,。！!？?；;…]+")


class Chat:
    """One chat request: the system prompt, the user text (and its JSON if it is JSON), images."""

    def __init__(self, body):
        self.body = body
        self.system, self.user, self.images = "", "", []
        for message in body.get("messages") or []:
            parts = message.get("content")
            parts = parts if isinstance(parts, list) else [{"type": "text", "text": parts or ""}]
            text = "".join(p.get("text", "") for p in parts if p.get("type") == "text")
            self.images += [p for p in parts if p.get("type") == "image_url"]
            if message.get("role") == "system":
                self.system += text
            elif message.get("role") == "user":
                self.user += text
        try:
            self.data = json.loads(self.user)
        except ValueError:
            self.data = {}
        self.facts = Facts(self.data)


class Facts:
    """Names, comments, the question and the stated facts found anywhere in the user JSON."""

    def __init__(self, data):
        self.names, self.comments, self.facts, self.question, self.mode = [], [], [], "", ""
        for key, value in walk(data):
            low = key.lower()
            if low == "question_mode":
                self.mode = value
            elif "fact" in low:
                self.facts.append(value)
            elif "question" in low and not self.question:
                self.question = value
            elif any(k in low for k in NAME_KEYS) and not any(k in low for k in TEXT_KEYS[:3]) and len(value) <= 24:
                self.add_name(value)
            elif any(k in low for k in TEXT_KEYS):
                said = SPEAKER.match(value)
                self.add_name(said.group(1) if said and "comment" in low else "")
                self.comments.append(said.group(2) if said else value)
        self.name = self.names[0] if self.names else ""
        self.comment = next((c for c in self.comments if c), self.question)

    def add_name(self, name):
        name = LEVEL.sub("", name).strip()
        if name and name not in self.names:
            self.names.append(name)


def walk(node, key=""):
    """(key, string) pairs of a JSON value; list items carry their list's key."""
    if isinstance(node, dict):
        for k, v in node.items():
            yield from walk(v, str(k))
    elif isinstance(node, list):
        for item in node:
            yield from walk(item, key)
    elif isinstance(node, str) and node.strip():
        yield key, node.strip()


def clause(text, avoid=(), limit=24):
    """The comment cut to its clauses that contain no avoided term, at most `limit` chars."""
    kept = [c.strip("* ") for c in CLAUSE_SPLIT.split(text) if c.strip("* ") and not any(a in c for a in avoid)]
    return "，".join(kept)[:limit]


def main_line(chat, variant=0, avoid=()):
    f = chat.facts
    event = re.search(r"事件：([^（。]+)(?:（(\w+)）)?", chat.system)
    kind = event.group(2) or "" if event else ""
    name = "" if "boundary" in kind else f.name
    said, question = clause(f.comment.removeprefix(f.name), avoid), clause(f.question, avoid, 30)
    if "boundary" in kind:
        line = f"收到，不打扰你，{CLAUSE_SPLIT.split(said)[-1] or '我们接着聊'}。"
    elif f.mode == "known_fact" and f.facts and question:
        line = f"{name}，你问{question}——{clause(f.facts[0], avoid, 40)}。"
    elif f.mode == "open_boundary" and question:
        line = f"{name}，「{question}」这个我现在说不准，你先说说你怎么看？"
    elif f.mode == "current_preference" and question:
        line = f"{name}问「{question}」，我说说此刻的感觉，你们也说说自己的？"
    elif f.mode == "general_explanation" and question:
        line = f"{name}问「{question}」，我按我的理解简单说两句。"
    elif ("gift" in kind or "support" in kind) and said:
        line = f"谢谢{name}，「{said}」这份心意我收到了。"
    elif said and variant % 2 == 0:
        line = f"{name}，你说的「{said}」我看到了，我们就接着聊这个。"
    elif said:
        line = f"谢谢{name}，「{said}」这句我接住了，大家也一起聊聊？"
    else:
        line = f"大家都在，{event.group(1) if event else '这会儿'}我们接着往下聊。"
    for term in avoid:
        line = line.replace(term, "")
    return line.replace("谢谢，", "谢谢大家，").lstrip("，")[:80]


def answer_main(chat):
    return json.dumps({"teleprompter_line": main_line(chat)}, ensure_ascii=False)


def answer_rewrite(chat):
    avoid = re.findall(r"不要出现「([^」]+)」", chat.system)
    return json.dumps({"teleprompter_line": main_line(chat, variant=1, avoid=avoid)}, ensure_ascii=False)


def answer_directions(chat):
    f = chat.facts
    who, said = f.name or "大家", clause(f.comment) or clause(f.question) or "刚才的话题"
    return json.dumps({
        "immediate_benefit": f"{who}聊到「{said}」，正等回应"[:42],
        "follow_up_direction": f"接住这句，{who}会觉得被认真听见，更愿意留下来聊"[:54],
        "delivery_cue": f"真诚温暖{40 + len(said) % 30}%｜先接住{who}再展开"[:54],
        "directions": [{
            "direction_type": "one_to_one" if f.name else "person_to_room",
            "applicable_when": f"{who}还在评论区",
            "action_text": f"先回应「{said}」，再顺着问一个小问题",
            "example_text": f"{who}，{said}这个我也想听你多说说。",
            "rank": 1}]}, ensure_ascii=False)


LABELS = {"realtime_viewers": "在线人数", "cumulative_watch_uv": "累计观看", "heat": "热度",
          "session_gift_heat": "礼物热度", "cumulative_comment_pv": "评论数", "new_follow_uv": "新增关注"}


def answer_big_board(chat):
    data = chat.data if isinstance(chat.data, dict) else {}
    live, changes = data.get("live") or {}, data.get("recent_room_changes") or {}
    deltas = {k: v for k, v in (changes.get("delta_since_baseline") or {}).items() if isinstance(v, (int, float))}
    window = changes.get("window_seconds", 0)
    comments = [clause(SPEAKER.sub(r"\2", c)) for c in data.get("recent_comments") or [] if isinstance(c, str)][-2:]
    previous = (data.get("previous_report") or {}).get("headline", "")
    return json.dumps({
        "headline": f"在线{live.get('viewers', 0)}人，近{window}秒热度{deltas.get('heat', 0):+}",
        "room_state": f"{live.get('status', '')}，点赞{live.get('likes', 0)}，礼物{live.get('gifts', 0)}",
        "key_changes": [f"{LABELS.get(k, k)}{v:+}" for k, v in deltas.items()],
        "opportunities": [f"评论在聊「{c}」，可以接着展开" for c in comments],
        "risks": [f"{LABELS.get(k, k)}下降{-v}" for k, v in deltas.items() if v < 0],
        "next_actions": [f"上一份报告是「{previous}」，对照看变化" if previous else f"先稳住在线{live.get('viewers', 0)}人的节奏，下一份报告再对照变化"],
    }, ensure_ascii=False)


ANSWERERS = [
    (vision.accepts, vision.answer),
    (lambda chat: "【主句重写】" in chat.system, answer_rewrite),
    (lambda chat: "【提词主句】" in chat.system, answer_main),
    (lambda chat: "【方向建议】" in chat.system or "【方向修复】" in chat.system, answer_directions),
    (lambda chat: "【直播大屏】" in chat.system, answer_big_board),
]


def tokens(text):
    return max(1, (len(text.encode("utf-8")) + 3) // 4)


def chat_completions(body):
    chat = Chat(body)
    content = next(answer(chat) for accepts, answer in ANSWERERS if accepts(chat))
    prompt, completion = tokens(chat.system + chat.user), tokens(content)
    return 200, {
        "choices": [{"message": {"content": content}}],
        "usage": {"prompt_tokens": prompt, "completion_tokens": completion, "total_tokens": prompt + completion},
    }


ROUTES = {"/chat/completions": chat_completions, "/api/v3/chat/completions": chat_completions}


class Handler(BaseHTTPRequestHandler):
    key = ""

    def do_POST(self):
        route = ROUTES.get(self.path.split("?")[0].rstrip("/"))
        if route is None:
            return self.reply(404, {"error": {"message": f"no route {self.path}", "type": "not_found"}})
        if self.headers.get("Authorization", "") != f"Bearer {self.key}":
            return self.reply(401, {"error": {"message": "invalid api key", "type": "invalid_request_error", "code": "AuthenticationError"}})
        self.reply(*route(json.loads(self.rfile.read(int(self.headers["Content-Length"])))))

    def reply(self, status, payload):
        data = json.dumps(payload, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


def main():
    parser = argparse.ArgumentParser(description="Doubao/Ark chat completions stand-in")
    parser.add_argument("--port", type=int, required=True)
    parser.add_argument("--key", required=True)
    parser.add_argument("--host", default="127.0.0.1")
    args = parser.parse_args()
    Handler.key = args.key
    server = ThreadingHTTPServer((args.host, args.port), Handler)
    server.daemon_threads = True
    print(f"model stand-in listening on http://{args.host}:{args.port}", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
