// Stand-in for the Files Direct transfer engine, a separate program that is not part of this
// project. It takes only the words the tray program sends and writes each call as one line to
// files-direct.log in its working directory: the words, then, with --paths-stdin, each path it
// read (UTF-8, each ended by a zero byte) after a tab. The version on offer for an update is
// the setting FILES_DIRECT_LATEST. No transfer, no window, no network.
import { appendFileSync, readFileSync } from "node:fs";

const words = process.argv.slice(2);
let line = words.join(" ");
if (words.includes("--paths-stdin")) {
  const pieces = readFileSync(0, "utf8").split("\0");
  // What follows the last zero byte is not an ended path.
  pieces.pop();
  for (const path of pieces) line += "\t" + path;
}
appendFileSync("files-direct.log", line + "\n");

const latest = process.env.FILES_DIRECT_LATEST;
const command = words.slice(0, 2).join(" ");
if (words[0] === "open" || command === "menu install") {
  // Recorded above; nothing more to do.
} else if (words[0] === "listen") {
  // Listens until it is ended.
  setInterval(() => {}, 1 << 30);
} else if (command === "update check") {
  console.log(JSON.stringify(latest ? { state: "available", version: latest } : { state: "current" }));
} else if (command === "update install") {
  if (!latest) {
    console.log(JSON.stringify({ message: "No update is on offer." }));
    process.exitCode = 1;
  }
} else {
  console.error("files-direct: unknown words: " + line);
  process.exitCode = 2;
}
