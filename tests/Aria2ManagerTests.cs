/*
 * Drives a real aria2 process through Aria2Manager against a LocalHttpServer on a free port, with
 * each test using a fresh temporary download directory. xUnit builds a new instance per test, so
 * Dispose shuts aria2 down, closes the server and deletes the directory after each one. Polling
 * tests run a WinForms message loop under a guard timer so the callback can end it, while WaitFor
 * queries status directly in a sleep loop. RpcAnswers checks from outside whether anything still
 * answers JSON-RPC on a given port.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Aria2Status = Downloader.Aria2Manager.Aria2Status;

namespace Downloader.Tests
{
    /// <summary>
    /// 通过 stubs/lay-aria2.sh 铺好的目录启动真正的 aria2c；同一个类里的测试依次运行，每个都以 Shutdown 结束
    /// </summary>
    public class Aria2ManagerTests : IDisposable
    {
        /// <summary>
        /// Sixteen hex digits in gid form, used where no task exists.
        /// </summary>
        private const string UnknownGid = "0123456789abcdef";

        private readonly LocalHttpServer _server = new LocalHttpServer();
        private readonly string _downloadDir = Path.Combine(Path.GetTempPath(), "downloader-tests-" + Guid.NewGuid().ToString("N"));
        private readonly Aria2Manager _manager = new Aria2Manager();

        public void Dispose()
        {
            _manager.Shutdown();
            _server.Dispose();
            // Deletion errors are swallowed so cleanup never fails the test.
            try { Directory.Delete(_downloadDir, true); } catch { }
        }

        /// <summary>
        /// 启动、按文件名下载、轮询到 complete、关闭后 aria2 不再应答；下载目录以反斜杠结尾时也一样
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("dl\\")]
        public void Download_WithFileName_PollsToComplete_ThenShutdownEndsAria2(string subDir)
        {
            // With the dl\ row the combined path ends in a backslash, which is the case the second
            // data row covers.
            string downloadDir = Path.Combine(_downloadDir, subDir);
            Assert.True(_manager.Initialize(downloadDir));
            string gid = _manager.AddUri(_server.BaseUrl + "file.bin", "named.bin");

            Aria2Status last = null;
            _manager.StartPolling(gid, status =>
            {
                last = status;
                // && binds tighter than ||, so the loop stops on a failed query or on any state
                // other than active or waiting.
                if (status == null || status.Status != "active" && status.Status != "waiting")
                {
                    Application.ExitThread();
                }
            }, 100);
            // Ten seconds is only an upper bound, since the callback normally ends the loop
            // earlier.
            RunMessageLoop(10000);

            Assert.Equal("complete", last.Status);
            Assert.Equal(gid, last.Gid);
            Assert.Equal(LocalHttpServer.FileBytes.Length, last.TotalLength);
            Assert.Equal(LocalHttpServer.FileBytes.Length, last.CompletedLength);
            Assert.Equal(LocalHttpServer.FileBytes, File.ReadAllBytes(Path.Combine(downloadDir, "named.bin")));

            _manager.Shutdown();
            // After Shutdown nothing may answer on 6800, the port aria2 gets when it is free.
            Assert.False(RpcAnswers(6800));
        }

        /// <summary>
        /// 下载中途关闭：aria2 走完自己的关闭流程，未完成的任务写进会话文件
        /// </summary>
        [Fact]
        public void Shutdown_DuringDownload_SavesItToSession()
        {
            // The session path is taken from ExtractionDir before Initialize, and the file is read
            // only after Shutdown returns.
            string sessionPath = Path.Combine(_manager.ExtractionDir, "aria2.session");
            Assert.True(_manager.Initialize(_downloadDir));
            string gid = _manager.AddUri(_server.BaseUrl + "slow.bin", null);
            // A positive speed shows slow.bin is mid-transfer, so Shutdown interrupts an
            // unfinished task.
            Assert.True(WaitFor(gid, status => status.DownloadSpeed > 0).DownloadSpeed > 0);

            _manager.Shutdown();
            string session = File.ReadAllText(sessionPath);
            // The file is emptied before the assertion so it is cleared even when the assertion
            // fails.
            File.WriteAllText(sessionPath, "");
            Assert.Contains("gid=" + gid, session);
        }

        /// <summary>
        /// 不给文件名时用 URL 里的名字；aria2 拒收的 URL 抛出“添加下载任务失败”
        /// </summary>
        [Fact]
        public void AddUri_WithoutFileName_UsesUrlName_AndRefusedUrlThrows()
        {
            Assert.True(_manager.Initialize(_downloadDir));
            string gid = _manager.AddUri(_server.BaseUrl + "data.bin", null);

            Assert.Equal("complete", WaitFor(gid, status => status.Status == "complete").Status);
            Assert.Equal(LocalHttpServer.FileBytes, File.ReadAllBytes(Path.Combine(_downloadDir, "data.bin")));

            // Assert.Throws needs the exact type Exception, not a subclass.
            Exception ex = Assert.Throws<Exception>(() => _manager.AddUri("不是网址", null));
            Assert.StartsWith("添加下载任务失败: ", ex.Message);
        }

        /// <summary>
        /// 活动中的下载：有速度，暂停、继续（断点续传）、停止轮询后移除
        /// </summary>
        [Fact]
        public void ActiveDownload_PausesResumesAndIsRemoved()
        {
            Assert.True(_manager.Initialize(_downloadDir));
            string gid = _manager.AddUri(_server.BaseUrl + "slow.bin", null);
            // slow.bin takes about 64 seconds to send, so the task is still active when it is
            // paused.
            Assert.True(WaitFor(gid, status => status.DownloadSpeed > 0).DownloadSpeed > 0);

            Assert.True(_manager.Pause(gid));
            Assert.Equal("paused", WaitFor(gid, status => status.Status == "paused").Status);

            Assert.True(_manager.Unpause(gid));
            Assert.Equal("active", WaitFor(gid, status => status.Status == "active").Status);

            _manager.StopPolling();
            Assert.True(_manager.Remove(gid));
            Assert.Equal("removed", WaitFor(gid, status => status.Status == "removed").Status);
        }

        /// <summary>
        /// 未知的 gid：暂停、继续、移除答 false，状态为 null，轮询三次失败后回调一次 null 并停止
        /// </summary>
        [Fact]
        public void UnknownGid_IsRefused_AndPollingCallsBackOnceWithNull()
        {
            Assert.True(_manager.Initialize(_downloadDir));
            Assert.False(_manager.Pause(UnknownGid));
            Assert.False(_manager.Unpause(UnknownGid));
            Assert.False(_manager.Remove(UnknownGid));
            // For a gid aria2 does not know, each control call answers false and TellStatus
            // answers null.
            Assert.Null(_manager.TellStatus(UnknownGid));

            var calls = new List<Aria2Status>();
            var watch = Stopwatch.StartNew();
            long firstCallMs = 0;
            _manager.StartPolling(UnknownGid, status =>
            {
                calls.Add(status);
                firstCallMs = watch.ElapsedMilliseconds;
            }, 100);
            RunMessageLoop(1500);

            // At a 100 ms interval, a single null callback no earlier than 300 ms means three
            // failed polls came first, and a second call within the 1500 ms loop would mean
            // polling had not stopped.
            Assert.Single(calls);
            Assert.Null(calls[0]);
            Assert.True(firstCallMs >= 300, "第三次失败前就回调了: " + firstCallMs + " 毫秒");
        }

        /// <summary>
        /// 6800 端口被别的程序占着（IPv4 与 IPv6）时，aria2 在下一个端口启动
        /// </summary>
        [Fact]
        public void Initialize_WithPort6800Held_StartsOnNextPort()
        {
            // Holding 6800 on both IPv4 and IPv6 loopback leaves neither address family free.
            var heldV4 = new TcpListener(IPAddress.Loopback, 6800);
            var heldV6 = new TcpListener(IPAddress.IPv6Loopback, 6800);
            heldV4.Start();
            heldV6.Start();
            try
            {
                Assert.True(_manager.Initialize(_downloadDir));
                Assert.NotNull(_manager.TellStatus(_manager.AddUri(_server.BaseUrl + "file.bin", null)));
                Assert.True(RpcAnswers(6801));
            }
            finally
            {
                // The listeners are released even if an assertion fails, so later tests find 6800
                // free.
                heldV4.Stop();
                heldV6.Stop();
            }
        }

        /// <summary>
        /// 运行 WinForms 消息循环，最多 maxMs 毫秒
        /// </summary>
        private static void RunMessageLoop(int maxMs)
        {
            // A WinForms timer ticks on the loop's own thread and calls ExitThread, bounding
            // Application.Run to maxMs even if the callback never ends it.
            using (var guard = new System.Windows.Forms.Timer { Interval = maxMs })
            {
                guard.Tick += (sender, e) => Application.ExitThread();
                guard.Start();
                Application.Run();
            }
        }

        /// <summary>
        /// 反复查询状态，直到满足条件或 10 秒后，返回最后一次的状态
        /// </summary>
        private Aria2Status WaitFor(string gid, Func<Aria2Status, bool> condition)
        {
            Aria2Status status = null;
            // At most 100 queries run 100 ms apart, about 10 seconds plus query time. A null
            // status never satisfies the condition, and the result is null if every query failed.
            for (int elapsed = 0; elapsed < 10000; elapsed += 100)
            {
                status = _manager.TellStatus(gid);
                if (status != null && condition(status))
                {
                    break;
                }
                Thread.Sleep(100);
            }
            return status;
        }

        /// <summary>
        /// Posts an aria2.getVersion request, and any successful reply counts as answering. A
        /// refused connection or an HTTP error status raises WebException and gives false.
        /// </summary>
        private static bool RpcAnswers(int port)
        {
            try
            {
                using (var client = new WebClient())
                {
                    client.UploadString("http://localhost:" + port + "/jsonrpc", "{\"jsonrpc\":\"2.0\",\"id\":\"t\",\"method\":\"aria2.getVersion\"}");
                    return true;
                }
            }
            catch (WebException)
            {
                return false;
            }
        }
    }
}
