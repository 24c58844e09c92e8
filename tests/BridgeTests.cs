using System.Net;
using System.Net.Sockets;
using DotMSN;
using MSNIRCBridge;
using MsnServer;
using Xunit;

public class BridgeTests
{
    const string Bot = "bridgebot@mail.example";

    // What the bot and the MSN service ("mail: line" for each line it gets) print
    readonly StringWriter _console = new();
    readonly List<Conversation> _conversations = new();

    [Fact]
    public void BridgeRelaysBetweenIrcAndMsn()
    {
        Console.SetOut(_console);
        // Each account's list holds the other two, so the bot's list starts with alice and bob,
        // which gives the ADC lines awaited below.
        new MsnService(new[] { Bot + ":" + Core.MSN_PASSWORD, "alice:pw", "bob:pw" }).Start();
        TcpListener ircServer = new(IPAddress.Loopback, Core.IRC_PORT);
        ircServer.Start();
        Core.IRC_SERVER = "127.0.0.1";
        // SetStatus in SignIn marks the users online, and the service rejects CAL to anyone who is
        // not online.
        Messenger alice = SignIn("alice"), bob = SignIn("bob");
        Core.MSN.Start();
        Core.IRC.Start();

        // IRC sign-on, a channel message with no conversation, a private message
        var irc = SignOn(ircServer, "Relay|MSNBOT");
        irc.Writer.WriteLine(":carol!c@host PRIVMSG #isxwow :early");
        irc.Writer.WriteLine(":carol!c@host PRIVMSG Relay|MSNBOT :psst");
        WaitFor("QueryMessage:");
        WaitFor("(private) <carol> psst");

        // MSN sign-in
        WaitFor("[MSN] Status set to online!");
        WaitFor(Bot + ": ADC alice");
        WaitFor(Bot + ": ADC bob");

        // Conversations; alice registers, bob can't
        alice.RequestConversation(Bot);
        WaitFor(() => _conversations.Count == 1);
        WaitFor("[MSN] Connection Established.");
        Assert.Single(Core.MSN.Conversations);
        _conversations[0].SendMessage("!reg");
        // The service prints every line it gets as "mail: line", so the bot's reply shows up in
        // _console.
        WaitFor(Bot + ": MSG 1 !!!!!!!IRC WILL NOW PWN j00!!!!!!!");
        bob.RequestConversation(Bot);
        WaitFor(() => _conversations.Count == 2);
        _conversations[1].SendMessage("!reg");
        _conversations[1].SendMessage("from bob");
        WaitFor("bob says: from bob");

        // MSN to IRC, from the relay user only
        _conversations[0].SendMessage("hello irc");
        // If anything else had been relayed to IRC, such as "early" or bob's text, it would be
        // read here first and the assertion would fail; the read times out after 10 s.
        Assert.Equal("PRIVMSG #isxwow :hello irc", irc.Reader.ReadLine());

        // OpenConversation; IRC to the newest conversation
        Core.MSN.OpenConversation();
        // Both sides must count 3: the user's messenger and the bot, so the next IRC line has a
        // conversation to go to.
        WaitFor(() => _conversations.Count == 3 && Core.MSN.Conversations.Count == 3);
        irc.Writer.WriteLine(":carol!c@host PRIVMSG #isxwow :hi msn");
        WaitFor(Bot + ": MSG 3 (#isxwow) <carol> hi msn");

        // Reconnect
        irc.Reader.Close();
        SignOn(ircServer, "Relay|MSNBOT2");
    }

    Messenger SignIn(string mail)
    {
        Messenger messenger = new();
        // The handler is set before Connect starts the reading thread that raises
        // ConversationCreated.
        messenger.ConversationCreated += (sender, e) => _conversations.Add(e.Conversation);
        messenger.Connect(mail, "pw");
        messenger.SetStatus(MSNStatus.Online);
        return messenger;
    }

    // Plays the IRC server
    static (StreamReader Reader, StreamWriter Writer) SignOn(TcpListener server, string nick)
    {
        // Waits up to 10 s (10,000,000 µs) for a pending connection, so the accept cannot block
        // the test forever.
        Assert.True(server.Server.Poll(10000000, SelectMode.SelectRead));
        NetworkStream stream = server.AcceptTcpClient().GetStream();
        stream.ReadTimeout = 10000;
        StreamReader reader = new(stream);
        StreamWriter writer = new(stream) { NewLine = "\r\n", AutoFlush = true };
        Assert.Equal("NICK " + nick, reader.ReadLine());
        Assert.StartsWith("USER ", reader.ReadLine());
        // JOIN is expected only after the 001 welcome, because the IRC client holds it until then.
        writer.WriteLine(":irc.test 001 " + nick + " :Welcome");
        Assert.Equal("JOIN #isxwow", reader.ReadLine());
        return (reader, writer);
    }

    void WaitFor(string printed)
    {
        // Locks Console.Out while reading the captured text, which other threads write to.
        WaitFor(() => { lock (Console.Out) { return _console.ToString().Contains(printed); } });
    }

    static void WaitFor(Func<bool> done)
    {
        // Polls for up to 10,000 ms and fails the test on timeout.
        Assert.True(SpinWait.SpinUntil(done, 10000));
    }
}
