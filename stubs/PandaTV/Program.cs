// Stand-in for the PandaTV site, which is gone: it plays https://u.panda.tv and https://www.panda.tv as an
// HTTP proxy on 127.0.0.1 (CONNECT, then TLS with its own certificate for both names, kept in PandaTV.pfx and
// PandaTV.cer beside it) and the rooms' chat socket, from the accounts and rooms in data.json.
// Start: dotnet run --project stubs/PandaTV -- HTTP_PORT CHAT_PORT   (0 takes any free port; the ports
// and the certificate file are printed). A line "gift ROOM ACCOUNT AMOUNT" on standard input sends that account's gift.
using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")));
var gate = new object();
var keys = new Dictionary<string, string>();                      // cookie session -> AES key
var logins = new Dictionary<string, (JsonNode Account, string Token)>(); // login cookie -> account
var chats = new Dictionary<string, List<Stream>>();               // room id -> open chat connections
var secret = RandomNumberGenerator.GetBytes(32);
long messageID = 0;

string pfx = Path.Combine(AppContext.BaseDirectory, "PandaTV.pfx"), cer = Path.ChangeExtension(pfx, ".cer");
if (!File.Exists(pfx))
{
    using var key = RSA.Create(2048);
    var certificateRequest = new CertificateRequest("CN=panda.tv", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var names = new SubjectAlternativeNameBuilder();
    names.AddDnsName("u.panda.tv");
    names.AddDnsName("www.panda.tv");
    certificateRequest.CertificateExtensions.Add(names.Build());
    using var created = certificateRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
    File.WriteAllBytes(cer, created.Export(X509ContentType.Cert));
    File.WriteAllBytes(pfx, created.Export(X509ContentType.Pfx));
}
var certificate = X509CertificateLoader.LoadPkcs12FromFile(pfx, null);

var http = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
var chat = new TcpListener(IPAddress.Loopback, int.Parse(args[1]));
http.Start();
chat.Start();
int chatPort = ((IPEndPoint)chat.LocalEndpoint).Port;
Console.WriteLine("http 127.0.0.1:" + ((IPEndPoint)http.LocalEndpoint).Port);
Console.WriteLine("chat 127.0.0.1:" + chatPort);
Console.WriteLine("certificate " + cer);
Accept(http, ServeHttp);
Accept(chat, ServeChat);

string line;
while ((line = Console.ReadLine()) != null)
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    lock (gate)
    {
        var room = Room(words.Length == 4 && words[0] == "gift" ? words[1] : null);
        var account = Accounts().FirstOrDefault(a => (string)a["account"] == words.ElementAtOrDefault(2));
        if (room == null || account == null || !int.TryParse(words[3], out int amount)) continue;
        room["bamboos"] = (int)room["bamboos"] + amount;
        Broadcast(room, "206", Member(account, room), amount.ToString());
        Broadcast(room, "208", null, room["bamboos"].ToString());
    }
}

void Accept(TcpListener listener, Action<TcpClient> serve)
{
    new Thread(() => { while (true) { var client = listener.AcceptTcpClient(); new Thread(() => serve(client)) { IsBackground = true }.Start(); } }) { IsBackground = true }.Start();
}

IEnumerable<JsonNode> Accounts() => data["accounts"].AsArray();
JsonNode Room(string id) => data["rooms"].AsArray().FirstOrDefault(r => (string)r["id"] == id);
string Random(int length) => RandomNumberGenerator.GetString("abcdefghijklmnopqrstuvwxyz0123456789", length);
string Sign(string rid, string room, string ts) => Convert.ToHexString(HMACSHA256.HashData(secret, Encoding.UTF8.GetBytes(rid + "@" + room + ":" + ts)));
bool Has(JsonNode room, string list, string rid) => room[list].AsArray().Any(r => (string)r == rid);

string Identity(JsonNode account, JsonNode room) =>
    (string)room["host"] == (string)account["account"] ? "90" : Has(room, "managers", (string)account["rid"]) ? "60" : "30";

JsonObject Member(JsonNode account, JsonNode room) => new JsonObject
{
    ["rid"] = (string)account["rid"], ["nickName"] = (string)account["nickName"],
    ["userName"] = (string)account["account"], ["identity"] = Identity(account, room)
};

Dictionary<string, string> Pairs(string text, char separator)
{
    var pairs = new Dictionary<string, string>();
    foreach (string pair in text.Split(separator, StringSplitOptions.RemoveEmptyEntries))
    {
        string[] kv = pair.Trim().Split('=', 2);
        pairs[Uri.UnescapeDataString(kv[0])] = kv.Length > 1 ? Uri.UnescapeDataString(kv[1].Replace('+', ' ')) : "";
    }
    return pairs;
}

void ServeHttp(TcpClient client)
{
    using (client)
    {
        try { Serve(client.GetStream()); }
        catch (Exception) { }
    }
}

// Serves one request. The site answers only inside TLS: a CONNECT request (an https address through the
// proxy) opens it, and the request inside comes in origin form "/room/1"; any other request gets 404.
void Serve(Stream stream)
{
    var reader = new StreamReader(stream, Encoding.ASCII);
    string[] request = reader.ReadLine().Split(' ');
    var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    for (string header; (header = reader.ReadLine()) != "";)
        headers[header.Substring(0, header.IndexOf(':'))] = header.Substring(header.IndexOf(':') + 1).Trim();
    if (request[0] == "CONNECT")
    {
        stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"));
        var tls = new SslStream(stream);
        tls.AuthenticateAsServer(certificate);
        Serve(tls);
        return;
    }
    if (headers.GetValueOrDefault("Expect") == "100-continue")
        stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"));
    var body = new char[int.Parse(headers.GetValueOrDefault("Content-Length", "0"))];
    reader.ReadBlock(body, 0, body.Length);

    string[] parts = request[1].Split('?', 2);
    var form = Pairs(parts.Length > 1 ? parts[1] : "", '&');
    foreach (var pair in Pairs(new string(body), '&')) form[pair.Key] = pair.Value;
    var cookies = Pairs(headers.GetValueOrDefault("Cookie", ""), ';');
    var setCookies = new List<string>();
    string page = null;
    if (stream is SslStream) lock (gate) page = Route(parts[0], form, cookies, setCookies);

    byte[] bytes = Encoding.UTF8.GetBytes(page ?? "not found");
    var response = new StringBuilder((page == null ? "HTTP/1.1 404 Not Found" : "HTTP/1.1 200 OK") + "\r\n");
    response.Append("Content-Type: " + (page != null && page.StartsWith("{") ? "application/json" : "text/html") + "; charset=utf-8\r\n");
    foreach (string cookie in setCookies) response.Append("Set-Cookie: " + cookie + "; Domain=.panda.tv; Path=/\r\n");
    response.Append("Content-Length: " + bytes.Length + "\r\nConnection: close\r\n\r\n");
    stream.Write(Encoding.ASCII.GetBytes(response.ToString()));
    stream.Write(bytes);
}

string Route(string path, Dictionary<string, string> form, Dictionary<string, string> cookies, List<string> setCookies)
{
    var login = logins.GetValueOrDefault(cookies.GetValueOrDefault("M", ""));
    var user = login.Account != null && form.GetValueOrDefault("token") == login.Token ? login.Account : null;
    var room = Room(form.GetValueOrDefault("roomid"));
    bool host = user != null && room != null && (string)room["host"] == (string)user["account"];
    var person = Accounts().FirstOrDefault(a => (string)a["rid"] == form.GetValueOrDefault("person_id"));
    var done = new JsonObject { ["errno"] = 0, ["errmsg"] = "" };
    var refused = new JsonObject { ["errno"] = 1, ["errmsg"] = "refused" };
    switch (path)
    {
        case "/ajax_aeskey":
            string session = cookies.GetValueOrDefault("sid");
            if (session == null || !keys.ContainsKey(session)) setCookies.Add("sid=" + (session = Random(24)));
            done["data"] = keys[session] = Random(16);
            return done.ToJsonString();

        case "/ajax_login":
            var account = Accounts().FirstOrDefault(a => (string)a["account"] == form.GetValueOrDefault("account"));
            string key = keys.GetValueOrDefault(cookies.GetValueOrDefault("sid", ""));
            if (account == null || key == null) return refused.ToJsonString();
            using (var aes = Aes.Create())
            {
                aes.Key = Encoding.UTF8.GetBytes(key);
                string password;
                try { password = Encoding.UTF8.GetString(aes.DecryptCbc(Convert.FromBase64String(form["password"]), Encoding.UTF8.GetBytes("995d1b5ebbac3761"), PaddingMode.Zeros)).TrimEnd('\0'); }
                catch (Exception) { return refused.ToJsonString(); }
                if (password != (string)account["password"]) return refused.ToJsonString();
            }
            string cookie = Random(32);
            logins[cookie] = (account, Random(32));
            setCookies.Add("M=" + cookie);
            done["data"] = new JsonObject
            {
                ["rid"] = (string)account["rid"], ["userName"] = (string)account["account"], ["nickName"] = (string)account["nickName"],
                ["mobile"] = (string)account["mobile"], ["email"] = (string)account["email"], ["image"] = (string)account["image"]
            };
            return done.ToJsonString();

        case "/":
            return "<html><script>var TOKEN = '" + login.Token + "';</script></html>";

        case "/ajax_user_login_check":
            done["data"] = login.Account != null;
            return done.ToJsonString();

        case "/ajax_send_group_msg":
            if (user == null || room == null || Has(room, "banned", (string)user["rid"])) return refused.ToJsonString();
            Broadcast(room, "1", Member(user, room), form.GetValueOrDefault("content"));
            return done.ToJsonString();

        case "/ajax_forbid_speak":
        case "/ajax_forbid_speak_del":
        case "/ajax_user_role_allocate":
        case "/ajax_user_role_del":
            if (!host || person == null) return refused.ToJsonString();
            bool add = !path.EndsWith("_del");
            var list = room[path.Contains("forbid") ? "banned" : "managers"].AsArray();
            foreach (var rid in list.Where(r => (string)r == (string)person["rid"]).ToList()) list.Remove(rid);
            if (add) list.Add((string)person["rid"]);
            if (!path.Contains("forbid")) Broadcast(room, add ? "209" : "210", null, "", Member(person, room));
            return done.ToJsonString();

        case "/ajax_room_admin_list":
        case "/ajax_forbid_speak_list":
            if (user == null || room == null) return refused.ToJsonString();
            var items = new JsonArray();
            foreach (var rid in room[path.Contains("forbid") ? "banned" : "managers"].AsArray())
                items.Add(Member(Accounts().First(a => (string)a["rid"] == (string)rid), room));
            done["data"] = new JsonObject { ["items"] = items };
            return done.ToJsonString();
    }
    if (!path.StartsWith("/room/")) return null;
    room = Room(path.Substring(6).TrimEnd('/'));
    if (room == null) return "<html>房间不存在</html>";
    var viewer = login.Account;
    string chatRid = viewer == null ? "-1" : (string)viewer["rid"], ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
    var owner = Accounts().First(a => (string)a["account"] == (string)room["host"]);
    var info = new JsonObject
    {
        ["room"] = new JsonObject
        {
            ["roominfo"] = new JsonObject
            {
                ["id"] = (string)room["id"], ["name"] = (string)room["name"], ["type"] = "2",
                ["person_num"] = chats.GetValueOrDefault((string)room["id"], new List<Stream>()).Count.ToString(),
                ["fans"] = ((int)room["fans"]).ToString("N0", CultureInfo.InvariantCulture)
            },
            ["hostinfo"] = new JsonObject { ["name"] = (string)owner["nickName"], ["bamboos"] = room["bamboos"].ToString() },
            ["videoinfo"] = new JsonObject { ["room_key"] = (string)room["room_key"], ["plflag"] = (string)room["plflag"] },
            ["chatinfo"] = new JsonObject
            {
                ["chat_addr_list"] = new JsonArray("127.0.0.1:" + chatPort), ["rid"] = chatRid, ["appid"] = (string)room["id"],
                ["sign"] = Sign(chatRid, (string)room["id"], ts), ["ts"] = ts, ["authtype"] = "4"
            }
        },
        ["user"] = viewer == null ? new JsonObject() : new JsonObject { ["identity"] = Identity(viewer, room) }
    };
    return "<html><script>\nvar ROOM = " + info.ToJsonString() + ";\nvar INFO = {};\n</script></html>";
}

// Sends one type 3 frame with one message entry to every chat connection of the room; the caller holds gate.
void Broadcast(JsonNode room, string type, JsonObject from, string content, JsonObject to = null)
{
    var message = new JsonObject { ["type"] = type, ["data"] = new JsonObject { ["from"] = from, ["to"] = to, ["content"] = content } };
    byte[] json = Encoding.UTF8.GetBytes(message.ToJsonString()), ack = Encoding.UTF8.GetBytes("ack:0");
    var body = new byte[16 + json.Length];
    BinaryPrimitives.WriteDoubleBigEndian(body, ++messageID);
    BinaryPrimitives.WriteInt32BigEndian(body.AsSpan(8), int.Parse((string)room["id"]));
    BinaryPrimitives.WriteInt32BigEndian(body.AsSpan(12), json.Length);
    json.CopyTo(body, 16);
    var length = new byte[4];
    BinaryPrimitives.WriteInt32BigEndian(length, body.Length);
    byte[] frame = Header(3).Concat(Short(ack.Length)).Concat(ack).Concat(length).Concat(body).ToArray();
    foreach (var connection in chats.GetValueOrDefault((string)room["id"], new List<Stream>()))
        Write(connection, frame);
}

byte[] Short(int value)
{
    var bytes = new byte[2];
    BinaryPrimitives.WriteInt16BigEndian(bytes, (short)value);
    return bytes;
}

byte[] Header(int type) => Short(6).Concat(Short(type)).ToArray();

void Write(Stream connection, byte[] bytes)
{
    try { lock (connection) connection.Write(bytes); }
    catch (Exception) { }
}

short ReadShort(Stream stream)
{
    var bytes = new byte[2];
    stream.ReadExactly(bytes);
    return BinaryPrimitives.ReadInt16BigEndian(bytes);
}

void ServeChat(TcpClient client)
{
    var stream = client.GetStream();
    string id = null;
    try
    {
        ReadShort(stream);
        if (ReadShort(stream) != 2) return;
        var hello = new byte[ReadShort(stream)];
        stream.ReadExactly(hello);
        var fields = Encoding.UTF8.GetString(hello).Split('\n').Select(l => l.Split(':', 2)).ToDictionary(f => f[0], f => f[1]);
        string[] user = fields["u"].Split('@');
        if (fields["sign"] != Sign(user[0], user[1], fields["ts"])) return;
        lock (gate)
        {
            id = user[1];
            if (!chats.ContainsKey(id)) chats[id] = new List<Stream>();
            chats[id].Add(stream);
            byte[] welcome = Encoding.UTF8.GetBytes("rid:" + user[0] + "\nroom:" + id);
            Write(stream, Header(6).Concat(Short(welcome.Length)).Concat(welcome).ToArray());
            Broadcast(Room(id), "207", null, chats[id].Count.ToString());
        }
        while (true)
        {
            ReadShort(stream);
            if (ReadShort(stream) != 0) return;
            Write(stream, Header(1));
        }
    }
    catch (Exception) { }
    finally
    {
        client.Close();
        if (id != null)
            lock (gate)
            {
                chats[id].Remove(stream);
                Broadcast(Room(id), "207", null, chats[id].Count.ToString());
            }
    }
}
