/* Report page: the same script serves the standalone export (data embedded in the page) and
   the local server (data fetched from /api). Inside the app's WebView it talks to ReportView. */
(function () {
  "use strict";
  var embedded = document.documentElement.getAttribute("data-source") === "embedded";
  var webview = window.chrome && window.chrome.webview;
  var state = { report: null, previous: null, images: {}, lang: "fr", fixes: {} };

  function el(tag, attrs) {
    var e = document.createElement(tag);
    for (var k in (attrs || {})) {
      if (k === "text") e.textContent = attrs[k];
      else if (k === "cls") e.className = attrs[k];
      else if (k.indexOf("on") === 0) e.addEventListener(k.slice(2), attrs[k]);
      else e.setAttribute(k, attrs[k]);
    }
    for (var i = 2; i < arguments.length; i++) {
      var c = arguments[i];
      if (c == null) continue;
      e.appendChild(typeof c === "string" ? document.createTextNode(c) : c);
    }
    return e;
  }
  function t(key) { var d = window.I18N[state.lang] || window.I18N.fr; return key.split(".").reduce(function (o, k) { return o && o[k]; }, d) || key; }
  function loc(text) { return !text ? "" : (text[state.lang] || text.fr || Object.keys(text).map(function (k) { return text[k]; })[0] || ""); }
  function label(key, value) { return t(key) + (state.lang === "fr" ? " : " : ": ") + value; }
  function post(msg) { if (webview) webview.postMessage(msg); }
  function bytes(n) {
    if (n == null) return "?";
    var u = state.lang === "fr" ? ["o", "Ko", "Mo", "Go", "To"] : ["B", "KB", "MB", "GB", "TB"], i = 0;
    while (n >= 1024 && i < u.length - 1) { n /= 1024; i++; }
    return (i ? n.toFixed(1) : String(n)) + " " + u[i];
  }
  function imageSrc(file) { return embedded ? state.images[file] : "/img/hw/" + encodeURIComponent(file); }
  function logoSrc() { var l = document.getElementById("dd-logo"); return l ? l.getAttribute("data-src") : "/logo.svg"; }

  function load() {
    if (embedded) {
      var d = JSON.parse(document.getElementById("dd-data").textContent);
      var img = document.getElementById("dd-img");
      state.images = img ? JSON.parse(img.textContent) : {};
      return Promise.resolve({ report: d.report, previous: d.previous });
    }
    var id = new URLSearchParams(location.search).get("id");
    return fetch(id ? "/api/report/" + encodeURIComponent(id) : "/api/current").then(function (r) {
      return r.ok ? r.json().then(function (d) { return { report: d.hw, previous: d.bench }; }) : { report: null, previous: null };
    });
  }

  function header() {
    var r = state.report, tools = el("div", { cls: "tools" });
    if (webview) {
      tools.appendChild(el("button", { text: t("pdf"), onclick: function () { post({ type: "pdf" }); } }));
      var sel = el("select", { "aria-label": t("theme"), onchange: function () { post({ type: "theme", theme: sel.value }); } },
        el("option", { value: "system", text: "Auto" }), el("option", { value: "light", text: "☀" }), el("option", { value: "dark", text: "☾" }));
      tools.appendChild(sel);
    }
    return el("header", null, el("img", { src: logoSrc(), alt: "" }), el("h1", { text: t("title") }),
      r ? el("div", { cls: "meta", text: [r.meta.machineName, new Date(r.meta.createdUtc).toLocaleString(state.lang), r.meta.profile].filter(Boolean).join(" · ") }) : null,
      tools);
  }

  function score() {
    var s = state.report.score;
    if (!s) return null;
    var cats = el("div", { cls: "cats" });
    Object.keys(s.categories).forEach(function (c) { cats.appendChild(el("div", { cls: "cat" }, t("categories." + c), el("b", { text: String(s.categories[c]) }))); });
    var prev = state.previous && state.previous.score;
    return el("section", { cls: "card score" },
      el("div", null, el("div", { cls: "meta", text: t("score") }), el("div", { cls: "global", text: s.global + "/100" }),
        prev ? el("div", { cls: "prev", text: label("previous", prev.global + "/100") }) : null),
      cats,
      state.report.reinstall && state.report.reinstall.recommended ? el("p", { cls: "card advice", text: t("reinstall") }) : null);
  }

  function finding(f) {
    var tech = f.tech || {}, actions = el("div", { cls: "tools" });
    if (f.fixId && webview) {
      var done = state.fixes[f.key];
      var b = el("button", { text: done === true ? t("fixed") : t("fix"), onclick: function () {
        b.disabled = true; b.textContent = t("fixing"); post({ type: "fix", fixId: f.fixId, findingKey: f.key });
      } });
      b.disabled = done === true || done === "busy";
      b.setAttribute("data-key", f.key);
      actions.appendChild(b);
    }
    if (f.uninstallTarget && webview)
      actions.appendChild(el("button", { text: t("uninstall"), onclick: function () { post({ type: "uninstall", target: f.uninstallTarget }); } }));
    var ev = (tech.evidence || []).length ? el("ul") : null;
    (tech.evidence || []).forEach(function (e) { ev.appendChild(el("li", { text: e })); });
    return el("article", { cls: "card finding " + f.severity },
      el("h3", null, el("span", { cls: "sev", text: t("severity." + f.severity) }), loc(f.title)),
      el("p", { text: loc(f.simple) }),
      loc(f.action) ? el("p", null, el("b", { text: label("action", "") }), loc(f.action)) : null,
      el("div", { cls: "tech" },
        tech.measured ? el("div", { text: label("measured", tech.measured) }) : null,
        tech.threshold ? el("div", { text: label("threshold", tech.threshold) }) : null,
        tech.source ? el("div", { text: label("source", tech.source) }) : null, ev),
      actions);
  }

  function cards() {
    var hw = state.report.hardware;
    if (!hw || !hw.cards || !hw.cards.length) return null;
    var grid = el("div", { cls: "cards" });
    hw.cards.forEach(function (c) {
      var src = c.image && imageSrc(c.image);
      grid.appendChild(el("div", { cls: "card" }, src ? el("img", { src: src, alt: c.name }) : null,
        el("div", { cls: "meta", text: c.kind + (c.brand ? " · " + c.brand : "") }), el("b", { text: c.name }),
        el("div", { cls: "meta", text: (c.specs || []).join(" · ") })));
    });
    return el("section", null, el("h2", { text: t("components") }), grid);
  }

  function table(title, rows) {
    rows = rows.filter(function (r) { return r[1] != null && r[1] !== ""; });
    if (!rows.length) return null;
    var tb = el("table");
    rows.forEach(function (r) { tb.appendChild(el("tr", null, el("th", { text: r[0] }), el("td", { text: String(r[1]) }))); });
    return el("div", { cls: "card" }, el("h3", { text: title }), tb);
  }

  function sections() {
    var r = state.report, out = el("section", null, el("h2", { text: t("sections") }));
    if (r.os) out.appendChild(table(t("sec.os"), [["", [r.os.caption, r.os.displayVersion, r.os.build ? "(" + r.os.build + ")" : null].filter(Boolean).join(" ")]]) || el("span"));
    if (r.hardware) {
      var h = r.hardware;
      out.appendChild(table(t("sec.cpu"), [["", h.cpu.name], ["", h.cpu.cores ? h.cpu.cores + " / " + h.cpu.threads : null]]) || el("span"));
      out.appendChild(table(t("sec.memory"), [["", h.memory.totalBytes ? bytes(h.memory.totalBytes) : null], ["", h.memory.type]]) || el("span"));
      out.appendChild(table(t("sec.gpus"), h.gpus.map(function (g) { return [g.name, g.driverVersion]; })) || el("span"));
    }
    if (r.storage) {
      out.appendChild(table(t("sec.disks"), r.storage.disks.map(function (d) { return [d.model || ("#" + d.number), bytes(d.sizeBytes) + " " + (d.mediaType || "") + " " + (d.healthStatus || "")]; })) || el("span"));
      out.appendChild(table(t("sec.volumes"), r.storage.volumes.map(function (v) { return [v.letter || v.label || "?", bytes(v.freeBytes) + " / " + bytes(v.sizeBytes)]; })) || el("span"));
    }
    if (r.network) out.appendChild(table(t("sec.adapters"), r.network.adapters.map(function (a) { return [a.name, (a.status || "") + " " + (a.iPv4 || a.ipv4 || []).join(", ")]; })) || el("span"));
    if (r.security) out.appendChild(table(t("sec.antivirus"), r.security.antivirus.map(function (a) { return [a.name, a.enabled ? "✔" : "✘"]; })) || el("span"));
    if (r.stress) {
      out.appendChild(table(t("sec.stress"), r.stress.phases.map(function (p) {
        return [p.name || p.id, join([outcome(p.outcome), p.score != null ? p.score + " " + (p.scoreUnit || "") : null, kv("duration", Math.round(p.durationSeconds), "s"),
          kv("errors", p.errors), kv("cpuTemp", p.maxTempC, "°C"), kv("gpuTemp", p.maxGpuTempC, "°C"), kv("avg", p.avgFps, "FPS"), kv("min", p.minFps, "FPS")])];
      })) || el("span"));
      out.appendChild(table(t("sec.games"), r.stress.games.map(function (g) {
        return [g.name, join([outcome(g.outcome), kv("avg", g.avgFps, "FPS"), kv("min", g.minFps, "FPS"), kv("max", g.maxFps, "FPS")])];
      })) || el("span"));
    }
    if (r.tests) out.appendChild(table(t("sec.tests"), testRows(r.tests)) || el("span"));
    if (r.errors && r.errors.length) out.appendChild(table(t("sec.errors"), r.errors.map(function (e) { return [e.module, e.message]; })) || el("span"));
    return out;
  }

  function join(parts) { return parts.filter(function (p) { return p != null && p !== ""; }).join(" · "); }
  function kv(key, value, unit) { return value == null ? null : label(key, value + (unit ? " " + unit : "")); }
  function outcome(o) { return (t("outcome")[o]) || o; }

  function testRows(x) {
    var n = x.network || {}, rows = [];
    (n.pings || []).forEach(function (p) { rows.push([p.label || p.target, join([kv("avg", p.avgMs, "ms"), kv("loss", p.lossPercent, "%")])]); });
    (n.dns || []).forEach(function (d) { rows.push(["DNS " + d.host, join([outcome(d.ok ? "ok" : "failed"), d.ms != null ? d.ms + " ms" : null, d.error])]); });
    if (n.speed) rows.push([t("speed"), join([kv("download", n.speed.downloadMbps, "Mbit/s"), kv("upload", n.speed.uploadMbps, "Mbit/s"), kv("latency", n.speed.latencyMs, "ms"), n.speed.error])]);
    (x.diskSpeed || []).forEach(function (d) {
      rows.push([join([d.volume, d.diskModel]), join([kv("read", d.seqReadMBps, t("mbs")), kv("write", d.seqWriteMBps, t("mbs")),
        kv("read4k", d.randReadIops, "IOPS"), kv("write4k", d.randWriteIops, "IOPS"), d.error])]);
    });
    ["sfc", "dism", "chkdsk"].forEach(function (k) { if (x[k]) rows.push([k === "dism" ? "DISM" : k, outcome(x[k].outcome)]); });
    var w = x.winSat;
    if (w) rows.push(["WinSAT", join([kv("winsat.cpu", w.cpu), kv("winsat.memory", w.memory), kv("winsat.graphics", w.graphics), kv("winsat.gaming", w.gaming), kv("winsat.disk", w.disk)])]);
    return rows;
  }

  function history() {
    var box = el("section", { cls: "card" }, el("h2", { text: t("history") }));
    if (embedded) return box;
    fetch("/api/history").then(function (r) { return r.ok ? r.json() : []; }).then(function (list) {
      var tb = el("table");
      list.forEach(function (h) {
        tb.appendChild(el("tr", null, el("td", null, el("a", { href: "?id=" + encodeURIComponent(h.id), text: new Date(h.createdUtc).toLocaleString(state.lang) })),
          el("td", { text: h.machine || "" }), el("td", { text: h.profile || "" }), el("td", { text: h.score == null ? "" : h.score + "/100" })));
      });
      box.appendChild(tb);
    });
    return box;
  }

  function render() {
    var app = document.getElementById("app");
    app.textContent = "";
    document.documentElement.lang = state.lang;
    app.appendChild(header());
    if (!state.report) { app.appendChild(el("p", { cls: "card", text: t("noReport") })); app.appendChild(history()); return; }
    app.appendChild(score() || el("span"));
    app.appendChild(el("h2", { text: t("findings") }));
    if (!state.report.findings.length) app.appendChild(el("p", { cls: "card", text: t("noFindings") }));
    state.report.findings.forEach(function (f) { app.appendChild(finding(f)); });
    app.appendChild(cards() || el("span"));
    app.appendChild(sections());
    if (!embedded) app.appendChild(history());
  }

  if (webview) webview.addEventListener("message", function (e) {
    var m = e.data;
    if (!m) return;
    if (m.type === "lang") { state.lang = m.language === "en" ? "en" : "fr"; render(); }
    if (m.type === "fixResult") { state.fixes[m.findingKey] = m.ok ? true : undefined; render(); }
  });

  load().then(function (d) {
    state.report = d.report;
    state.previous = d.previous;
    state.lang = d.report && d.report.meta.language === "en" ? "en" : "fr";
    render();
  }).catch(function () { render(); });
})();
