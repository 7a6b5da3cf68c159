// A stand-in for the chat server that CCClient_WPF3 talks to. It listens on TCP port 8855, sends every
// line a client sends on to all connected clients and sends "Alive" to each of them once a second.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ChatServer
{
    public class Program
    {
        static List<Socket> clients = new List<Socket>();

        public static void Main(string[] args)
        {
            // A dual-mode IPv6 socket bound to every address takes IPv4 clients too.
            Socket ListenSocket = new Socket(AddressFamily.InterNetworkV6, SocketType.Stream, ProtocolType.Tcp);
            ListenSocket.DualMode = true;
            ListenSocket.Bind(new IPEndPoint(IPAddress.IPv6Any, 8855));
            ListenSocket.Listen(16);
            Console.WriteLine("Chat server listening on port 8855.");

            Thread thread_alive = new Thread(SendAlive);
            thread_alive.IsBackground = true;
            thread_alive.Start();
            while (true)
            {
                Socket client = ListenSocket.Accept();
                lock (clients)
                {
                    clients.Add(client);
                }
                Thread thread_recive = new Thread(() => Recive(client));
                thread_recive.IsBackground = true;
                thread_recive.Start();
            }
        }

        /// <summary>
        /// Collects what one client sends until a "\n", then hands on the whole line, so a line
        /// that arrives over two reads still goes on as one.
        /// </summary>
        static void Recive(Socket client)
        {
            byte[] bytes = new byte[4096];
            List<byte> line = new List<byte>();
            try
            {
                int count = client.Receive(bytes);
                while (count > 0)
                {
                    for (int i = 0; i < count; i++)
                    {
                        line.Add(bytes[i]);
                        if (bytes[i] == (byte)'\n')
                        {
                            byte[] message = line.ToArray();
                            line.Clear();
                            Console.Write(Encoding.UTF8.GetString(message));
                            Broadcast(message);
                        }
                    }
                    count = client.Receive(bytes);
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            Drop(client);
        }

        static void SendAlive()
        {
            byte[] alive = Encoding.UTF8.GetBytes("Alive\n");
            while (true)
            {
                Thread.Sleep(1000);
                Broadcast(alive);
            }
        }

        static void Broadcast(byte[] message)
        {
            lock (clients)
            {
                foreach (Socket client in clients.ToArray())
                {
                    try
                    {
                        client.Send(message);
                    }
                    catch (SocketException)
                    {
                        Drop(client);
                    }
                }
            }
        }

        static void Drop(Socket client)
        {
            lock (clients)
            {
                clients.Remove(client);
            }
            client.Close();
        }
    }
}
