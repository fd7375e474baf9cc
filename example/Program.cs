/*
 * Downloads one URL given on the command line into the configured download directory through
 * Aria2Manager, printing each polled status until the task ends. Initialize must succeed before
 * AddUri, and every exit path after a successful start calls Shutdown. The polling callback
 * records the final state and ends the message loop that Application.Run keeps alive, after which
 * the exit code is chosen from that state.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Downloader;

namespace Example
{
    /// <summary>
    /// 示例：用 Aria2Manager 下载一个 URL，打印进度，完成后关闭 aria2
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("用法: Example.exe <URL> [文件名]");
                // Exit code 2 marks a usage error, while 1 marks any failure after that.
                return 2;
            }

            IniConfig.Load();
            string downloadDir = Path.GetFullPath(IniConfig.Get("DownloadDir", "downloads"));

            var manager = new Aria2Manager();
            if (!manager.Initialize(downloadDir))
            {
                Console.Error.WriteLine("aria2 启动失败");
                return 1;
            }

            string gid;
            try
            {
                gid = manager.AddUri(args[0], args.Length > 1 ? args[1] : null);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                manager.Shutdown();
                return 1;
            }

            string finalStatus = null;
            manager.StartPolling(gid, status =>
            {
                if (status != null)
                {
                    Console.WriteLine("{0}  {1}/{2} 字节  {3} 字节/秒", status.Status, status.CompletedLength, status.TotalLength, status.DownloadSpeed);
                }
                // A null status means the query failed, and it ends the run just as complete,
                // error or removed do.
                if (status == null || status.Status == "complete" || status.Status == "error" || status.Status == "removed")
                {
                    finalStatus = status == null ? "查询失败" : status.Status;
                    manager.Shutdown();
                    Application.Exit();
                }
            });
            Application.Run();

            Console.WriteLine("结束: {0}，下载目录: {1}", finalStatus, downloadDir);
            // Only a complete download yields 0.
            return finalStatus == "complete" ? 0 : 1;
        }
    }
}
