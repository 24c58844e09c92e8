// Stand-in for the Meebey.SmartIrc4net library: an IRC client.
using System.Net.Sockets;

namespace Meebey.SmartIrc4net;

public delegate void IrcEventHandler(object sender, IrcEventArgs e);

public enum SendType { Message }

public enum ReceiveType { ChannelMessage, QueryMessage }

public class IrcMessageData
{
    public string Nick, Channel, Message;
    public ReceiveType Type;
}

public class IrcEventArgs : EventArgs
{
    public IrcMessageData Data;
}

public class IrcClient
{
    public event EventHandler OnConnected, OnDisconnected;
    public event IrcEventHandler OnChannelMessage, OnQueryMessage;

    private TcpClient _tcp;
    private StreamWriter _writer;
    // Lines held until the welcome (001)
    private List<string> _waiting;

    public void Connect(string host, int port)
    {
        _tcp = new(host, port);
        _writer = new(_tcp.GetStream()) { NewLine = "\r\n", AutoFlush = true };
        _waiting = new();
        OnConnected?.Invoke(this, EventArgs.Empty);
    }

    public void Login(string nick, string realname, int usermode, string username)
    {
        Write("NICK " + nick, true);
        Write("USER " + username + " " + usermode + " * :" + realname, true);
    }

    public void RfcJoin(string channel) { Write("JOIN " + channel, false); }

    public void SendMessage(SendType type, string target, string message) { Write("PRIVMSG " + target + " :" + message, false); }

    public void Listen()
    {
        StreamReader reader = new(_tcp.GetStream());
        string line;
        while ((line = reader.ReadLine()) != null)
        {
            // :prefix command target :text
            string[] p = (line.StartsWith(":") ? line : ": " + line).Split(' ', 4);
            if (p[1] == "PING")
            {
                Write("PONG " + p[2], true);
            }
            else if (p[1] == "001")
            {
                lock (this)
                {
                    _waiting.ForEach(_writer.WriteLine);
                    _waiting = null;
                }
            }
            else if (p[1] == "PRIVMSG")
            {
                bool toChannel = p[2].StartsWith("#");
                IrcEventArgs e = new() { Data = new() { Nick = p[0].Substring(1).Split('!')[0], Channel = toChannel ? p[2] : null } };
                e.Data.Message = p[3].StartsWith(":") ? p[3].Substring(1) : p[3];
                e.Data.Type = toChannel ? ReceiveType.ChannelMessage : ReceiveType.QueryMessage;
                (toChannel ? OnChannelMessage : OnQueryMessage)?.Invoke(this, e);
            }
        }
        OnDisconnected?.Invoke(this, EventArgs.Empty);
    }

    private void Write(string line, bool now)
    {
        lock (this)
        {
            if (now || _waiting == null)
            {
                _writer.WriteLine(line);
            }
            else
            {
                _waiting.Add(line);
            }
        }
    }
}
