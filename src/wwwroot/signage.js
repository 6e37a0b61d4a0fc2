// The player page's script: the functions the Index page calls through JS interop.

var SlideshowZone = "zone_1";

function StartCounter() {
    // Counts #SpnCounter down a second at a time, from 30 once the countdown line is shown.
    setInterval(function () {
        var counter = document.getElementById("SpnCounter");
        if (!counter) return;
        var value = parseInt(counter.innerText, 10);
        if (isNaN(value)) counter.innerText = "30";
        else if (value > 0) counter.innerText = (value - 1).toString();
    }, 1000);
}

function getSpanCount() {
    var counter = document.getElementById("SpnCounter");
    return counter ? counter.innerText : "";
}

// The start screen and the slideshow each hold a #MainLoader.
function ShowLoader() { document.querySelectorAll("#MainLoader").forEach(function (e) { e.style.display = ""; }); }

function HideLoader() { document.querySelectorAll("#MainLoader").forEach(function (e) { e.style.display = "none"; }); }

function StartSlideshow() {
    document.querySelector(".MainScreen").style.display = "none";
    var slideshow = document.querySelector(".MainSlideshow");
    slideshow.style.opacity = "1";
    slideshow.style.zIndex = "1";
}

function WriteHTML(html) {
    document.querySelector(".MainSlideshow").innerHTML = html;
}

function ParseNode(xml) {
    return new DOMParser().parseFromString(xml, "text/xml").documentElement;
}

// Applies the playlist's attributes to its zone: BgColor and BgImage style it, and every
// attribute is kept as a data- attribute.
function RenderSlideShowProperties(ssNode, basePath, zone) {
    SlideshowZone = zone;
    var element = document.getElementById(zone);
    if (!element || !ssNode) return;
    var node = ParseNode(ssNode);
    for (var i = 0; i < node.attributes.length; i++)
        element.setAttribute("data-" + node.attributes[i].name.toLowerCase(), node.attributes[i].value);
    if (node.getAttribute("BgColor")) element.style.backgroundColor = node.getAttribute("BgColor");
    if (node.getAttribute("BgImage")) element.style.backgroundImage = "url('" + basePath + node.getAttribute("BgImage") + "')";
}

// Each gadget writes its Text into its Zone.
function GadgetsFnc(gadgetsXml, basePath) {
    if (!gadgetsXml) return;
    var gadgets = ParseNode(gadgetsXml).children;
    for (var i = 0; i < gadgets.length; i++) {
        var element = document.getElementById(gadgets[i].getAttribute("Zone"));
        if (element) element.innerText = gadgets[i].getAttribute("Text") || "";
    }
}

// Shows the image (MType 1) or video (MType 2) of an SSM or VCM node in the slideshow zone.
function RenderMediaFnc(mediaNode, basePath) {
    var node = ParseNode(mediaNode);
    var source = node.getAttribute("URL") || basePath + node.getAttribute("FName");
    var element = document.getElementById(SlideshowZone) || document.querySelector(".MainSlideshow");
    var style = "width:100%;height:100%;object-fit:contain";
    if (node.getAttribute("MType") === "2")
        element.innerHTML = "<video src=\"" + source + "\" style=\"" + style + "\" autoplay muted></video>";
    else
        element.innerHTML = "<img src=\"" + source + "\" style=\"" + style + "\" />";
}

function RenderImage(url) {
    WriteHTML("<img src=\"" + url + "\" style=\"width:100vw;height:100vh;object-fit:contain\" />");
}

function CheckScript() { return true; }

function ShowDoUpdate() { ShowThisById("loader"); }

function HideDoUpdate() { HideThisById("loader"); }

function ShowThisById(id) {
    var element = document.getElementById(id);
    if (element) element.style.display = "";
}

function HideThisById(id) {
    var element = document.getElementById(id);
    if (element) element.style.display = "none";
}

function WriteInId(id, text) {
    var element = document.getElementById(id);
    if (element) element.innerText = text;
}
