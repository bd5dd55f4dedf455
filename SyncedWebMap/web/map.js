// The web map: polls /state at the server's rate and draws the explored tiles, pins, players, boats, pings, vendor
// locations, the spawn and the chat. The biome and terrain alterations under the pointer come from /biomes and
// /alterations of the tile beneath it.
"use strict";
(function () {
  var biomeNames = { 1: "Meadows", 2: "Swamp", 4: "Mountain", 8: "Black Forest", 16: "Plains", 32: "Ashlands", 64: "Deep North", 256: "Ocean", 512: "Mistlands" };
  var map = document.getElementById("map"), tilesLayer = document.getElementById("tiles"), markers = document.getElementById("markers");
  var state = null, scale = 1, tileImages = {}, tileData = {};

  function element(tag, className, text) {
    var node = document.createElement(tag);
    if (className) node.className = className;
    if (text !== undefined) node.textContent = text;
    return node;
  }

  // World x/z to a point on the map, north up.
  function place(x, z) {
    return { left: (x / state.pixelSize + state.size / 2) * scale, top: (state.size / 2 - z / state.pixelSize) * scale };
  }

  function layout() {
    var side = Math.max(128, Math.min(window.innerWidth - 260, window.innerHeight));
    map.style.width = map.style.height = side + "px";
    if (state) scale = side / state.size;
  }

  function drawTiles() {
    var tileSize = state.tileSize;
    Object.keys(state.tiles).forEach(function (key) {
      var revision = state.tiles[key], parts = key.split("/"), x = +parts[0], y = +parts[1];
      var img = tileImages[key];
      if (!img) { img = tileImages[key] = element("img"); img.alt = ""; tilesLayer.appendChild(img); }
      if (img.dataset.revision !== String(revision)) { img.dataset.revision = revision; img.src = "tiles/" + key + "?r=" + revision; }
      img.style.left = x * tileSize * scale + "px";
      img.style.top = (state.size - (y + 1) * tileSize) * scale + "px";
      img.style.width = img.style.height = tileSize * scale + "px";
    });
  }

  function marker(className, label, x, z, title) {
    var node = element("div", "marker " + className, label), at = place(x, z);
    node.style.left = at.left + "px";
    node.style.top = at.top + "px";
    if (title) node.title = title;
    markers.appendChild(node);
  }

  function drawMarkers() {
    markers.textContent = "";
    if (state.spawn) marker("spawn", "Spawn", state.spawn.x, state.spawn.z);
    state.locations.forEach(function (location) { marker("location", location.type.replace(/_/g, " "), location.x, location.z); });
    state.pins.forEach(function (pin) { marker("pin" + (pin.checked ? " checked" : ""), pin.name, pin.x, pin.z); });
    state.pings.forEach(function (ping) { marker("ping", ping.name, ping.x, ping.z); });
    state.players.forEach(function (player) {
      marker("player", player.name, player.x, player.z, describe(player));
      if (player.boat) marker("boat", "", player.boat.x, player.boat.z, "Boat, heading " + Math.round(player.boat.heading) + "°");
    });
  }

  function describe(player) {
    var text = player.name + " in " + (biomeNames[player.biome] || "unknown") + (player.alterations.length ? " (" + player.alterations.join(", ") + ")" : "");
    if (player.health !== null) text += ", health " + Math.round(player.health) + "/" + Math.round(player.maxHealth) + ", armor " + Math.round(player.armor);
    if (player.ping !== null) text += ", ping " + player.ping + " ms";
    if (player.boat) text += ", on a boat";
    return text;
  }

  function drawLists() {
    var players = document.getElementById("players"), chat = document.getElementById("chat");
    players.textContent = "";
    state.players.forEach(function (player) { players.appendChild(element("li", "", describe(player))); });
    chat.textContent = "";
    state.chat.forEach(function (line) {
      var item = element("li");
      item.appendChild(element("span", "time", line.time.substring(11, 16) + " "));
      item.appendChild(document.createTextNode(line.name + ": " + line.text));
      chat.appendChild(item);
    });
    document.getElementById("status").textContent = "World " + state.world + ", " + state.players.length + " online, " + Object.keys(state.tiles).length + " tiles";
  }

  function poll() {
    fetch("state", { cache: "no-store" }).then(function (response) { return response.json(); }).then(function (next) {
      state = next;
      layout();
      drawTiles();
      drawMarkers();
      drawLists();
    }).catch(function () {
      document.getElementById("status").textContent = "Server unreachable; retrying.";
    }).then(function () {
      setTimeout(poll, 1000 / Math.max(1, state ? state.updatesPerSecond : 1));
    });
  }

  // The biome ids and alteration runs of one tile, fetched once per revision.
  function tile(key) {
    var revision = state.tiles[key], cached = tileData[key];
    if (cached && cached.revision === revision) return cached.ready;
    cached = tileData[key] = { revision: revision };
    cached.ready = Promise.all([
      fetch("biomes/" + key).then(function (response) { return response.arrayBuffer(); }),
      fetch("alterations/" + key).then(function (response) { return response.json(); })
    ]);
    return cached.ready;
  }

  map.addEventListener("mousemove", function (event) {
    if (!state) return;
    var bounds = map.getBoundingClientRect();
    var px = Math.floor((event.clientX - bounds.left) / scale), py = Math.floor(state.size - (event.clientY - bounds.top) / scale);
    var x = (px - state.size / 2) * state.pixelSize, z = (py - state.size / 2) * state.pixelSize;
    var pointer = document.getElementById("pointer"), key = Math.floor(px / state.tileSize) + "/" + Math.floor(py / state.tileSize);
    pointer.textContent = "x " + Math.round(x) + ", z " + Math.round(z);
    if (!(key in state.tiles)) return;
    var cell = (py % state.tileSize) * state.tileSize + (px % state.tileSize);
    tile(key).then(function (data) {
      var biome = new DataView(data[0]).getUint16(cell * 2, true), labels = [];
      data[1].runs.forEach(function (run) { if (cell >= run[0] && cell < run[0] + run[1]) labels = data[1].labels[run[2]]; });
      if (biome) pointer.textContent = "x " + Math.round(x) + ", z " + Math.round(z) + ": " + (biomeNames[biome] || "unknown") + (labels.length ? " (" + labels.join(", ") + ")" : "");
    });
  });

  var world = document.getElementById("world");
  world.addEventListener("error", function () { world.style.display = "none"; });
  world.src = "world-image/world.png";
  window.addEventListener("resize", function () { if (state) { layout(); drawTiles(); drawMarkers(); } });
  layout();
  poll();
})();
