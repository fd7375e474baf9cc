/*
 * Serves test downloads over HTTP on a free loopback port, accepting requests on a background
 * thread and answering each one on the thread pool. Requests for /slow.bin receive 10 MB of zero
 * bytes trickled out with Range support, while any other path gets the fixed random FileBytes at
 * once. Dispose closes the listener, which ends the accept loop.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Downloader.Tests
{
    /// <summary>
    /// 测试用的本机 HTTP 服务（空闲端口）：/slow.bin 慢慢发送让下载保持活动（可断点续传），其他路径一次发完 FileBytes
    /// </summary>
    internal sealed class LocalHttpServer : IDisposable
    {
        /// <summary>
        /// 307,200 bytes from seed 42, so every run and every non-slow path serves identical
        /// content.
        /// </summary>
        public static readonly byte[] FileBytes = CreateFileBytes();

        private readonly HttpListener _listener = new HttpListener();

        public LocalHttpServer()
        {
            // Port 0 lets the OS choose a free port, and the probe is stopped so HttpListener can
            // bind it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            BaseUrl = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();

            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            // A background thread does not keep the test process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string BaseUrl { get; }

        public void Dispose()
        {
            _listener.Close();
        }

        private static byte[] CreateFileBytes()
        {
            var bytes = new byte[300 * 1024];
            new Random(42).NextBytes(bytes);
            return bytes;
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch
                {
                    return;  // 服务已关闭
                }
                // Responding off the accept thread lets a slow.bin transfer run while other
                // requests are served.
                ThreadPool.QueueUserWorkItem(state => Respond(context));
            }
        }

        private static void Respond(HttpListenerContext context)
        {
            try
            {
                if (context.Request.Url.AbsolutePath == "/slow.bin")
                {
                    // 每 100 毫秒 16 KB，共 10 MB；支持 aria2 继续下载时的 Range: bytes=N-
                    long total = 10 * 1024 * 1024;
                    long offset = 0;
                    string range = context.Request.Headers["Range"];
                    if (range != null)
                    {
                        // The value starts after the six characters of bytes=, so for bytes=32768-
                        // the offset is 32768.
                        offset = long.Parse(range.Substring(6, range.IndexOf('-') - 6));
                        context.Response.StatusCode = 206;
                        // For that example the header reads bytes 32768-10485759/10485760, and the
                        // body length is 10485760 - 32768.
                        context.Response.AddHeader("Content-Range", "bytes " + offset + "-" + (total - 1) + "/" + total);
                    }
                    context.Response.ContentLength64 = total - offset;
                    var chunk = new byte[16 * 1024];
                    // 10 MB in 16 KB chunks is 640 writes, about 64 seconds from the start.
                    for (; offset < total; offset += chunk.Length)
                    {
                        context.Response.OutputStream.Write(chunk, 0, (int)Math.Min(chunk.Length, total - offset));
                        Thread.Sleep(100);
                    }
                }
                else
                {
                    context.Response.ContentLength64 = FileBytes.Length;
                    context.Response.OutputStream.Write(FileBytes, 0, FileBytes.Length);
                }
                context.Response.Close();
            }
            catch
            {
                // aria2 暂停或移除任务时会断开连接
            }
        }
    }
}
