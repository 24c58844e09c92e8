// Stand-in for the MSN Messenger service, on 127.0.0.1:1863.
using System.Net;
using System.Net.Sockets;

namespace MsnServer;

public class MsnService
{
    private readonly Dictionary<string, string> _passwords;
    private readonly Dictionary<string, List<string>> _lists;
    // Writers of the online accounts and of each conversation
    private readonly Dictionary<string, StreamWriter> _online = new();
    private readonly List<StreamWriter[]> _conversations = new();

    // Accounts as mail:password; each one's list holds the others
    public MsnService(string[] accounts)
    {
        _passwords = accounts.Select(account => account.Split(':')).ToDictionary(a => a[0], a => a[1]);
        _lists = _passwords.Keys.ToDictionary(mail => mail, mail => _passwords.Keys.Where(other => other != mail).ToList());
    }

    static void Main(string[] args)
    {
        new MsnService(args).Start();
        Thread.Sleep(Timeout.Infinite);
    }

    public void Start()
    {
        TcpListener listener = new(IPAddress.Loopback, 1863);
        listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                NetworkStream stream = listener.AcceptTcpClient().GetStream();
                new Thread(() => Serve(stream)) { IsBackground = true }.Start();
            }
        }) { IsBackground = true }.Start();
    }

    private void Serve(NetworkStream stream)
    {
        StreamReader reader = new(stream);
        StreamWriter writer = new(stream) { AutoFlush = true };
        // Commands here carry no transaction ID and the password goes in plain text, unlike the
        // MSN protocol, where each client command has an ID that the server echoes.
        string[] p = (reader.ReadLine() ?? "").Split(' ');
        if (p.Length != 3 || p[0] != "USR" || _passwords.GetValueOrDefault(p[1]) != p[2])
        {
            writer.WriteLine("ERR 911");
            stream.Close();
            return;
        }
        string mail = p[1], line;
        List<string> list = _lists[mail];
        writer.WriteLine("USR OK " + mail);
        while ((line = reader.ReadLine()) != null)
        {
            Console.WriteLine(mail + ": " + line);
            p = line.Split(' ', 3);
            lock (this)
            {
                if (p[0] == "SYN")
                {
                    list.ForEach(contact => writer.WriteLine("LST " + contact));
                    writer.WriteLine("SYN " + list.Count);
                }
                else if (p[0] == "ADC")
                {
                    list.Remove(p[1]);
                    list.Add(p[1]);
                    writer.WriteLine("ADC " + p[1]);
                }
                else if (p[0] == "CHG")
                {
                    _online[mail] = writer;
                    writer.WriteLine("CHG NLN");
                }
                else if (p[0] == "CAL" && !_online.ContainsKey(p[1]))
                {
                    writer.WriteLine("ERR 217");
                }
                else if (p[0] == "CAL")
                {
                    _conversations.Add(new[] { writer, _online[p[1]] });
                    writer.WriteLine("JOI " + _conversations.Count + " " + p[1]);
                    _online[p[1]].WriteLine("JOI " + _conversations.Count + " " + mail);
                }
                else if (p[0] == "MSG")
                {
                    StreamWriter[] members = _conversations[int.Parse(p[1]) - 1];
                    (members[0] == writer ? members[1] : members[0]).WriteLine("MSG " + p[1] + " " + mail + " " + p[2]);
                }
            }
        }
        lock (this)
        {
            _online.Remove(mail);
        }
    }
}
