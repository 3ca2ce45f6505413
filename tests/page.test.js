const test = require("node:test");
const assert = require("node:assert");
const fs = require("node:fs");
const path = require("node:path");
const { JSDOM } = require("jsdom");

const html = fs.readFileSync(path.join(__dirname, "..", "src", "app.html"), "utf8");

// Opens the page as the view does, with the storage items given.
function open(items) {
    return new JSDOM(html, { runScripts: "dangerously", url: "http://localhost/", beforeParse(window) {
        for (const [key, value] of items) window.localStorage.setItem(key, value);
    } }).window;
}

test("to-dos are added, ticked, deleted and shown again after a reload", () => {
    const page = open([]);
    const input = page.document.getElementById("text");
    input.value = "买菜";
    page.document.getElementById("add").click();
    input.value = "   ";
    page.document.getElementById("add").click();
    input.value = "洗衣服";
    input.dispatchEvent(new page.KeyboardEvent("keydown", { key: "Enter" }));
    const items = page.document.querySelectorAll("li");
    assert.strictEqual(items.length, 2);
    items[0].querySelector("input").click();
    items[1].querySelector("button").click();

    const again = open(Object.entries(page.localStorage));
    const shown = again.document.querySelectorAll("li");
    assert.deepStrictEqual([...shown].map(item => item.textContent), ["买菜删除"]);
    assert.strictEqual(shown[0].querySelector("input").checked, true);
    assert.strictEqual(shown[0].className, "done");
});
