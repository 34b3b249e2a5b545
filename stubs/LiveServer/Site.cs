using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace LiveServer
{
    /// <summary>A gift in a site's catalogue: its id, name, price and whether it is free.</summary>
    public record Gift(string Id, string Name, double Price, bool Free);

    /// <summary>What a viewer does in a room: say, gift, enter, or a new viewer count.</summary>
    public record Event(string Kind, string User, string Uid, string Text, Gift Gift, int Count, int Combo);

    /// <summary>A live room of one site, and the chat connections that watch it.</summary>
    public class Room
    {
        public string Name;
        public string Id;
        public long Viewers;
        public long Fans;
        public double GiftTotal;
        public readonly HashSet<string> Givers = new HashSet<string>();
        private readonly List<Action<Event>> watchers = new List<Action<Event>>();

        public void AddGift(Event e)
        {
            lock (this)
            {
                GiftTotal += e.Gift.Price * e.Count;
                Givers.Add(e.User);
            }
        }

        /// <summary>Sends the event to every watcher through its own encoder; a watcher that fails is dropped.</summary>
        public int Broadcast(Event e)
        {
            Action<Event>[] now;
            lock (watchers)
            {
                now = watchers.ToArray();
            }
            int sent = 0;
            foreach (Action<Event> w in now)
            {
                try
                {
                    w(e);
                    sent++;
                }
                catch (Exception)
                {
                    Unwatch(w);
                }
            }
            return sent;
        }

        public Action<Event> Watch(Action<Event> watcher)
        {
            lock (watchers)
            {
                watchers.Add(watcher);
            }
            return watcher;
        }

        public void Unwatch(Action<Event> watcher)
        {
            lock (watchers)
            {
                watchers.Remove(watcher);
            }
        }
    }

    /// <summary>A chat connection's place in one room: taken once, given up when the connection ends.</summary>
    public sealed class Seat : IDisposable
    {
        public Room Room { get; private set; }
        private Action<Event> watcher;

        /// <summary>Takes a place in the room, unless the connection has one already; send encodes and writes each event,
        /// and a close event ends the connection given.</summary>
        public void Take(Room room, Action<Event, Room> send, IDisposable connection = null)
        {
            if (Room == null)
            {
                Room = room;
                watcher = room.Watch(e =>
                {
                    if (e.Kind == "close" && connection != null)
                    {
                        connection.Dispose();
                    }
                    else
                    {
                        send(e, room);
                    }
                });
            }
        }

        public void Dispose()
        {
            Room?.Unwatch(watcher);
        }
    }

    /// <summary>One streaming site: its host names, gift catalogue, rooms, HTTP answers and chat protocol.</summary>
    public abstract class Site
    {
        public const int ControlPort = 8800;
        public abstract string Name { get; }
        public abstract string[] Hosts { get; }
        protected abstract Gift[] Gifts { get; }
        private readonly List<Room> rooms = new List<Room>();
        private readonly Dictionary<string, string> accounts = new Dictionary<string, string>();

        public static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        /// <summary>The room with this name or id, made on first use (a room named by digits has that id).</summary>
        public Room Room(string nameOrId)
        {
            lock (rooms)
            {
                Room room = rooms.FirstOrDefault(r => r.Name == nameOrId || r.Id == nameOrId);
                if (room == null)
                {
                    string id = nameOrId.All(char.IsDigit) && nameOrId.Length > 0 ? nameOrId : (100000 + rooms.Count).ToString();
                    room = new Room { Name = nameOrId, Id = id, Fans = 100 + rooms.Count };
                    rooms.Add(room);
                }
                return room;
            }
        }

        /// <summary>Signs a viewer in, as the site's sign-in page does: a new account, known by the cookie returned.</summary>
        public string Login(string user)
        {
            string token = Guid.NewGuid().ToString("N");
            lock (accounts)
            {
                accounts[token] = user;
            }
            return Name + "_token=" + token;
        }

        /// <summary>The user that the call's cookie signs in, or null.</summary>
        protected string Account(HttpContext ctx)
        {
            lock (accounts)
            {
                return ctx.Request.Cookies.Select(c => accounts.GetValueOrDefault(c.Value)).FirstOrDefault(user => user != null);
            }
        }

        /// <summary>A chat line that a signed-in user sends through the site: every chat connection of the room gets it.</summary>
        protected void Say(Room room, string user, string text)
        {
            room.Broadcast(new Event("say", user, Uid(user), text, null, 0, 0));
        }

        public static string Uid(string user) => (Math.Abs(user.GetHashCode()) % 1000000).ToString();

        public Gift FindGift(string idOrName)
        {
            return Gifts.FirstOrDefault(g => g.Id == idOrName) ?? Gifts.FirstOrDefault(g => g.Name == idOrName);
        }

        /// <summary>Answers an HTTP call to one of the site's hosts; false when the path is not the site's.</summary>
        public abstract Task<bool> Http(HttpContext ctx, string path, IQueryCollection query);

        /// <summary>Starts the site's chat servers.</summary>
        public virtual void Start()
        {
        }

        public static string Json(object o)
        {
            return JsonSerializer.Serialize(o, JsonOptions);
        }

        protected static async Task<bool> Reply(HttpContext ctx, string text)
        {
            ctx.Response.ContentType = "text/html; charset=utf-8";
            await ctx.Response.WriteAsync(text);
            return true;
        }

        /// <summary>Accepts TCP connections on 127.0.0.1:port, each served by the handler on its own task.</summary>
        protected static void Listen(int port, Func<NetworkStream, Task> handler)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient client = await listener.AcceptTcpClientAsync();
                    _ = Task.Run(async () =>
                    {
                        using (client)
                        {
                            try
                            {
                                await handler(client.GetStream());
                            }
                            catch (Exception)
                            {
                            }
                        }
                    });
                }
            });
        }

        /// <summary>Reads exactly count bytes; null at the end of the stream.</summary>
        protected static async Task<byte[]> ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = await stream.ReadAsync(buffer, read, count - read);
                if (n == 0)
                {
                    return null;
                }
                read += n;
            }
            return buffer;
        }

        /// <summary>Writes a whole frame at once, so that frames from two threads never interleave.</summary>
        protected static void Write(Stream stream, byte[] frame)
        {
            lock (stream)
            {
                stream.Write(frame, 0, frame.Length);
            }
        }

        protected static byte[] Utf8(string s) => Encoding.UTF8.GetBytes(s);

        /// <summary>Serves a WebSocket client of the room: sends the greeting, then each event through encode
        /// (null: not sent), and answers each text message from the client through answer (null: no answer).</summary>
        protected static async Task<bool> ServeWebSocket(HttpContext ctx, Room room, Func<Event, string> encode, Func<string, string> answer, params string[] greeting)
        {
            if (!ctx.WebSockets.IsWebSocketRequest)
            {
                return false;
            }
            using WebSocket socket = await ctx.WebSockets.AcceptWebSocketAsync();
            void Send(string text)
            {
                if (text != null)
                {
                    lock (socket)
                    {
                        socket.SendAsync(Utf8(text), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
                    }
                }
            }
            foreach (string text in greeting)
            {
                Send(text);
            }
            using Seat seat = new Seat();
            seat.Take(room, (e, watched) => Send(encode(e)));
            try
            {
                byte[] buffer = new byte[8192];
                while (true)
                {
                    WebSocketReceiveResult result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        lock (socket)
                        {
                            socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait();
                        }
                        return true;
                    }
                    Send(answer(Encoding.UTF8.GetString(buffer, 0, result.Count)));
                }
            }
            catch (Exception)
            {
                return true;
            }
        }
    }
}
