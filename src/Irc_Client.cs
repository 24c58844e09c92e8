/*
 * Connects to the IRC server on a background thread and relays channel messages into the newest
 * MSN conversation. Run attaches the handlers before connecting, OnConnected logs in, joins the
 * room and listens, and OnDisconnected reconnects under a changed nick. One static IrcClient is
 * shared by every instance and exposed through Client, which the MSN side uses to post into the
 * room.
 */
using System;
using Meebey.SmartIrc4net;
using System.Threading;

namespace MSNIRCBridge
{
    public class Irc_Client
    {

        static IrcClient irc = new IrcClient();

        public IrcClient Client
        {
            get { return irc; }
        }

        private Thread _thread;
        public bool IsAlive
        { get { return _thread.IsAlive; } }

        /// <summary>
        ///  Creates our new thread.
        /// </summary>
        internal void Start()
        {
            _thread = new Thread(new ThreadStart(Run));
            _thread.Name = "Irc_Client";
            _thread.IsBackground = true;
            _thread.Start();

        }

        /// <summary>
        ///  Hooks up the IRC events and connects to the server.
        /// </summary>
        public static void Run()
        {
            // Handlers are attached before Connect so that OnConnected fires for this first
            // connection too.
            irc.OnConnected += new EventHandler(OnConnected);
            irc.OnChannelMessage += new IrcEventHandler(OnChannelMessage);
            irc.OnQueryMessage += new IrcEventHandler(OnQueryMessage);
            irc.OnDisconnected += new EventHandler(OnDisconnected);
            try
            {
                Console.WriteLine("[IRC] Trying to connect to {0}", Core.IRC_SERVER);
                irc.Connect(Core.IRC_SERVER, Core.IRC_PORT);
            }
            catch (Exception e)
            {
                // this should not happen by just connecting, but maybe later on
                Console.Write("[IRC] Failed to connect:\n" + e.Message);
                // A failed connect waits for a key, then exit code 1 ends the whole process, MSN
                // thread included.
                Console.ReadKey();
                Environment.Exit(1);
            }
        }


        private static void OnDisconnected(object sender, EventArgs e)
        {
            // Each disconnect appends another 2, so after two drops the nick is Relay|MSNBOT22.
            // OnConnected logs in with whatever the nick is at that point.
            Core.IRC_NICK += "2";
            irc.Connect(Core.IRC_SERVER, Core.IRC_PORT);
        }


        private static void OnConnected(object sender, EventArgs e)
        {
            irc.Login(Core.IRC_NICK, "RelayMSN|IRCBot", 0, "RelayMSN|IRCBot");
            irc.RfcJoin(Core.IRC_ROOM);
            // Listen runs the receive loop that raises the channel and query events.
            irc.Listen();
        }

        private static void OnChannelMessage(object sender, IrcEventArgs e)
        {
            // Nothing is relayed until MSN has at least one conversation. The newest conversation
            // then receives text such as (#isxwow) <nick> hello.
            if (Core.MSN.Conversations.Count != 0)
            {
                string msg = "(" + e.Data.Channel + ") <" + e.Data.Nick + "> " + e.Data.Message;
                Console.WriteLine(msg);
                if (Core.MSN.Conversations.Count != 0)
                {
                    Core.MSN.Conversations[Core.MSN.Conversations.Count - 1].SendMessage(msg);
                }
                else
                {
                    // Our connection got broken?!
                    Core.MSN.OpenConversation();
                    Core.MSN.Conversations[Core.MSN.Conversations.Count - 1].SendMessage(msg);
                }
            }
            

        }

        /// <summary>
        /// Private messages are only written to the console, never relayed.
        /// </summary>
        private static void OnQueryMessage(object sender, IrcEventArgs e)
        {
            Console.WriteLine(e.Data.Type + ":");
            Console.WriteLine("(private) <" + e.Data.Nick + "> " + e.Data.Message);
        }
    }
}
