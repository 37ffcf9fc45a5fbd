var stands = [["Keller GmbH", "Hall 1, stand 12"], ["Martin SA", "Hall 1, stand 20"], ["Bianchi Trading", "Hall 2, stand 3"], ["Rossi Impianti", "Hall 2, stand 9"]];
var hall = (location.search.match(/hall=(\d+)/) || [])[1];
function show(q) {
  document.getElementById("list").innerHTML = stands
    .filter(function (s) { return (!q || s[0].toLowerCase().indexOf(q.toLowerCase()) >= 0) && (!hall || s[1].indexOf("Hall " + hall) == 0); })
    .map(function (s) { return "<li><b>" + s[0] + "</b><br/>" + s[1] + "</li>"; }).join("");
}
document.getElementById("q").addEventListener("input", function (e) { show(e.target.value); });
show("");
