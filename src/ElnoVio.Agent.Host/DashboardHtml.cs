/*
 * Holds the agent's whole dashboard as one self-contained HTML page in a string constant, with
 * CSS, the SVG mark and the script inline, so it needs no separate asset files. The script only
 * receives "state" messages and only sends JSON commands through the WebView2 bridge. Outside
 * WebView2, send does nothing, so the page keeps its placeholder texts. On load it asks for state
 * once and then again every 3 seconds. Each reply fully redraws the header, footer and bridge
 * cards. The theme toggle only flips data-theme on the root element and tells the host nothing.
 */
namespace ElnoVio.Agent.Host;

/// <summary>
/// Interfata agentului: o pagina web (HTML/CSS/JS) incarcata de
/// DashboardForm intr-un WebView2. Comunica cu codul nativ prin
/// window.chrome.webview — JS trimite obiecte JSON (cmd: refresh/getState/
/// openLogs/connect/signout/startBridge/stopBridge), iar C# raspunde cu type:"state"
/// si campurile: server, account, machine, bridges[], jobs,
/// version, lastSync.
/// </summary>
internal static class DashboardHtml
{
    /// <summary>
    /// The raw literal is not interpolated, so CSS and JS braces need no escaping, and its closing
    /// quotes sit at column zero so no indentation is trimmed. render groups bridges by family: the
    /// host, else the key before the first dash, so "revit-2025" gives "revit". Within a group it
    /// sorts running first, then version descending with numeric compare, so "2026" comes before
    /// "2024". The card shows picked[family], or the first item if that key is gone. While a
    /// version dropdown has focus, redraws are skipped so the poll cannot close it. Its change
    /// handler blurs it, then redraws from lastState.
    /// </summary>
    public const string Html = """
<!doctype html>
<html lang="ro" data-theme="dark">
<head>
<meta charset="utf-8">
<meta name="viewport" content="width=device-width, initial-scale=1">
<title>JointLib Agent</title>
<style>
  :root{
    --accent:#5b5be6; --accent-hover:#4a4ad6;
    --bg:#0f0f17; --panel:#161622; --card:#1a1a27; --card-hover:#20202f;
    --border:#2a2a3a; --text:#ececf4; --muted:#9a97b0; --title:#f6f6fb;
    --green:#26b050; --green-bg:rgba(38,176,80,.14);
    --amber:#e0900b; --amber-bg:rgba(224,144,11,.14);
    --gray:#6b6b7d; --gray-bg:rgba(120,120,140,.14);
    --red:#e5484d;
    --shadow:0 18px 50px -18px rgba(0,0,0,.6), 0 6px 16px -10px rgba(0,0,0,.5);
  }
  :root[data-theme="light"]{
    --bg:#f6f6fb; --panel:#ffffff; --card:#ffffff; --card-hover:#fafaff;
    --border:#ececf2; --text:#2a2740; --muted:#9a97a8; --title:#1e1b3a;
    --green:#1e9e46; --amber:#c47d08; --gray:#8a8a99;
    --shadow:0 18px 50px -12px rgba(30,27,75,.16), 0 6px 16px -8px rgba(30,27,75,.10);
  }
  *{box-sizing:border-box}
  html,body{margin:0;height:100%}
  body{
    font-family:'Inter','Segoe UI',system-ui,-apple-system,sans-serif;
    background:var(--bg); color:var(--text); font-size:14px;
    -webkit-font-smoothing:antialiased;
  }
  .wrap{max-width:920px; margin:0 auto; padding:22px 26px 40px;}

  /* Header */
  .top{display:flex; align-items:center; justify-content:space-between; margin-bottom:26px;}
  .brand{display:flex; align-items:center; gap:12px;}
  /* Acelasi semn ca pe site (NavMenu.razor): SVG inline, nu PNG. Deseneaza cu currentColor,
     deci urmeaza tema si scaleaza fara sa cantareasca nimic in sursa. Culorile sunt cele
     din app.css (--logo-mark-color / .logo-api), ca agentul sa arate ca site-ul. */
  .mark{display:flex; align-items:center; color:#5fa9d6;}
  :root[data-theme="light"] .mark{color:#2c74a6;}
  .brand h1 .lib{color:#4a90b8;}
  :root[data-theme="light"] .brand h1 .lib{color:#1e6fa8;}
  .brand h1{font-size:16px; font-weight:700; margin:0; color:var(--title); letter-spacing:-.01em;}
  .brand .sub{font-size:12px; color:var(--muted); margin-top:1px;}
  .top-right{display:flex; align-items:center; gap:12px;}
  .conn{display:inline-flex; align-items:center; gap:7px; font-size:12.5px; color:var(--muted);
    padding:6px 12px; border:1px solid var(--border); border-radius:999px; background:var(--panel);}
  .dot{width:8px; height:8px; border-radius:50%; background:var(--gray);}
  .dot.on{background:var(--green); box-shadow:0 0 0 3px var(--green-bg);}
  .icon-btn{width:34px; height:34px; border-radius:9px; border:1px solid var(--border);
    background:var(--panel); color:var(--muted); cursor:pointer; display:flex;
    align-items:center; justify-content:center; transition:.15s;}
  .icon-btn:hover{color:var(--text); border-color:var(--accent);}
  .avatar{width:34px; height:34px; border-radius:50%; background:var(--panel);
    border:1px solid var(--border); display:flex; align-items:center; justify-content:center;
    font-size:12px; font-weight:700; color:var(--muted);}

  /* Sub-bar */
  .subbar{display:flex; align-items:center; justify-content:space-between; margin-bottom:14px;}
  .sync{display:flex; align-items:center; gap:9px; font-size:12.5px; color:var(--muted);}
  .refresh{cursor:pointer; color:var(--muted); display:inline-flex; transition:.15s;}
  .refresh:hover{color:var(--accent);}
  .btn{border:none; border-radius:10px; padding:9px 16px; font-size:13px; font-weight:600;
    cursor:pointer; font-family:inherit; transition:.15s; display:inline-flex; align-items:center; gap:7px;}
  .btn-accent{background:var(--accent); color:#fff;}
  .btn-accent:hover{background:var(--accent-hover);}
  .btn-ghost{background:var(--panel); color:var(--text); border:1px solid var(--border);}
  .btn-ghost:hover{border-color:var(--accent); color:var(--accent);}
  .btn:disabled{opacity:.5; cursor:default;}

  /* Cards */
  .list{display:flex; flex-direction:column; gap:12px;}
  .card{display:flex; align-items:center; gap:16px; background:var(--card);
    border:1px solid var(--border); border-radius:16px; padding:16px 18px;
    box-shadow:var(--shadow); transition:.15s;}
  .card:hover{background:var(--card-hover);}
  .badge{width:42px; height:42px; border-radius:12px; flex:0 0 auto; color:#fff;
    display:flex; align-items:center; justify-content:center; font-weight:800; font-size:15px;}
  .info{flex:1 1 auto; min-width:0;}
  .info .name{font-weight:700; color:var(--title); font-size:14.5px;}
  .info .meta{font-size:12px; color:var(--muted); margin-top:2px;}
  /* Dropdown-ul de versiune sta pe linia de meta si trebuie sa arate ca text, nu ca
     un control de formular — apare doar cand programul are mai multe versiuni. */
  .info .meta select.ver{font-family:inherit; font-size:12px; font-weight:600;
    color:var(--text); background:var(--panel); border:1px solid var(--border);
    border-radius:7px; padding:2px 6px; cursor:pointer;}
  .pill{display:inline-flex; align-items:center; gap:7px; font-size:12px; font-weight:600;
    padding:6px 13px; border-radius:999px;}
  .pill.running{color:var(--green); background:var(--green-bg);}
  .pill.detected{color:var(--amber); background:var(--amber-bg);}
  .pill.off{color:var(--gray); background:var(--gray-bg);}
  .actions{display:flex; align-items:center; gap:8px;}
  .link-btn{background:none; border:none; cursor:pointer; color:var(--muted);
    font-family:inherit; font-size:12.5px; font-weight:600; padding:6px 10px; border-radius:8px; transition:.15s;}
  .link-btn:hover{color:var(--accent); background:var(--panel);}
  .empty{text-align:center; color:var(--muted); padding:50px 0; font-size:13px;}
  .foot{margin-top:22px; text-align:center; color:var(--muted); font-size:11.5px;}
</style>
</head>
<body>
<div class="wrap">
  <div class="top">
    <div class="brand">
      <div class="mark">
        <svg viewBox="0 0 600 680" width="26" height="30" xmlns="http://www.w3.org/2000/svg" aria-hidden="true">
          <g stroke="currentColor" fill="currentColor" stroke-linecap="round">
            <line x1="300" y1="340" x2="300"    y2="144"    stroke-width="30" fill="none"/>
            <line x1="300" y1="340" x2="469.74" y2="242"    stroke-width="30" fill="none"/>
            <line x1="300" y1="340" x2="469.74" y2="438"    stroke-width="30" fill="none"/>
            <line x1="300" y1="340" x2="300"    y2="536"    stroke-width="30" fill="none"/>
            <line x1="300" y1="340" x2="130.26" y2="438"    stroke-width="30" fill="none"/>
            <line x1="300" y1="340" x2="130.26" y2="242"    stroke-width="30" fill="none"/>
            <circle cx="300"    cy="144" r="46"/>
            <circle cx="469.74" cy="242" r="46"/>
            <circle cx="469.74" cy="438" r="46"/>
            <circle cx="300"    cy="536" r="46"/>
            <circle cx="130.26" cy="438" r="46"/>
            <circle cx="130.26" cy="242" r="46"/>
            <circle cx="300"    cy="340" r="34"/>
          </g>
        </svg>
      </div>
      <div>
        <h1>Joint<span class="lib">Lib</span> · Integrări</h1>
        <div class="sub" id="ver">Agent desktop</div>
      </div>
    </div>
    <div class="top-right">
      <span class="conn"><span class="dot" id="connDot"></span><span id="connTxt">Se conectează…</span></span>
      <button class="icon-btn" id="themeBtn" title="Temă">◐</button>
      <div class="avatar" id="avatar">·</div>
    </div>
  </div>

  <div class="subbar">
    <div class="sync">
      <span id="syncTxt">Ultima sincronizare: acum câteva secunde</span>
      <span class="refresh" id="refreshBtn" title="Reîmprospătează">
        <svg width="15" height="15" viewBox="0 0 24 24" fill="none" stroke="currentColor" stroke-width="2.2" stroke-linecap="round" stroke-linejoin="round"><path d="M21 12a9 9 0 1 1-2.64-6.36"/><path d="M21 3v6h-6"/></svg>
      </span>
    </div>
    <button class="btn btn-accent" id="acctBtn">Conectează contul</button>
  </div>

  <div class="list" id="list">
    <div class="empty">Se încarcă integrările…</div>
  </div>

  <div class="foot" id="foot"></div>
</div>

<script>
  const host = window.chrome && window.chrome.webview;
  function send(o){ if(host) host.postMessage(JSON.stringify(o)); }
  if(host) host.addEventListener('message', e => {
    let m; try{ m = JSON.parse(e.data); }catch{ return; }
    if(m.type === 'state') render(m);
  });

  const HOSTS = {
    revit:    {label:'Revit',    color:'#2f6fed', tag:'R'},
    sap2000:  {label:'SAP2000',  color:'#17a2a2', tag:'S'},
    tekla:    {label:'Tekla',    color:'#1f4e9e', tag:'T'},
    calculix: {label:'CalculiX', color:'#e0821e', tag:'C'},
    pycufsm:  {label:'pyCUFSM',  color:'#7c5ce6', tag:'py'},
  };
  function meta(key, host){
    const k = (key||'').toLowerCase();
    for(const h in HOSTS){ if(k.startsWith(h)) return HOSTS[h]; }
    return {label: host || key, color:'#5b5be6', tag:(host||'?').slice(0,1).toUpperCase()};
  }

  function statusOf(b){
    if(b.running)  return {cls:'running',  txt:'Rulează'};
    if(b.detected) return {cls:'detected', txt:'Detectat · oprit'};
    return {cls:'off', txt:'Indisponibil'};
  }

  // Versiunea aleasa manual per program, pastrata intre reimprospatari (la 3s).
  const picked = {};
  // Ultima stare primita, ca schimbarea din dropdown sa poata redesena fara sa astepte
  // urmatorul mesaj de la agent.
  let lastState = null;

  function familyOf(b){
    return String(b.host || (b.key||'').split('-')[0] || '').toLowerCase();
  }

  function render(s){
    lastState = s;
    // Connection
    const cd = document.getElementById('connDot'), ct = document.getElementById('connTxt');
    cd.className = 'dot' + (s.server && s.server.connected ? ' on' : '');
    ct.textContent = s.server && s.server.connected ? 'Server conectat' : ('Server: ' + ((s.server&&s.server.state)||'deconectat'));

    // Account
    const ab = document.getElementById('acctBtn'), av = document.getElementById('avatar');
    if(s.account && s.account.signedIn){
      ab.textContent = 'Deconectează contul'; ab.className = 'btn btn-ghost'; ab.dataset.mode='out';
      av.textContent = (s.account.initials || 'JL');
    } else {
      ab.textContent = 'Conectează contul'; ab.className = 'btn btn-accent'; ab.dataset.mode='in';
      av.textContent = '·';
    }

    if(s.version) document.getElementById('ver').textContent = 'Agent v' + s.version;
    if(s.lastSync) document.getElementById('syncTxt').textContent = 'Ultima sincronizare: ' + s.lastSync;
    document.getElementById('foot').textContent =
      'Job-uri active: ' + (s.jobs||0) + (s.machine ? '  ·  ' + s.machine : '');

    // Bridges
    const list = document.getElementById('list');
    const bridges = s.bridges || [];
    if(!bridges.length){ list.innerHTML = '<div class="empty">Nicio integrare descoperită.</div>'; return; }
    // O linie per PROGRAM, nu per versiune: cu Tekla 2023+2026 si Revit 2024+2025+2026
    // lista devenea un teanc de carduri aproape identice. Versiunile stau intr-un dropdown,
    // iar starea si butoanele urmaresc versiunea aleasa.
    const groups = new Map();
    for(const b of bridges){
      const fam = familyOf(b);
      if(!groups.has(fam)) groups.set(fam, []);
      groups.get(fam).push(b);
    }

    // Cat timp un dropdown de versiuni e deschis, lista nu se reconstruieste.
    if(document.activeElement && document.activeElement.matches('select.ver')) return;
    list.innerHTML = '';
    for(const [fam, items] of groups){
      // Cea care ruleaza prima, apoi versiunea cea mai mare — acelasi criteriu ca pe server.
      items.sort((x,y) => (y.running?1:0)-(x.running?1:0)
                       || String(y.version||'').localeCompare(String(x.version||''), undefined, {numeric:true}));

      const b  = items.find(i => i.key === picked[fam]) || items[0];
      const m  = meta(b.key, b.host), st = statusOf(b);

      // Cu o singura versiune, un dropdown ar fi zgomot: se scrie ca text, ca inainte.
      const versions = items.length > 1
        ? '<select class="ver" data-fam="'+fam+'">'+
            items.map(i => '<option value="'+i.key+'"'+(i.key===b.key?' selected':'')+'>'+
                           'versiunea '+(i.version||i.key)+(i.running?'':' · oprit')+'</option>').join('')+
          '</select>'
        : (b.version ? 'versiunea '+b.version : '');

      const el = document.createElement('div'); el.className = 'card';
      el.innerHTML =
        '<div class="badge" style="background:'+m.color+'">'+m.tag+'</div>'+
        '<div class="info"><div class="name">'+m.label+'</div>'+
          '<div class="meta">'+versions+
          (b.actions&&b.actions.length?('  ·  '+b.actions.length+' acțiuni'):'')+'</div></div>'+
        '<span class="pill '+st.cls+'"><span class="dot '+(b.running?'on':'')+'"></span>'+st.txt+'</span>'+
        '<div class="actions">'+
          (b.running
            ? '<button class="link-btn" data-stop="'+b.key+'">Oprește</button>'
            : (b.detected ? '<button class="link-btn" data-start="'+b.key+'">Pornește</button>' : ''))+
          '<button class="link-btn" data-logs="1">Loguri</button>'+
        '</div>';
      list.appendChild(el);
    }
    list.querySelectorAll('[data-start]').forEach(x=>x.onclick=()=>send({cmd:'startBridge', key:x.dataset.start}));
    list.querySelectorAll('[data-stop]').forEach(x=>x.onclick=()=>send({cmd:'stopBridge', key:x.dataset.stop}));
    list.querySelectorAll('[data-logs]').forEach(x=>x.onclick=()=>send({cmd:'openLogs'}));
    list.querySelectorAll('select.ver').forEach(x=>x.onchange=()=>{
      picked[x.dataset.fam] = x.value;
      x.blur();
      if(lastState) render(lastState);
    });
  }

  document.getElementById('refreshBtn').onclick = ()=>send({cmd:'refresh'});
  document.getElementById('acctBtn').onclick = (e)=>send({cmd: e.target.dataset.mode==='out' ? 'signout' : 'connect'});
  document.getElementById('themeBtn').onclick = ()=>{
    const r = document.documentElement;
    r.dataset.theme = r.dataset.theme === 'dark' ? 'light' : 'dark';
  };

  send({cmd:'getState'});
  setInterval(()=>send({cmd:'getState'}), 3000);
</script>
</body>
</html>
""";
}
