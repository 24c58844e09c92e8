/*
 * Logs in to MSN on a background thread, tracks each conversation it is given and relays one
 * registered contact's messages to the IRC room. Init attaches handlers and calls Worker, which
 * connects, retrying until it succeeds, and syncs the contact list. OnSynchronizationCompleted
 * then sets the status online. ConversationCreated appends each new conversation to the shared
 * list, and the IRC side writes to the last entry of that list. The first contact to send a
 * message starting with !reg becomes reguser.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using DotMSN;
using Meebey.SmartIrc4net;

namespace MSNIRCBridge
{
    public class Msn_Client
    {
        /// <summary>
        /// Conversations are appended in ConversationCreated, and the IRC thread always sends to
        /// the last entry.
        /// </summary>
        private List<Conversation> Convos = new List<Conversation>();
        public List<Conversation> Conversations
        {
            get { return Convos; }
            set { Convos = value; }

        }

        private Thread _thread;

        public bool IsAlive
        { get { return _thread.IsAlive; } }

        /// <summary>
        ///  Creates our new thread.
        /// </summary>
        internal void Start()
        {
            _thread = new Thread(new ThreadStart(Init));
            _thread.Name = "Msn_Client";
            _thread.IsBackground = true;
            _thread.Start();

        }

        private static Messenger messenger;


        private static void Init()
        {
            messenger = new Messenger();


            // create event handlers... 
            messenger.ContactOnline += new Messenger.ContactOnlineHandler(ContactOnline);


            messenger.ConversationCreated += new Messenger.ConversationCreatedHandler(ConversationCreated);
            messenger.SynchronizationCompleted += new DotMSN.Messenger.SynchronizationCompletedHandler(OnSynchronizationCompleted);


            Worker();
        }
        /// <summary>
        /// Empty means no contact has registered yet. Once set, it is not cleared anywhere in this
        /// code.
        /// </summary>
        private static string reguser = "";

        // Our connect thread
        static void Worker()
        {
        Retry:
            try
            {
                Console.WriteLine("[MSN] Connecting to Msn...");
                // An MSNException anywhere in connect, sync or adding contacts restarts the whole
                // sequence after five seconds. Other exception types are not caught and leave the
                // thread.
                messenger.Connect(Core.MSN_USERNAME, Core.MSN_PASSWORD);
                messenger.SynchronizeList();
                // Each contact on the forward list is added again through AddContact.
                foreach (Contact thisbuddy in messenger.GetListEnumerator(DotMSN.MSNList.FL))
                {
                    messenger.AddContact(thisbuddy.Mail);

                }


            }
            catch (MSNException e)
            {
                Console.WriteLine("[MSN] Connecting failed: " + e.ToString());
                Console.WriteLine("[MSN] Retrying...");
                Thread.Sleep(5000);
                goto Retry;
            }
            Thread.Sleep(0);
        }

        private static void ConnectionEstablished(DotMSN.Conversation sender, EventArgs e)
        {
            Console.WriteLine("[MSN] Connection Established.");

        }

        private static void ConversationCreated(DotMSN.Messenger sender, DotMSN.ConversationEventArgs e)
        {
            e.Conversation.ContactJoin += new DotMSN.Conversation.ContactJoinHandler(ContactJoined);
            e.Conversation.ConnectionEstablished += new DotMSN.Conversation.ConnectionEstablishedHandler(ConnectionEstablished);
            e.Conversation.UserTyping += new DotMSN.Conversation.UserTypingHandler(ContactTyping);
            e.Conversation.MessageReceived += new DotMSN.Conversation.MessageReceivedHandler(MessageReceived);
           
            // Appending here is what lets the IRC handler find a conversation to write to.
            Core.MSN.Conversations.Add(e.Conversation);
        }

        private static void ContactOnline(DotMSN.Messenger sender, DotMSN.ContactEventArgs e)
        {
        }

        private static void ContactJoined(DotMSN.Conversation sender, DotMSN.ContactEventArgs e)
        {
        }
        private static void OnSynchronizationCompleted(DotMSN.Messenger sender, EventArgs e)
        {
            // Going online waits for the contact list sync to finish.
            messenger.SetStatus(MSNStatus.Online);
            Console.WriteLine("[MSN] Status set to online!\r\n");

        }

        private static void ContactTyping(DotMSN.Conversation sender, DotMSN.ContactEventArgs e)
        {
        }

        // message handlers
        private static void MessageReceived(DotMSN.Conversation sender, DotMSN.MessageEventArgs e)
        {

            Console.WriteLine(e.Sender.Mail + " says: " + e.Message.Text);

            // Only the first !reg is honoured. While reguser is empty, the sender is stored and
            // gets a reply, and nothing is relayed. A later !reg from the registered contact falls
            // through and is sent to IRC as plain text.
            if (e.Message.Text.StartsWith("!reg")) { if (reguser == "") { reguser = e.Sender.Mail; sender.SendMessage("!!!!!!!IRC WILL NOW PWN j00!!!!!!!"); return; } }
            if (e.Sender.Mail == reguser) { Core.IRC.Client.SendMessage(SendType.Message, Core.IRC_ROOM, e.Message.Text); }


        }

        internal void OpenConversation()
        {
            // Asks for a conversation with the registered contact. The new conversation reaches
            // the list only when ConversationCreated fires.
            messenger.RequestConversation(reguser);
        }
    }

}
