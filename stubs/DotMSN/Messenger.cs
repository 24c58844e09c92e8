// Stand-in for the DotMSN library: a client of stubs/MsnServer.
using System.Net.Sockets;

namespace DotMSN;

public enum MSNList { FL }

public enum MSNStatus { Online }

public class MSNException : Exception
{
    public MSNException(string message) : base(message) { }
}

public class Contact
{
    public string Mail;
}

public class Message
{
    public string Text;
}

public class ContactEventArgs : EventArgs { }

public class ConversationEventArgs : EventArgs
{
    public Conversation Conversation;
}

public class MessageEventArgs : EventArgs
{
    public Contact Sender;
    public Message Message;
}

public class Conversation
{
    public delegate void ContactJoinHandler(Conversation sender, ContactEventArgs e);
    public delegate void ConnectionEstablishedHandler(Conversation sender, EventArgs e);
    public delegate void UserTypingHandler(Conversation sender, ContactEventArgs e);
    public delegate void MessageReceivedHandler(Conversation sender, MessageEventArgs e);
    public event ContactJoinHandler ContactJoin;
    public event ConnectionEstablishedHandler ConnectionEstablished;
    public event UserTypingHandler UserTyping;
    public event MessageReceivedHandler MessageReceived;

    internal Messenger Messenger;
    internal string Id;

    public void SendMessage(string text) { Messenger.Send("MSG " + Id + " " + text); }

    internal void Receive(string[] p)
    {
        if (p[0] == "MSG")
        {
            MessageReceived?.Invoke(this, new MessageEventArgs { Sender = new Contact { Mail = p[2] }, Message = new Message { Text = p[3] } });
            return;
        }
        ConnectionEstablished?.Invoke(this, EventArgs.Empty);
    }
}

public class Messenger
{
    public delegate void ContactOnlineHandler(Messenger sender, ContactEventArgs e);
    public delegate void ConversationCreatedHandler(Messenger sender, ConversationEventArgs e);
    public delegate void SynchronizationCompletedHandler(Messenger sender, EventArgs e);
    public event ContactOnlineHandler ContactOnline;
    public event ConversationCreatedHandler ConversationCreated;
    public event SynchronizationCompletedHandler SynchronizationCompleted;

    private StreamReader _reader;
    private TextWriter _writer;
    private readonly List<Contact> _list = new();
    private readonly Dictionary<string, Conversation> _conversations = new();
    private readonly AutoResetEvent _synchronized = new(false);

    public void Connect(string mail, string password)
    {
        try
        {
            NetworkStream stream = new TcpClient("127.0.0.1", 1863).GetStream();
            _reader = new(stream);
            _writer = TextWriter.Synchronized(new StreamWriter(stream) { AutoFlush = true });
        }
        catch (SocketException e)
        {
            throw new MSNException(e.Message);
        }
        Send("USR " + mail + " " + password);
        if (_reader.ReadLine() != "USR OK " + mail)
        {
            throw new MSNException("Sign-in refused");
        }
        new Thread(Read) { IsBackground = true }.Start();
    }

    public void SynchronizeList()
    {
        Send("SYN");
        _synchronized.WaitOne();
    }

    /// <summary>
    /// The list argument is ignored in this stub, unlike DotMSN, which returns the named list;
    /// every contact from the LST lines is returned.
    /// </summary>
    public IEnumerable<Contact> GetListEnumerator(MSNList list) { return _list; }

    public void AddContact(string mail) { Send("ADC " + mail); }

    /// <summary>
    /// The status argument is ignored in this stub, which always sends NLN, unlike DotMSN, which
    /// sends the code for the given status.
    /// </summary>
    public void SetStatus(MSNStatus status) { Send("CHG NLN"); }

    public void RequestConversation(string mail) { Send("CAL " + mail); }

    internal void Send(string line) { _writer.WriteLine(line); }

    private void Read()
    {
        string line;
        while ((line = _reader.ReadLine()) != null)
        {
            string[] p = line.Split(' ', 4);
            if (p[0] == "LST")
            {
                _list.Add(new() { Mail = p[1] });
            }
            else if (p[0] == "SYN")
            {
                SynchronizationCompleted?.Invoke(this, EventArgs.Empty);
                _synchronized.Set();
            }
            else if (p[0] == "JOI")
            {
                _conversations[p[1]] = new() { Messenger = this, Id = p[1] };
                ConversationCreated?.Invoke(this, new ConversationEventArgs { Conversation = _conversations[p[1]] });
            }
            if (p[0] == "JOI" || p[0] == "MSG")
            {
                _conversations[p[1]].Receive(p);
            }
        }
    }
}
