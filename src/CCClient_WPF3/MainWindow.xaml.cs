/*
 * Runs a chat window that exchanges newline-terminated UTF-8 text with a server over one TCP
 * socket. A background thread in Recive reads the socket, splits the stream into lines and puts
 * them on message_queue, along with status notes from Connect. A BackgroundWorker takes one entry
 * at a time off that queue, and its completion handler, on the UI thread, appends the entry to
 * MessageBox and refreshes the connect icons before restarting the worker. Connect opens the
 * socket and announces the user, and GetSend writes typed text through Send. The connected flag
 * and ClientSocket are shared by the UI thread and the receive thread.
 */
using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using System.Windows.Threading;
using System.ComponentModel;
using System.Text.RegularExpressions;

namespace CCClient_WPF3
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set true by Connect once the socket connects and false by Recive after a failed read;
        /// the UI thread reads it to pick the icon and to decide whether GetSend sends.
        /// </summary>
        bool connected;
        /// <summary>
        /// Sent as the speaker name in the join announcement and in front of each outgoing message.
        /// </summary>
        string username = System.Environment.UserName;
        /// <summary>
        /// Recive replaces this with a new unconnected socket after each failure, so each use reads
        /// the field fresh.
        /// </summary>
        Socket ClientSocket = new Socket(SocketType.Stream, ProtocolType.IP);
        BackgroundWorker CrossThreadRecive = new BackgroundWorker();
        /// <summary>
        /// The one hand-off point between threads: Recive and Connect enqueue, and only DoWork
        /// dequeues, so its count check is followed by a dequeue that succeeds.
        /// </summary>
        public ConcurrentQueue<String> message_queue = new ConcurrentQueue<string>();
        String connected_ip = "";
        Thread thread_recive;

        public MainWindow()
        {
            InitializeComponent();
            CrossThreadRecive = new BackgroundWorker();

            // Wired after InitializeComponent so the completion handler can reach MessageBox and
            // the icons; the worker is created on the UI thread, so its completion handler runs
            // there.
            CrossThreadRecive.DoWork += new DoWorkEventHandler(CrossThreadRecive_DoWork);
            CrossThreadRecive.RunWorkerCompleted += new RunWorkerCompletedEventHandler(CrossThreadRecive_RunWorkerCompleted);
            CrossThreadRecive.RunWorkerAsync();
            // Marked as a background thread so its endless loop does not keep the process alive
            // after Application.Current.Shutdown.
            thread_recive = new Thread(Recive);
            thread_recive.IsBackground = true;
            thread_recive.Start();

        }

        private void CrossThreadRecive_DoWork(object sender, DoWorkEventArgs e)
        {
            string result = "";
            // Polls every millisecond until a non-empty entry comes off the queue; the worker then
            // finishes and hands that entry to the completion handler as e.Result.
            while (result == "")
            {
                Thread.Sleep(1);
                if (message_queue.Count > 0)
                {
                    message_queue.TryDequeue(out result);
                }
            }
            e.Result = result;
        }

        private void CrossThreadRecive_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                // The Base64 form starts with 'A' only when the first UTF-8 byte is below 4, so
                // entries beginning with such a control byte are not shown; a null result throws
                // here and lands in the catch.
                if (!Convert.ToBase64String(Encoding.UTF8.GetBytes(e.Result as string)).StartsWith("A"))
                {
                    string text = e.Result as string;
                    // Strips every CR, LF and CRLF, so 'Attempting to Connect...\n' shows as one
                    // line; the line break comes from the '\n' put in front when appending.
                    text = Regex.Replace(text, @"\r\n?|\n", "");
                    if (text != "Alive")
                    {
                        MessageBox.AppendText("\n" + text);
                        MessageBox.ScrollToEnd();
                    }
                }
                // The icons follow connected only when a message arrives; the disconnect note that
                // Recive enqueues is what makes a drop visible.
                if (connected)
                {
                    ConnectIcon.Visibility = Visibility.Hidden;
                    DisconnectIcon.Visibility = Visibility.Visible;
                }
                else
                {
                    ConnectIcon.Visibility = Visibility.Visible;
                    DisconnectIcon.Visibility = Visibility.Hidden;
                }

                // Restarting from the completion handler keeps the loop going, one message per
                // worker run; the worker is no longer busy at this point, so RunWorkerAsync
                // accepts the call.
                CrossThreadRecive.RunWorkerAsync();
            }
            catch (Exception)
            {
                // A message that fails to show must not stop the display loop.
                CrossThreadRecive.RunWorkerAsync();
            }
        }
        /// <summary>
        /// Runs forever on a background thread and only reads while the socket reports Connected.
        /// Each read takes up to 4096 bytes and splits the text on "\n"; the piece after the last "\n"
        /// waits for the next read. Empty pieces are dropped, so "a\n\nb\n" queues only "a" and "b".
        /// </summary>
        public void Recive()
        {
            string rest = "";
            // A Decoder, unlike Encoding.GetString, holds an incomplete multi-byte UTF-8 sequence
            // split across two reads and finishes it on the next call.
            Decoder decoder = Encoding.UTF8.GetDecoder();
            while (true)
            {
                Thread.Sleep(1);
                byte[] bytes = new byte[4096];
                // While not connected the loop only sleeps, and it reads the field each pass, so
                // it picks up the socket as soon as Connect connects it.
                if (ClientSocket.Connected)
                {
                    try
                    {
                        int count = ClientSocket.Receive(bytes);
                        // A read of 0 bytes means the server closed the connection.
                        if (count == 0)
                            throw new SocketException((int)SocketError.Disconnecting);
                        // GetMaxCharCount sizes the buffer for the worst case, so GetChars cannot
                        // overflow it.
                        char[] chars = new char[Encoding.UTF8.GetMaxCharCount(count)];
                        // Example: reading "hi\nyo" splits into ["hi","yo"], which queues "hi" and
                        // keeps "yo"; the next read "u\n" gives "you\n", which splits into
                        // ["you",""], queues "you" and leaves rest empty.
                        string[] lines = (rest + new string(chars, 0, decoder.GetChars(bytes, 0, count, chars, 0))).Split(new string[] { "\n" }, StringSplitOptions.None);
                        rest = lines[lines.Length - 1];
                        foreach (string line in lines.Take(lines.Length - 1))
                        {
                            if (line != "")
                            {
                                message_queue.Enqueue(line);
                            }
                        }
                    }
                    catch (System.Net.Sockets.SocketException)
                    {
                        // A receive that times out after the 2000 ms set in Connect arrives here
                        // as a SocketException, so a quiet server is treated as a lost connection,
                        // as is a server that closed it.
                        connected = false;
                        message_queue.Enqueue("Connection Timeout. Disconnected.");
                        // A disconnected Socket cannot be connected again, so it is closed and
                        // replaced; rest and the decoder are cleared so partial data from the old
                        // connection does not prefix the next one.
                        ClientSocket.Shutdown(SocketShutdown.Both);
                        ClientSocket.Disconnect(false);
                        ClientSocket.Close();
                        ClientSocket = new Socket(SocketType.Stream, ProtocolType.IP);
                        rest = "";
                        decoder.Reset();
                    }
                }
            }
        }

        public void CheckAlive()
        {

        }
        public bool Connect(bool Lan)
        {
            message_queue.Enqueue("Attempting to Connect...\n");
            try
            {
                // Resolves the server host on every call and takes the first address returned; the
                // non-LAN branch connects to that address.
                connected_ip = Dns.GetHostAddresses("chat-server.example").FirstOrDefault().ToString();
                message_queue.Enqueue("Connected to Domain: " + connected_ip);
            }
            catch(System.Net.Sockets.SocketException)
            {
                message_queue.Enqueue("Could not connect to Domain");
                return false;
            }

            // Applies to every later Receive on this socket; Recive treats the resulting timeout
            // as a disconnect.
            ClientSocket.ReceiveTimeout = 2000;
            // When already connected, nothing is opened and true is returned, so repeated clicks
            // do not reconnect.
            if (!connected)
            {


                if (!Lan)
                {
                    try
                    {
                        ClientSocket.Connect(IPAddress.Parse(connected_ip), 8855);
                        connected = true;
                        // The join line ends in '\n' so a receiver that splits on newlines sees it
                        // as one whole line.
                        byte[] Buffer = Encoding.UTF8.GetBytes(username + " has joined the Server.\n");
                        ClientSocket.Send(Buffer);
                        return true;
                    }
                    catch (Exception ex)
                    {
                        message_queue.Enqueue("Connection Failed: " + ex.Message + " " + connected_ip + ".");
                        connected = false;
                        return false;
                    }
                }
                else
                {
                    try
                    {
                        // Connects to a fixed LAN address on the same port instead of the resolved
                        // one; this failure note leaves out the exception text.
                        ClientSocket.Connect(IPAddress.Parse("192.168.0.42"), 8855);
                        connected = true;
                        byte[] Buffer = Encoding.UTF8.GetBytes(username + " has joined the Server.\n");
                        ClientSocket.Send(Buffer);
                        return true;
                    }
                    catch (Exception)
                    {
                        message_queue.Enqueue("Connection Failed");
                        connected = false;
                        return false;
                    }
                }
            }
            else
            {
                return true;
            }
        }

        public bool Send(String msg)
        {
            // No newline is added here; callers such as GetSend append the '\n' that ends a line.
            byte[] Buffer = Encoding.UTF8.GetBytes(msg);
            try
            {
                ClientSocket.Send(Buffer);
            }
            catch (Exception)
            {
                // A dropped connection that Recive has not noticed yet, or a socket it just closed.
                return false;
            }
            return true;
        }

        public void Exit()
        {
            try
            {
                // Shutdown and Disconnect throw on a socket that was never connected or was
                // already dropped; the empty catch lets the application still shut down.
                ClientSocket.Shutdown(SocketShutdown.Both);
                ClientSocket.Disconnect(false);
            }
            catch { }
            Application.Current.Shutdown();
        }

        public void Minimize()
        {
            this.WindowState = WindowState.Minimized;
        }

        public void GetSend()
        {
            if (connected)
            {
                // The wire format is "name: text\n". When not connected or the send fails, the typed
                // text stays in the box.
                if (Send(this.username + ": " + this.InputBox.Text + "\n"))
                    this.InputBox.Text = "";
            }
        }
        private void ConnectCallback(IAsyncResult ar)
        {
            // Takes the socket from the async state object and marks the connection live; the
            // receive thread starts reading it on its next pass.
            ClientSocket = (Socket)ar.AsyncState;
            message_queue.Enqueue("Reconnected");
            connected = true;

        }

        private void Drag(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so presses of other buttons are
            // ignored.
            if (Mouse.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        private void MessageBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Keeps the newest line in view after every change, including appends from the display
            // loop and clearing.
            MessageBox.ScrollToEnd();
        }

        /// <summary>
        /// Hover handlers for each button: entering sets a lighter grey (80) background and border,
        /// and leaving restores the darker grey (50).
        /// </summary>
        private void ColorChange_ButtonClose(object sender, MouseEventArgs e)
        {
            CloseButton.Background = new SolidColorBrush(Color.FromRgb(80, 80, 80));
            CloseButton.BorderBrush = new SolidColorBrush(Color.FromRgb(80, 80, 80));
        }

        private void ColorChange_ButtonClose_Exit(object sender, MouseEventArgs e)
        {
            CloseButton.Background = new SolidColorBrush(Color.FromRgb(50, 50, 50));
            CloseButton.BorderBrush = new SolidColorBrush(Color.FromRgb(50, 50, 50));
        }

        private void ColorChange_ButtonMin(object sender, MouseEventArgs e)
        {
            MinButton.Background = new SolidColorBrush(Color.FromRgb(80, 80, 80));
            MinButton.BorderBrush = new SolidColorBrush(Color.FromRgb(80, 80, 80));
        }

        private void ColorChange_ButtonMin_Exit(object sender, MouseEventArgs e)
        {
            MinButton.Background = new SolidColorBrush(Color.FromRgb(50, 50, 50));
            MinButton.BorderBrush = new SolidColorBrush(Color.FromRgb(50, 50, 50));
        }

        private void ColorChange_ButtonSend(object sender, MouseEventArgs e)
        {
            SendButton.Background = new SolidColorBrush(Color.FromRgb(80, 80, 80));
            SendButton.BorderBrush = new SolidColorBrush(Color.FromRgb(80, 80, 80));
        }

        private void ColorChange_ButtonSend_Exit(object sender, MouseEventArgs e)
        {
            SendButton.Background = new SolidColorBrush(Color.FromRgb(50, 50, 50));
            SendButton.BorderBrush = new SolidColorBrush(Color.FromRgb(50, 50, 50));
        }

        private void ColorChange_ButtonConnect(object sender, MouseEventArgs e)
        {
            ConnectButton.Background = new SolidColorBrush(Color.FromRgb(80, 80, 80));
            ConnectButton.BorderBrush = new SolidColorBrush(Color.FromRgb(80, 80, 80));
        }

        private void ColorChange_ButtonConnect_Exit(object sender, MouseEventArgs e)
        {
            ConnectButton.Background = new SolidColorBrush(Color.FromRgb(50, 50, 50));
            ConnectButton.BorderBrush = new SolidColorBrush(Color.FromRgb(50, 50, 50));
        }
        private void CloseButtonExit(object sender, MouseButtonEventArgs e)
        {
            Exit();
        }

        private void MinButtonMin(object sender, MouseButtonEventArgs e)
        {
            Minimize();
        }

        private void ConnectButtonConnect(object sender, MouseButtonEventArgs e)
        {
            // Always uses the resolved server, never the LAN branch, and ignores the result;
            // failures show up through the queued notes.
            Connect(false);
        }
        private void MessageBox_TextChanged_1(object sender, TextChangedEventArgs e)
        {

        }
        private void SendButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            GetSend();
        }
        private void InputBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Return sends the current input, the same as clicking the send button.
            if (e.Key == Key.Return)
            {
                GetSend();
            }
        }
        private void ClearButton_Enter(object sender, MouseEventArgs e)
        {
            ClearButton.Background = new SolidColorBrush(Color.FromRgb(80, 80, 80));
            ClearButton.BorderBrush = new SolidColorBrush(Color.FromRgb(80, 80, 80));
            // Hovering swaps the button's text image for the clear icon; ClearButton_Leave swaps
            // them back.
            TextVector.Visibility = Visibility.Hidden;
            ClearIcon.Visibility = Visibility.Visible;
        }
        private void ClearButton_Leave(object sender, MouseEventArgs e)
        {
            ClearButton.Background = new SolidColorBrush(Color.FromRgb(50, 50, 50));
            ClearButton.BorderBrush = new SolidColorBrush(Color.FromRgb(50, 50, 50));
            TextVector.Visibility = Visibility.Visible;
            ClearIcon.Visibility = Visibility.Hidden;
        }
        private void ClearButton_Click(object sender, MouseButtonEventArgs e)
        {
            // Empties the whole history, then appends a note so the box is not left blank.
            MessageBox.Document.Blocks.Clear();
            MessageBox.AppendText("Message History Cleared.");
        }


    }
}
