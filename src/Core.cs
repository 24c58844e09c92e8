/*
 * Holds the bridge's settings and one shared instance of each client, and starts both. Each client
 * runs on its own thread, and the IRC side reaches the MSN client's conversation list through the
 * static MSN property.
 */
using System;
using System.Threading;


namespace MSNIRCBridge
{
    public class Core
    {
        // Get our MSN Client
        public static Msn_Client MSN
        { get { return mClient; } }

        // Get our IRC Client
        public static Irc_Client IRC
        { get { return iClient; } }

        // Irc
        public static string IRC_NICK = "Relay|MSNBOT";
        /// <summary>
        /// Server and password come from environment variables, and the literal is used only when
        /// the variable is unset.
        /// </summary>
        public static string IRC_SERVER = Environment.GetEnvironmentVariable("IRC_SERVER") ?? "irc.chat.example";
        public static int IRC_PORT = 6667;
        public static string IRC_ROOM = "#isxwow";

        // Settings
        public static string MSN_USERNAME = "bridgebot@mail.example";
        public static string MSN_PASSWORD = Environment.GetEnvironmentVariable("MSN_PASSWORD") ?? "<MSN_PASSWORD>";

        
        // Global Clients
        static Irc_Client iClient = new Irc_Client();        
        static Msn_Client mClient = new Msn_Client();
       

        // To start handling our threads.
        static void Main(string[] args)
        {
            
            Console.WriteLine("Starting MSN Thread!");
            mClient.Start(); // Start our msn thread


            Console.WriteLine("Starting IRC Thread!");
            iClient.Start(); // Start our irc thread
            
            Console.WriteLine("Sleeping Main Thread!");
            // Both client threads are background threads, so this endless loop is what keeps the
            // process, and them, running.
            while (true)
            {
            
            }
        }       
    }
}
