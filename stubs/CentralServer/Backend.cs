// Stand-in for the project's Python backend (MichelsonCentralServer.py, not part of the project).
// HTTP POST /ask on 127.0.0.1:5050 answers the AI assistant (AIAssistantBubbleUI) without any
// language model; TCP 127.0.0.1:5000 answers each 12-byte request of MichelsonUIHandler with one
// computed 1200 x 400 RGB24 frame (see Frames).
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;

namespace CentralServer
{
    public static class Backend
    {
        public const int AskPort = 5050;
        public const int FramePort = 5000;

        private static readonly object Gate = new object();
        private static readonly ConcurrentDictionary<Socket, bool> OpenConnections = new ConcurrentDictionary<Socket, bool>();
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        private static int users;
        private static TcpListener askListener;
        private static TcpListener frameListener;

        public static bool IsRunning
        {
            get
            {
                lock (Gate)
                {
                    return users > 0;
                }
            }
        }

        /// <summary>
        /// Starts both services on 127.0.0.1, or only counts one more user when they already run
        /// in this process. Disposing the returned handle releases that user; the services stop
        /// when the last handle is disposed.
        /// </summary>
        public static IDisposable Start()
        {
            lock (Gate)
            {
                if (users == 0)
                {
                    TcpListener ask = Listen(AskPort);
                    TcpListener frames;
                    try
                    {
                        frames = Listen(FramePort);
                    }
                    catch
                    {
                        ask.Stop();
                        throw;
                    }

                    askListener = ask;
                    frameListener = frames;
                    StartThread(() => AcceptLoop(ask, ServeHttp), "CentralServer accept " + AskPort);
                    StartThread(() => AcceptLoop(frames, ServeFrames), "CentralServer accept " + FramePort);
                }

                users++;
                return new Handle();
            }
        }

        private sealed class Handle : IDisposable
        {
            private int disposed;

            public void Dispose()
            {
                if (Interlocked.Exchange(ref disposed, 1) == 0)
                {
                    Release();
                }
            }
        }

        private static void Release()
        {
            lock (Gate)
            {
                users--;
                if (users > 0)
                {
                    return;
                }

                users = 0;
                askListener.Stop();
                frameListener.Stop();
                askListener = null;
                frameListener = null;
                foreach (Socket socket in OpenConnections.Keys)
                {
                    CloseQuietly(socket);
                }
            }
        }

        private static TcpListener Listen(int port)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            if (OperatingSystem.IsLinux())
            {
                // SO_REUSEADDR alone (SOL_SOCKET 1, option 2): the port can be bound again right
                // after a stop while old connections linger in TIME_WAIT. SocketOptionName.ReuseAddress
                // would also set SO_REUSEPORT and let a second server share the port unnoticed.
                listener.Server.SetRawSocketOption(1, 2, BitConverter.GetBytes(1));
            }

            listener.Start();
            return listener;
        }

        private static void StartThread(ThreadStart body, string name)
        {
            Thread thread = new Thread(body);
            thread.IsBackground = true;
            thread.Name = name;
            thread.Start();
        }

        private static void AcceptLoop(TcpListener listener, Action<NetworkStream> serve)
        {
            while (true)
            {
                Socket socket;
                try
                {
                    socket = listener.AcceptSocket();
                }
                catch (Exception)
                {
                    return; // the listener was stopped
                }

                socket.NoDelay = true;
                OpenConnections[socket] = true;
                StartThread(() =>
                {
                    try
                    {
                        using (NetworkStream stream = new NetworkStream(socket, true))
                        {
                            serve(stream);
                        }
                    }
                    catch (Exception)
                    {
                        // The client went away or the server was stopped: drop the connection.
                    }
                    finally
                    {
                        OpenConnections.TryRemove(socket, out bool _);
                        CloseQuietly(socket);
                    }
                }, "CentralServer connection");
            }
        }

        private static void CloseQuietly(Socket socket)
        {
            try
            {
                socket.Close();
            }
            catch (Exception)
            {
            }
        }

        // ---- Frame service (TCP 5000) ----

        /// <summary>
        /// Each request is phase, value and gain as little-endian floats. The last height seen on
        /// this connection is kept for the analysis steps, which send a step number instead.
        /// </summary>
        private static void ServeFrames(NetworkStream stream)
        {
            byte[] request = new byte[12];
            byte[] frame = new byte[Frames.Width * Frames.Height * 3];
            float heightCm = Frames.DefaultHeightCm;

            while (ReadExactly(stream, request))
            {
                float phase = BinaryPrimitives.ReadSingleLittleEndian(request.AsSpan(0, 4));
                float value = BinaryPrimitives.ReadSingleLittleEndian(request.AsSpan(4, 4));
                float gain = BinaryPrimitives.ReadSingleLittleEndian(request.AsSpan(8, 4));

                if (phase == 3f && value > 0f)
                {
                    heightCm = value;
                }

                Frames.Render(frame, phase, value, gain, heightCm);
                stream.Write(frame, 0, frame.Length);
            }
        }

        /// <summary>
        /// False when the client closed the connection before a whole request arrived.
        /// </summary>
        private static bool ReadExactly(Stream stream, byte[] buffer)
        {
            int total = 0;
            while (total < buffer.Length)
            {
                int read = stream.Read(buffer, total, buffer.Length - total);
                if (read <= 0)
                {
                    return false;
                }

                total += read;
            }

            return true;
        }

        // ---- AI assistant (HTTP 5050) ----

        /// <summary>
        /// One request per connection, answered with "Connection: close". Only Content-Length
        /// bodies are read, which is what HttpClient and curl send.
        /// </summary>
        private static void ServeHttp(NetworkStream stream)
        {
            string head = ReadHead(stream);
            if (head == null)
            {
                return;
            }

            string[] lines = head.Split("\r\n");
            string[] requestLine = lines[0].Split(' ');
            if (requestLine.Length < 2)
            {
                WriteAnswer(stream, 400, "Bad Request", "（后端替身）无法解析的 HTTP 请求行。");
                return;
            }

            int contentLength = 0;
            bool expectContinue = false;
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                if (colon <= 0)
                {
                    continue;
                }

                string name = lines[i].Substring(0, colon).Trim();
                string value = lines[i].Substring(colon + 1).Trim();
                if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                {
                    int.TryParse(value, out contentLength);
                }
                else if (name.Equals("Expect", StringComparison.OrdinalIgnoreCase) && value.Equals("100-continue", StringComparison.OrdinalIgnoreCase))
                {
                    expectContinue = true;
                }
            }

            string method = requestLine[0];
            string path = requestLine[1];
            int query = path.IndexOf('?');
            if (query >= 0)
            {
                path = path.Substring(0, query);
            }

            if (contentLength < 0 || contentLength > 1 << 20)
            {
                WriteAnswer(stream, 400, "Bad Request", "（后端替身）请求体长度无效。");
                return;
            }

            if (expectContinue)
            {
                byte[] go = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                stream.Write(go, 0, go.Length);
            }

            // The body is read before any answer, so closing the socket never discards unread data.
            byte[] body = new byte[contentLength];
            if (!ReadExactly(stream, body))
            {
                return;
            }

            if (method != "POST" || path != "/ask")
            {
                WriteAnswer(stream, 404, "Not Found", "（后端替身）没有这个接口：" + method + " " + path + "，只有 POST /ask。");
                return;
            }

            string question = ReadQuestion(body, out string problem);
            if (question == null)
            {
                WriteAnswer(stream, 400, "Bad Request", "（后端替身）" + problem);
                return;
            }

            WriteAnswer(stream, 200, "OK", MakeAnswer(question));
        }

        /// <summary>
        /// Reads up to the blank line that ends the headers; null if the client closed first or
        /// the headers are too long.
        /// </summary>
        private static string ReadHead(Stream stream)
        {
            MemoryStream head = new MemoryStream();
            int matched = 0;
            while (head.Length < 65536)
            {
                int b = stream.ReadByte();
                if (b < 0)
                {
                    return null;
                }

                head.WriteByte((byte)b);
                matched = (b == (matched % 2 == 0 ? '\r' : '\n')) ? matched + 1 : (b == '\r' ? 1 : 0);
                if (matched == 4)
                {
                    return Encoding.UTF8.GetString(head.GetBuffer(), 0, (int)head.Length - 4);
                }
            }

            return null;
        }

        /// <summary>
        /// The question from a body like {"question": "..."}; null with a reason otherwise.
        /// </summary>
        private static string ReadQuestion(byte[] body, out string problem)
        {
            problem = null;
            try
            {
                using (JsonDocument document = JsonDocument.Parse(body))
                {
                    JsonElement root = document.RootElement;
                    if (root.ValueKind != JsonValueKind.Object)
                    {
                        problem = "请求体必须是 JSON 对象，例如 {\"question\": \"...\"}。";
                        return null;
                    }

                    if (!root.TryGetProperty("question", out JsonElement field) || field.ValueKind != JsonValueKind.String)
                    {
                        problem = "请求体缺少字符串字段 question。";
                        return null;
                    }

                    string question = field.GetString().Trim();
                    if (question.Length == 0)
                    {
                        problem = "question 字段为空。";
                        return null;
                    }

                    return question;
                }
            }
            catch (JsonException)
            {
                problem = "请求体不是有效的 JSON。";
                return null;
            }
        }

        private static string MakeAnswer(string question)
        {
            return "（后端替身）收到问题：" + question + "\n这是中央服务器替身给出的回答，没有调用任何语言模型。"
                + "请结合实验讲义和界面上的步骤提示来理解这个问题。";
        }

        private static void WriteAnswer(Stream stream, int status, string reason, string answer)
        {
            byte[] body = JsonSerializer.SerializeToUtf8Bytes(new AnswerBody { answer = answer }, JsonOptions);
            string head = "HTTP/1.1 " + status + " " + reason + "\r\n"
                + "Content-Type: application/json; charset=utf-8\r\n"
                + "Content-Length: " + body.Length + "\r\n"
                + "Connection: close\r\n\r\n";
            byte[] headBytes = Encoding.ASCII.GetBytes(head);
            stream.Write(headBytes, 0, headBytes.Length);
            stream.Write(body, 0, body.Length);
            stream.Flush();
        }

        private sealed class AnswerBody
        {
            public string answer { get; set; }
        }
    }
}
