using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.Threading;
using System.Net;
using System.Diagnostics;
using System.Collections;

namespace AutoPoll
{
    /// <summary>
    /// Static class to broadcast polled data to any connected clients
    /// </summary>
    static class BroadcastServer
    {
        /// <summary>
        /// Set to true to enable broadcasting through this port
        /// </summary>
        public static bool enabled = false;

        /// <summary>
        /// This is the IP port on which broadcast server will wait for connections.
        /// </summary>
        private static int ipPort = 3270;

        /// <summary>
        /// Set to true to suppress the use of binary headers
        /// </summary>
        private static bool suppressHeader = false;

        /// <summary>
        /// Set to true to force broadcast headers to be readable text instead of data structures
        /// </summary>
        private static bool useTextHeader = false;

        /// <summary>
        /// If not running, Write() calls are ignored.
        /// </summary>
        static private bool running = false;

        /// <summary>
        /// Wait for clients to attach on a background thread.
        /// </summary>
        static private Thread tServer;
        
        /// <summary>
        /// Server waits for connections through this object.
        /// </summary>
        static private TcpListener server;

        /// <summary>
        /// List of all clients connected to the server.
        /// </summary>
        static private ArrayList clients = new ArrayList();

        /// <summary>
        /// Get/set flag that enables/disables the BroadcastServer port
        /// </summary>
        public static bool Enabled { get { return enabled; } set { enabled = value; } }

        /// <summary>
        /// Get/set the IP port used to pass data
        /// </summary>
        public static int IPPort { get { return ipPort; } set { ipPort = value; } }
        
        /// <summary>
        /// Get/set flag whether to disable the use of binary headers
        /// </summary>
        public static bool SuppressHeader { get { return suppressHeader; } set { suppressHeader = value; } }

        /// <summary>
        /// Get/set flag whether to use text or binary headers
        /// </summary>
        public static bool UseTextHeader { get { return useTextHeader; } set { useTextHeader = value; } }

        /// <summary>
        /// Read only flag that tells when there are client connected and we are running.
        /// </summary>
        public static bool ActiveConnections { get { return running && clients.Count > 0; } }

        /// <summary>
        /// Start the server that broadcasts data to clients connected on this port
        /// </summary>
        public static void Start()
        {
            // Start does nothing when broadcasting is disabled or already running, so repeated
            // calls never open a second listener on the same port.
            if (Enabled && !running)
            {
                Trace.WriteLine("Starting socket reporting.");
                // Set before the listener thread exists so Write calls made during startup are not
                // dropped.
                running = true;
                // A fresh list on every start drops any client left from a previous run.
                clients = new ArrayList();
                server = new TcpListener(IPAddress.Any, ipPort);
                server.Start();
                // AcceptTcpClient blocks, so accepting runs on its own thread to keep the caller
                // free.
                tServer = new Thread(ServerThread);
                tServer.Start();
            }
        }

        /// <summary>
        /// Stop the server that broadcasts data to clients on this port
        /// </summary>
        public static void Stop()
        {
            if (running)
            {
                Trace.WriteLine("Stopping socket reporting.");

                try
                {
                    // Stopping the listener makes the blocked AcceptTcpClient throw, which is how
                    // the server thread ends.
                    server.Stop();
                    // Waits at most 5 seconds; if the thread is still alive, shutdown goes on and
                    // only a warning is logged.
                    if (!tServer.Join(5000))
                    {
                        Trace.WriteLine("Warning: Failed stopping socket reporting server thread w/in 5 sec.");
                    }

                    // Stop any clients
                    lock (clients)
                    {
                        foreach (TcpClient c in clients)
                        {
                            // The stream gets up to 1000 ms to send pending data before the client
                            // is closed.
                            try { c.GetStream().Close(1000); } catch (Exception) { }
                            c.Close();
                        }
                        clients.Clear();
                    }
                }
                catch (Exception e)
                {
                    Trace.WriteLine("Unexpected exception: " + e.Message);
                }
                // Cleared even when shutdown threw, so Start can run again afterwards.
                running = false;
            }
        }

        /// <summary>
        /// Write data to all connected clients.
        /// </summary>
        /// <param name="data"></param>
        public static void Write(byte[] data, BroadcastHeader bh)
        {
            // Taking the lock before checking running keeps Stop and the accept thread from
            // changing the list during the loop.
            lock (clients)
            {
                if (running)
                {
                    // Write data to each client
                    for (int i = 0; i < clients.Count; i++)
                    {
                        TcpClient c = (TcpClient)clients[i];
                        try
                        {
                            // With headers on, each client gets the header first and then the
                            // data, so a reader can frame the payload from the header.
                            if (!suppressHeader)
                            {
                                // Built again for each client; the bytes are the same every time.
                                byte[] header = bh.GetBytes(UseTextHeader);
                                c.GetStream().Write(header, 0, header.Length);
                            }
                            c.GetStream().Write(data, 0, data.Length);
                        }
                        catch (Exception)
                        {
                            // Close/remove client on exception
                            Trace.WriteLine("Disconnecting from broadcast client " + c.Client.RemoteEndPoint);
                            // Any write failure drops the client for good; it has to reconnect to
                            // get more data.
                            c.Close();
                            clients.RemoveAt(i);
                            // Moves the index back so the entry that slid into slot i after
                            // RemoveAt is not skipped.
                            i -= 1;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A background thread waiting for clients to connect to the TCP server.  Add the
        /// clients that connect to a list.
        /// </summary>
        static private void ServerThread()
        {
            // A SocketException from the accept call is the normal stop path; anything else is
            // only logged, and then the thread ends.
            try
            {
                Trace.WriteLine("Waiting for socket reporting clients.");

                // Accept clients until the server stops
                while (true)
                {
                    // Wait until a client is accepted, then add them to the client list
                    TcpClient c = server.AcceptTcpClient();

                    // A client that connects after Stop has cleared the list can still be added
                    // here.
                    if (c != null)
                    {
                        Trace.WriteLine("Connecting to broadcast client: " + c.Client.RemoteEndPoint.ToString());
                        // Locked because Write and Stop go through the same list from other
                        // threads.
                        lock (clients)
                            clients.Add(c);
                    }
                }
            }
            catch (SocketException)
            {
                // Server stopped - no problem.
                Trace.WriteLine("Server thread stopping.");
            }
            catch (Exception e)
            {
                // Any other error ends the thread too, so no new clients are accepted until Stop
                // and Start are called again.
                Trace.WriteLine("Unexpected exception: " + e.Message);
            }


        }

    }
}
