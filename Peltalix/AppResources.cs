/*
 * Fixed Chinese texts for startup progress, settings checks and update notifications, each a
 * read-only property returning a constant string.
 */
namespace Peltalix
{
    /// <summary>
    /// The texts shown by the app; public because the Android part reads them too.
    /// </summary>
    public static class AppResources
    {
        public static string MsgAppStartupInit { get { return "正在启动……"; } }
        public static string MsgAppStartupReadingSystemSetting { get { return "正在读取系统设置……"; } }
        public static string MsgAppStartupInitFinished { get { return "初始化完成。"; } }

        /// <summary>
        /// Settings texts: unsaved changes on close, empty server address, port outside 1 to 65535,
        /// entry with characters beyond lowercase letters, digits and _ . ? = &amp; /, and an empty
        /// or unwritable data path.
        /// </summary>
        public static string ConfirmSystemSettingChange { get { return "设置已更改，不保存就关闭吗？"; } }
        public static string ErrorEmptyServerAddr { get { return "请输入服务器地址。"; } }
        public static string ErrorInvalidServerPort { get { return "端口必须是 1 到 65535 之间的数字。"; } }
        public static string ErrorInvalidServerEntry { get { return "入口只能包含小写字母、数字和 _ . ? = & /。"; } }
        public static string ErrorEmptyDataFolder { get { return "请输入数据路径。"; } }
        public static string ErrorInvalidDataFolder { get { return "数据路径无法写入。"; } }

        /// <summary>
        /// Ticker, then the title and text for a downloaded update to tap and install, or for a
        /// failed download.
        /// </summary>
        public static string NotifyUpdateCommonTicker { get { return "程序更新"; } }
        public static string NotifyUpdateInstallTitle { get { return "新版本已下载"; } }
        public static string NotifyUpdateInstall { get { return "点击安装新版本。"; } }
        public static string NotifyUpdateDownloadErrorTitle { get { return "更新失败"; } }
        public static string NotifyUpdateDownloadError { get { return "新版本下载失败。"; } }
    }
}
