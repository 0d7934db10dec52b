using Android.App;
using Android.Content;

namespace Peltalix.Droid {
    /// <summary>
    /// Downloads the update installer off the main thread (started by AppVersionUtil.checkVersion).
    /// </summary>
    [Service]
    public class DownloadUpdateService : IntentService {
        public DownloadUpdateService() : base("DownloadUpdateService") {
        }

        protected override void OnHandleIntent(Intent intent) {
            AppVersionUtil.downloadUpdateFile();
        }
    }
}
