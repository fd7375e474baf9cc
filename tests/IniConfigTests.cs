/*
 * Checks that setting.ini is read with case-insensitive keys and that missing keys fall back to
 * the given default.
 */
using Xunit;

namespace Downloader.Tests
{
    public class IniConfigTests
    {
        /// <summary>
        /// 读取内嵌的 setting.ini：键不分大小写，缺少的键返回默认值
        /// </summary>
        [Fact]
        public void Get_ReturnsShippedValue_AnyCase_AndDefaultForMissingKey()
        {
            // Load runs before Get, as in Program.
            IniConfig.Load();

            Assert.Equal("downloads", IniConfig.Get("DownloadDir", "默认"));
            Assert.Equal("downloads", IniConfig.Get("downloaddir", "默认"));
            Assert.Equal("默认", IniConfig.Get("NoSuchKey", "默认"));
        }
    }
}
