/*
 * Runs an aria2 download engine as a hidden child process and drives it through JSON-RPC over
 * HTTP. Initialize unpacks the embedded aria2 zip into an application data folder when needed. It
 * then starts or reuses an aria2c process on the first port from 6800 to 6809 whose RPC answers,
 * and waits for that endpoint. Every request is built by BuildJsonRpcRequest and sent by
 * SendJsonRpc to whatever _rpcEndpoint currently holds, so the port chosen at startup serves all
 * later calls. A WinForms timer polls one task's status and reports it to a callback, and Shutdown
 * stops polling, asks aria2 to exit, and kills a launched process that has not exited within 10 s.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Net;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Downloader
{
    public class Aria2Manager
    {
        /// <summary>
        /// Set only when this instance launches aria2c itself; it stays null when an already
        /// running instance is reused, so Shutdown then has no process to wait on or kill.
        /// </summary>
        private Process _aria2Process;
        private Timer _pollTimer;
        /// <summary>
        /// Starts at port 6800 so the first IsAria2Running probe checks the default port;
        /// StartAria2Process rewrites it for each port it tries and the last value is kept.
        /// </summary>
        private string _rpcEndpoint;
        /// <summary>
        /// Incremented before every request, readiness probes included, so each JSON-RPC call
        /// carries a new id, sent as a string.
        /// </summary>
        private int _rpcRequestId;
        private string _extractionDir;
        private string _downloadDir;
        /// <summary>
        /// The gid being polled; PollTimer_Tick does nothing while this or the callback is empty,
        /// and StopPolling clears both.
        /// </summary>
        private string _currentPollGid;
        private Action<Aria2Status> _statusCallback;
        private int _rpcPort;
        /// <summary>
        /// Reset to zero by StartPolling and by every successful tick; the third failure in a row
        /// ends polling.
        /// </summary>
        private int _consecutiveErrors;  // 连续失败计数
        private JavaScriptSerializer _serializer;

        public Aria2Manager()
        {
            _rpcPort = 6800;
            _rpcEndpoint = "http://localhost:6800/jsonrpc";
            _rpcRequestId = 0;
            // The per-user application data folder plus rodownloader; it holds the extracted files
            // and is aria2c's working directory.
            _extractionDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "rodownloader");
            _serializer = new JavaScriptSerializer();
        }

        public string ExtractionDir
        {
            get { return _extractionDir; }
        }

        /// <summary>
        /// 初始化，只需传入下载目录
        /// </summary>
        public bool Initialize(string downloadDir)
        {
            // Must be set before StartAria2Process, which passes it on the aria2c command line;
            // AddUri also reuses it as each task's dir option.
            _downloadDir = downloadDir;

            // 1. 释放 aria2（已存在则跳过）
            if (!ExtractAria2())
            {
                return false;
            }

            // 2. 启动 aria2 进程（已运行则跳过）
            if (!StartAria2Process())
            {
                return false;
            }

            // 3. 等待 RPC 就绪
            if (!WaitForRpcReady(10000))
            {
                // Any failing step stops initialization; ExtractAria2 shows its own message box,
                // while start and readiness failures just return false.
                return false;
            }

            return true;
        }

        /// <summary>
        /// 释放 aria2 到 %APPDATA%\rodownloader
        /// </summary>
        private bool ExtractAria2()
        {
            // 如果已经解压过，直接跳过 —— 避免每次启动都要重新解压
            if (Directory.Exists(_extractionDir) &&
                File.Exists(Path.Combine(_extractionDir, "aria2c.exe")) &&
                File.Exists(Path.Combine(_extractionDir, "libcurl.dll")) &&
                File.Exists(Path.Combine(_extractionDir, "aria2.conf")) &&
                File.Exists(Path.Combine(_extractionDir, "aria2.session")))
            {
                // Extraction counts as done only if all four files exist, so a partial folder is
                // extracted over again.
                return true;
            }

            try
            {
                // GetTempFileName creates an empty file with a unique name; adding .zip gives a
                // different path that exists only once a resource has been copied to it.
                string tempZip = Path.GetTempFileName() + ".zip";

                System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
                // The exact resource name is tried first; if it returns null, the loop takes the
                // first manifest resource whose name ends in aria2.zip.
                using (var resourceStream = assembly.GetManifestResourceStream("downloader.Resources.aria2.zip"))
                {
                    if (resourceStream == null)
                    {
                        var available = assembly.GetManifestResourceNames();
                        foreach (string res in available)
                        {
                            if (res.EndsWith("aria2.zip"))
                            {
                                using (var fallbackStream = assembly.GetManifestResourceStream(res))
                                using (var fileStream = File.Create(tempZip))
                                {
                                    fallbackStream.CopyTo(fileStream);
                                }
                                break;
                            }
                        }
                    }
                    else
                    {
                        using (var fileStream = File.Create(tempZip))
                        {
                            resourceStream.CopyTo(fileStream);
                        }
                    }
                }

                // Catches both cases: no matching resource, so the temp path was never created,
                // and a resource that copied zero bytes.
                if (!File.Exists(tempZip) || new FileInfo(tempZip).Length == 0)
                {
                    MessageBox.Show("解压 aria2 失败: 内嵌资源未找到或为空");
                    return false;
                }

                Directory.CreateDirectory(_extractionDir);

                // Extraction uses the Windows Shell COM object, called late-bound through dynamic.
                Type shellAppType = Type.GetTypeFromProgID("Shell.Application");
                if (shellAppType == null)
                {
                    MessageBox.Show("解压 aria2 失败: Shell.Application 不可用");
                    return false;
                }

                dynamic shellApp = Activator.CreateInstance(shellAppType);
                // NameSpace on a zip path opens the archive as a shell folder; null means the
                // shell could not open it.
                dynamic zipFolder = shellApp.NameSpace(tempZip);
                if (zipFolder == null)
                {
                    MessageBox.Show("解压失败: 无法读取 zip 文件，请确认 zip 格式正确");
                    return false;
                }

                dynamic targetFolder = shellApp.NameSpace(_extractionDir);
                if (targetFolder == null)
                {
                    MessageBox.Show("解压失败: 无法打开目标目录");
                    return false;
                }

                // 20 = FOF_SILENT 4 + FOF_NOCONFIRMATION 16
                // 避免弹出"是否替换"对话框导致挂起
                targetFolder.CopyHere(zipFolder.Items(), 20);

                // 等待解压完成：Shell.Application.CopyHere 是异步的，会提前返回。
                // 必须轮询检测解压是否真正完成，再启动 aria2c.exe。
                int timeoutMs = 15000;
                // Checks every 200 ms, for up to 15 s of sleeps, until all four files exist; if
                // the last file lands at about 1.1 s, the check at elapsed 1200, the seventh, ends
                // the loop. Reaching the timeout does not by itself fail the method.
                int elapsedMs = 0;
                string[] requiredFiles = new string[] { "aria2c.exe", "libcurl.dll", "aria2.conf", "aria2.session" };
                while (elapsedMs < timeoutMs)
                {
                    bool allExist = true;
                    foreach (string fileName in requiredFiles)
                    {
                        if (!File.Exists(Path.Combine(_extractionDir, fileName)))
                        {
                            allExist = false;
                            break;
                        }
                    }
                    if (allExist) break;
                    System.Threading.Thread.Sleep(200);
                    elapsedMs += 200;
                }

                // Deleting the temp zip is best effort and does not affect the result.
                try { File.Delete(tempZip); } catch { }

                // Success depends only on aria2c.exe and libcurl.dll, so a timeout with those two
                // present still returns true.
                return File.Exists(Path.Combine(_extractionDir, "aria2c.exe")) &&
                       File.Exists(Path.Combine(_extractionDir, "libcurl.dll"));
            }
            catch (Exception ex)
            {
                // When an inner exception exists, its message is shown on its own line after the
                // outer one.
                string msg = ex.Message;
                if (ex.InnerException != null)
                {
                    msg += "\n" + ex.InnerException.Message;
                }
                MessageBox.Show("解压 aria2 失败: " + msg);
                return false;
            }
        }

        /// <summary>
        /// 启动 aria2 进程
        /// </summary>
        private bool StartAria2Process()
        {
            try
            {
                // 如果已经在运行（上次没关闭的实例），直接复用
                if (IsAria2Running())
                {
                    // The probe used the current endpoint, port 6800 on first start; any aria2
                    // answering there is adopted and no process handle is kept.
                    return true;
                }

                // 启动 aria2c.exe，使用 exe 所在目录作为工作目录（cwd）。
                // 端口被占用时依次尝试下一个端口
                int startPort = 6800;
                // Up to ten ports, 6800 through 6809; each try launches a fresh aria2c on that
                // port and gives it 0.5 s plus up to 3 s of polling to answer.
                for (int port = startPort; port < startPort + 10; port++)
                {
                    // Set before launching so WaitForRpcReady probes this attempt's port.
                    _rpcPort = port;
                    _rpcEndpoint = string.Format("http://localhost:{0}/jsonrpc", port);

                    _aria2Process = new Process();
                    _aria2Process.StartInfo.FileName = Path.Combine(_extractionDir, "aria2c.exe");
                    // 目录末尾的反斜杠要成对写，否则会转义掉右引号（如 "C:\"）
                    _aria2Process.StartInfo.Arguments = string.Format(
                        "--conf-path=\"{0}\" --dir=\"{1}\" --enable-rpc=true --rpc-listen-port={2}",
                        Path.Combine(_extractionDir, "aria2.conf"),
                        System.Text.RegularExpressions.Regex.Replace(_downloadDir, @"\\+$", "$0$0"), port);
                    // Relative paths that aria2c resolves are taken from the extraction folder.
                    _aria2Process.StartInfo.WorkingDirectory = _extractionDir;  // exe 所在目录
                    _aria2Process.StartInfo.UseShellExecute = false;
                    _aria2Process.StartInfo.CreateNoWindow = true;
                    _aria2Process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    _aria2Process.StartInfo.RedirectStandardOutput = false;
                    _aria2Process.StartInfo.RedirectStandardError = false;
                    _aria2Process.EnableRaisingEvents = true;

                    // The 500 ms pause gives a process that cannot bind its port time to exit
                    // before readiness is checked.
                    if (_aria2Process.Start())
                    {
                        // 等待一小段时间检查进程是否还在运行
                        System.Threading.Thread.Sleep(500);

                        // 快速检查 RPC 是否响应
                        if (WaitForRpcReady(3000))
                        {
                            return true;
                        }
                        else
                        {
                            // 这个端口也不行，杀掉重试下一个端口
                            try { _aria2Process.Kill(); } catch { }
                            // Clearing the handle leaves Shutdown waiting only on a process that
                            // actually answered.
                            _aria2Process = null;
                        }
                    }
                }

                // All ten ports failed; the endpoint is left at port 6809.
                return false;
            }
            catch
            {
                // An exception, such as aria2c.exe failing to launch, ends the search at once with
                // false rather than trying further ports.
                return false;
            }
        }

        /// <summary>
        /// 检查 aria2 是否已经在运行（尝试连接 RPC）
        /// </summary>
        private bool IsAria2Running()
        {
            try
            {
                // One getGlobalStat call with a 2 s timeout; any response GetResponse returns
                // counts as running, even with a JSON-RPC error body, and any exception counts as
                // not running.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(_rpcEndpoint);
                request.Method = "POST";
                request.ContentType = "application/json";
                request.Timeout = 2000;

                string requestBody = BuildJsonRpcRequest("aria2.getGlobalStat", new object[] { });
                byte[] bodyBytes = System.Text.Encoding.UTF8.GetBytes(requestBody);
                request.ContentLength = bodyBytes.Length;

                using (Stream reqStream = request.GetRequestStream())
                {
                    reqStream.Write(bodyBytes, 0, bodyBytes.Length);
                }

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    reader.ReadToEnd();
                    return true; // 能连接说明 aria2 在运行（无论是否有错误）
                }
            }
            catch
            {
                return false; // 连接失败，aria2 未运行
            }
        }

        /// <summary>
        /// 等待 RPC 端点就绪
        /// </summary>
        private bool WaitForRpcReady(int timeoutMs)
        {
            // Repeats the getGlobalStat probe, sleeping 300 ms after each failure. Elapsed counts
            // only those sleeps, not the up to 2 s each request may take, so real waiting can
            // exceed timeoutMs. With 10000 there are up to 34 attempts, at elapsed 0, 300, up to
            // 9900.
            int elapsed = 0;
            int interval = 300;

            while (elapsed < timeoutMs)
            {
                try
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(_rpcEndpoint);
                    request.Method = "POST";
                    request.ContentType = "application/json";
                    request.Timeout = 2000;

                    string requestBody = BuildJsonRpcRequest("aria2.getGlobalStat", new object[] { });
                    byte[] bodyBytes = System.Text.Encoding.UTF8.GetBytes(requestBody);
                    request.ContentLength = bodyBytes.Length;

                    using (Stream reqStream = request.GetRequestStream())
                    {
                        reqStream.Write(bodyBytes, 0, bodyBytes.Length);
                    }

                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        reader.ReadToEnd();
                        return true; // RPC 已就绪
                    }
                }
                catch
                {
                    // RPC 还未就绪，继续等待
                    System.Threading.Thread.Sleep(interval);
                    elapsed += interval;
                }
            }

            return false; // 超时
        }

        /// <summary>
        /// 关闭 aria2
        /// </summary>
        public void Shutdown()
        {
            // 停止轮询
            try
            {
                // Polling stops first so no tick sends a request while aria2 is going down.
                StopPolling();
            }
            catch { }

            // 先让 aria2 执行自己的关闭流程
            try
            {
                // Sent even when this instance did not launch aria2, so an adopted instance is
                // shut down too.
                SendJsonRpc("aria2.forceShutdown", new object[] { });
            }
            catch { }

            // 等它保存会话后自行退出（aria2 收到关闭请求后约 3 秒才退出），超时再强制终止（确保完全退出）
            try
            {
                if (_aria2Process != null && !_aria2Process.WaitForExit(10000))
                {
                    _aria2Process.Kill();
                }
            }
            catch { }

            _aria2Process = null;
        }

        // ========== JSON-RPC 方法 ==========

        /// <summary>
        /// 添加下载任务
        /// </summary>
        public string AddUri(string url, string outFileName)
        {
            try
            {
                var options = new System.Collections.Generic.Dictionary<string, object>();
                // Every task goes to the directory given to Initialize; outFileName, when
                // non-empty, becomes the saved file name.
                options["dir"] = _downloadDir;
                if (!string.IsNullOrEmpty(outFileName))
                {
                    options["out"] = outFileName;
                }

                // aria2.addUri 的参数必须统一放到一个 params 数组里：
                //   [ [urls], options ]
                object[] parameters = new object[] { new string[] { url }, options };
                string response = SendJsonRpc("aria2.addUri", parameters);
                var result = ParseJsonRpcResult(response);
                // The result field of addUri is returned as a string, to be passed as the gid
                // argument of the other methods.
                return result["result"].ToString();
            }
            catch (Exception ex)
            {
                // Any failure, including a JSON-RPC error raised by ParseJsonRpcResult, surfaces
                // as a plain Exception whose message holds this prefix and the original message.
                throw new Exception("添加下载任务失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 暂停任务
        /// </summary>
        public bool Pause(string gid)
        {
            try
            {
                // True only means the request did not throw; the response body is not parsed, so a
                // JSON-RPC error in it still returns true.
                SendJsonRpc("aria2.pause", new object[] { gid });
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// 继续任务
        /// </summary>
        public bool Unpause(string gid)
        {
            try
            {
                // Same rule as Pause: only an exception during the request gives false.
                SendJsonRpc("aria2.unpause", new object[] { gid });
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        ///  从 aria2 中彻底移除任务（必须停止轮询后调用）
        /// </summary>
        public bool Remove(string gid)
        {
            try
            {
                SendJsonRpc("aria2.remove", new object[] { gid });
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// 轮询任务状态
        /// </summary>
        public Aria2Status TellStatus(string gid)
        {
            try
            {
                // Only these five fields are requested, and the status object below reads exactly
                // these.
                string[] keys = new string[] { "totalLength", "completedLength", "downloadSpeed", "status", "gid" };
                // aria2.tellStatus 的参数统一放到 params 中：[gid, [keys]]
                object[] parameters = new object[] { gid, keys };
                string response = SendJsonRpc("aria2.tellStatus", parameters);
                var result = ParseJsonRpcResult(response);
                
                // JavaScriptSerializer turns JSON objects into Dictionary<string, object>, so the
                // cast works; a missing key or any other exception makes the method return null.
                var statusDict = (System.Collections.Generic.Dictionary<string, object>)result["result"];
                
                return new Aria2Status
                {
                    Gid = gid,
                    TotalLength = ConvertToLong(statusDict["totalLength"]),
                    CompletedLength = ConvertToLong(statusDict["completedLength"]),
                    DownloadSpeed = ConvertToLong(statusDict["downloadSpeed"]),
                    Status = statusDict["status"].ToString()
                };
            }
            catch { return null; }
        }

        /// <summary>
        /// 启动轮询（使用 WinForms Timer，自动在 UI 线程回调）
        /// </summary>
        public void StartPolling(string gid, Action<Aria2Status> callback, int intervalMs = 500)
        {
            // Stored for PollTimer_Tick; the error count restarts so failures from earlier polling
            // don't carry over.
            _currentPollGid = gid;
            _statusCallback = callback;
            _consecutiveErrors = 0;

            // WinForms.Timer 的 Tick 事件天然在 UI 线程触发
            _pollTimer = new Timer();
            // Ticks arrive on the UI thread, where TellStatus runs synchronously under
            // SendJsonRpc's 5 s timeout.
            _pollTimer.Interval = intervalMs;
            _pollTimer.Tick += PollTimer_Tick;
            _pollTimer.Start();
        }

        /// <summary>
        /// 停止轮询
        /// </summary>
        public void StopPolling()
        {
            // Without a timer this only clears the gid and callback, so it can be called before
            // StartPolling or twice.
            if (_pollTimer != null)
            {
                _pollTimer.Stop();
                _pollTimer.Dispose();
                _pollTimer = null;
            }
            _currentPollGid = null;
            _statusCallback = null;
        }

        private void PollTimer_Tick(object sender, EventArgs e)
        {
            // A tick with no gid or no callback set is ignored.
            if (string.IsNullOrEmpty(_currentPollGid) || _statusCallback == null)
                return;

            // TellStatus 是本地 HTTP 通信，在 UI 线程执行
            Aria2Status status = TellStatus(_currentPollGid);
            if (status == null)
            {
                _consecutiveErrors++;
                // Three failed reads in a row, about 1.5 s of ticks at the default 500 ms, stop
                // polling and report null once.
                if (_consecutiveErrors >= 3)
                {
                    // Copied first because StopPolling clears _statusCallback; it runs after the
                    // timer is gone, so it can start new polling.
                    Action<Aria2Status> callback = _statusCallback;
                    StopPolling();
                    callback(null);
                }
                return;
            }

            // One successful read clears the failure streak.
            _consecutiveErrors = 0;
            _statusCallback(status);
        }

        // ========== JSON-RPC 底层 ==========

        private string SendJsonRpc(string method, object[] parameters)
        {
            // Posts to the current endpoint with a 5 s timeout and returns the raw text, leaving
            // JSON-RPC errors to ParseJsonRpcResult; network failures and HTTP error statuses
            // throw WebException from GetRequestStream or GetResponse.
            string requestBody = BuildJsonRpcRequest(method, parameters);
            
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(_rpcEndpoint);
            request.Method = "POST";
            request.ContentType = "application/json";
            request.Timeout = 5000;

            byte[] bodyBytes = System.Text.Encoding.UTF8.GetBytes(requestBody);
            request.ContentLength = bodyBytes.Length;

            using (Stream reqStream = request.GetRequestStream())
            {
                reqStream.Write(bodyBytes, 0, bodyBytes.Length);
            }

            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }

        private string BuildJsonRpcRequest(string method, object[] parameters)
        {
            // Example: with the counter at 2, Pause builds
            // {"jsonrpc":"2.0","id":"3","method":"aria2.pause","params":[gid]}; params is always
            // the array the caller passed.
            _rpcRequestId++;
            var requestObj = new System.Collections.Generic.Dictionary<string, object>
            {
                { "jsonrpc", "2.0" },
                { "id", _rpcRequestId.ToString() },
                { "method", method },
                { "params", parameters }
            };
            return _serializer.Serialize(requestObj);
        }

        private System.Collections.Generic.Dictionary<string, object> ParseJsonRpcResult(string json)
        {
            // Throws on invalid JSON; any top-level error key is raised as an exception carrying
            // that error's message.
            var result = _serializer.Deserialize<System.Collections.Generic.Dictionary<string, object>>(json);
            
            if (result.ContainsKey("error"))
            {
                var error = (System.Collections.Generic.Dictionary<string, object>)result["error"];
                throw new Exception("JSON-RPC Error: " + error["message"].ToString());
            }
            
            return result;
        }

        /// <summary>
        /// 安全地将对象转换为 long，处理 null 和非数字值
        /// </summary>
        private long ConvertToLong(object value)
        {
            // Convert.ToInt64 accepts boxed numbers and numeric strings such as "1048576"; null
            // and unparsable or out-of-range values give 0.
            if (value == null) return 0;
            try
            {
                return Convert.ToInt64(value);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Snapshot of one tellStatus reply; Status holds aria2's status text unchanged and Gid is
        /// the gid that was requested.
        /// </summary>
        public class Aria2Status
        {
            public long TotalLength { get; set; }
            public long CompletedLength { get; set; }
            public long DownloadSpeed { get; set; }
            public string Status { get; set; }
            public string Gid { get; set; }
        }
    }
}
