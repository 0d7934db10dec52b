/*
 * Sends each request to one server endpoint as a multipart POST and returns the outcome as an
 * InternetAccessResult. Each instance fixes a base URL that carries the phone number, serial
 * number, model and app version. Each public method adds a "mode" value and its own parameters and
 * then calls DoHttpAccess. DoHttpAccess appends those parameters to the query string, streams any
 * upload files in the body and reads the custom response headers. It then either saves the body to
 * a file or keeps it as text, and it reports failures as Status "-1" rather than throwing them.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Timers;

using Xamarin.Forms;

namespace Peltalix {

    public class InternetAccess {

        // The app server; the PELTALIX_SERVER_URL environment variable points it elsewhere.
        public static readonly string WEB_SERVER_URL = Environment.GetEnvironmentVariable("PELTALIX_SERVER_URL") ?? "http://192.168.199.111:9000/lsyt/android.php";

        private const string QUERY_STRING_MODE = "mode";
        private const string QUERY_STRING_DATE = "date";

        /// <summary>
        /// Used as HttpWebRequest.Timeout, which is 10 seconds.
        /// </summary>
        private const int REQUEST_TIMEOUT_MILISECONDS = 10000;

        /// <summary>
        /// Ends with the "ver" parameter, so DoHttpAccess can append further parameters with
        /// "&amp;".
        /// </summary>
        private readonly string mBaseUrl;

        private string mPhoneNumber;
        private string mSerialNumber;

        /// <summary>
        /// Reads App.mSystemSetting and App.mDeviceInfo, so both must already be loaded; while
        /// App.mSystemSetting is null, this constructor throws.
        /// </summary>
        public InternetAccess() {
            StringBuilder sb = new StringBuilder(WEB_SERVER_URL);

            mPhoneNumber = App.mSystemSetting.Phone_number;
            sb.Append("?tno=").Append(WebUtility.UrlEncode(mPhoneNumber));

            mSerialNumber = App.mDeviceInfo.SerialNo;
            sb.Append("&sno=").Append(WebUtility.UrlEncode(mSerialNumber));

            sb.Append("&model=").Append(WebUtility.UrlEncode(App.mDeviceInfo.ModelName));

            sb.Append("&ver=").Append(WebUtility.UrlEncode(App.mDeviceInfo.AppVersion));

            mBaseUrl = sb.ToString();
        }

        /// <summary>
        /// Builds the same URL, but takes the phone number from the caller, so it does not read
        /// App.mSystemSetting.
        /// </summary>
        public InternetAccess(string pPhoneNumber) {
            StringBuilder sb = new StringBuilder(WEB_SERVER_URL);

            mPhoneNumber = pPhoneNumber;
            sb.Append("?tno=").Append(WebUtility.UrlEncode(mPhoneNumber));

            mSerialNumber = App.mDeviceInfo.SerialNo;
            sb.Append("&sno=").Append(WebUtility.UrlEncode(mSerialNumber));

            sb.Append("&model=").Append(WebUtility.UrlEncode(App.mDeviceInfo.ModelName));

            sb.Append("&ver=").Append(WebUtility.UrlEncode(App.mDeviceInfo.AppVersion));

            mBaseUrl = sb.ToString();
        }

        /// <summary>
        /// The response body is written to pFileSavePath unless the server answers Datacnt "0".
        /// </summary>
        public InternetAccessResult DownloadSettingInfo(string pLastDownloadDate, string pFileSavePath) {
            NameValueCollection queryParams = new NameValueCollection();
            queryParams.Add(QUERY_STRING_MODE, "dsettings");
            queryParams.Add(QUERY_STRING_DATE, pLastDownloadDate);

            return DoHttpAccess(queryParams, null, pFileSavePath);
        }

        /// <summary>
        /// Sends only the base parameters plus the mode; the result carries the headers and the
        /// response text.
        /// </summary>
        public InternetAccessResult RegisteTerminal() {
            NameValueCollection queryParams = new NameValueCollection();
            queryParams.Add(QUERY_STRING_MODE, "upno");

            return DoHttpAccess(queryParams, null);
        }

        /// <summary>
        /// Zips every top-level .log file in the error folder and uploads the zip with its MD5
        /// hash. The folder is cleared only when the server answers Datacnt "1". With no log files
        /// it returns true without sending anything. The finally block deletes the zip on every
        /// path, including when an exception is rethrown.
        /// </summary>
        public bool UploadErrorFile() {
            NameValueCollection queryParams = new NameValueCollection();
            queryParams.Add(QUERY_STRING_MODE, "uerror");

            // 1 读取已生成的错误日志
            string logPath = Path.Combine(App.mSystemSetting.Data_path, App.FOLDER_NAME_ERROR);

            // Creating the folder first keeps GetFiles from throwing on a device that has never
            // logged an error.
            if (!Directory.Exists(logPath)) {
                Directory.CreateDirectory(logPath);
            }

            // 1-2 压缩文件
            string compressfile = Path.Combine(logPath, string.Format("PeltalixError_{0}.zip", DateTime.Now.ToString("yyyyMMdd")));
            try {
                List<string> filelist = new List<string>();
                filelist.AddRange(Directory.GetFiles(logPath, "*.log", SearchOption.TopDirectoryOnly));
                // Sorting by full path puts the files into the zip in a fixed order.
                filelist.Sort((a, b) => { return a.CompareTo(b); });

                if (filelist.Count > 0) {
                    ZipUtil zipUtil = new ZipUtil();
                    zipUtil.ZipFiles(compressfile, filelist);

                    // 1-3 随请求上传
                    NameValueCollection filenames = new NameValueCollection();
                    // The value is a local path; DoHttpAccess reads the file from it and also
                    // sends it as the part's filename, under the field name "zfile".
                    filenames.Add("zfile", compressfile);

                    ComputeHash computeHash = new ComputeHash();
                    // The hash is computed over the finished zip and travels in the query string,
                    // not in the body.
                    queryParams.Add("hash", computeHash.ComputeFileHashMD5(compressfile));

                    // 2 请求发送
                    if (DoHttpAccess(queryParams, filenames).Datacnt == "1") {
                        FileUtil.DeleteFolder(logPath, true);
                        return true;
                    } else {
                        return false;
                    }
                } else {
                    return true;
                }
            } catch (Exception ex) {
                throw ex;
            } finally {
                if (File.Exists(compressfile)) { File.Delete(compressfile); }
            }
        }

        /// <summary>
        /// No destination file is passed, so the latest version comes back as text in
        /// ResponseContent.
        /// </summary>
        public InternetAccessResult PackageVersionCheck(string pPackageName) {
            NameValueCollection queryParams = new NameValueCollection();

            queryParams.Add(QUERY_STRING_MODE, "dpgvercheck");
            queryParams.Add("pkg", pPackageName);

            return DoHttpAccess(queryParams, null);
        }

        public InternetAccessResult DownloadProgram(string pPackageName, string pFileSavePath) {
            NameValueCollection queryParams = new NameValueCollection();

            queryParams.Add(QUERY_STRING_MODE, "dprogram");
            queryParams.Add("pkg", pPackageName);

            return DoHttpAccess(queryParams, null, pFileSavePath);
        }

        /// <summary>
        /// Every parameter goes into the URL query and the body holds only file parts. For example,
        /// mode "dprogram" and pkg P give mBaseUrl + "&amp;mode=dprogram&amp;pkg=P", and with no
        /// files the body is just the closing boundary.
        /// </summary>
        private InternetAccessResult DoHttpAccess(NameValueCollection pParams, NameValueCollection pUpFiles, string pDestFilePath = null) {
            /// 请求边际数据
            string boundary = "----------------------------" + DateTime.Now.Ticks.ToString("x");
            // Each boundary starts with CRLF, which ends the previous part's file bytes on their
            // own line.
            byte[] beginBoundary = Encoding.UTF8.GetBytes("\r\n--" + boundary + "\r\n");
            byte[] endBoundary = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");

            InternetAccessResult retVal = new InternetAccessResult();

            // 1 拼接路径.
            StringBuilder url = new StringBuilder(mBaseUrl);
            foreach (string k in pParams.Keys) {
                // Keys are appended as they are and only values are URL-encoded, which works here
                // because every key is a fixed constant.
                url.Append("&").Append(k).Append("=").Append(WebUtility.UrlEncode(pParams[k]));
            }

            try {
                // 2 构造请求
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(url.ToString());
                webRequest.ContentType = "multipart/form-data; boundary=" + boundary;
                webRequest.Method = "POST";
                webRequest.Timeout = REQUEST_TIMEOUT_MILISECONDS;
                webRequest.KeepAlive = true;

                // 3 发送文件
                using Stream requestStream = webRequest.GetRequestStream();
                if (pUpFiles != null) {
                    foreach (string key in pUpFiles.Keys) {
                        // A missing file is skipped without an error and the request is still
                        // sent.
                        if (!File.Exists(pUpFiles[key])) { continue; }

                        int upFileLength = 0;
                        byte[] upFileBuffer = new byte[2048];

                        byte[] dataBuffer = Encoding.UTF8.GetBytes(string.Format("Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\nContent-Type: application/octet-stream\r\n\r\n", key, pUpFiles[key]));
                        requestStream.Write(beginBoundary, 0, beginBoundary.Length);
                        requestStream.Write(dataBuffer, 0, dataBuffer.Length);

                        using (var upfileStream = new FileStream(pUpFiles[key], FileMode.Open, FileAccess.Read)) {
                            // Copies the file in 2 KB chunks until Read returns 0.
                            while ((upFileLength = upfileStream.Read(upFileBuffer, 0, upFileBuffer.Length)) != 0) {
                                requestStream.Write(upFileBuffer, 0, upFileLength);
                            }
                            upfileStream.Close();
                        }
                    }
                }

                // Written even when there are no files, so the body is never empty.
                requestStream.Write(endBoundary, 0, endBoundary.Length);
                requestStream.Close();

                // 3 获取响应
                using (HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse()) {
                    // A header the server did not send comes back as null, which replaces the
                    // empty-string default.
                    retVal.Datacnt = webResponse.Headers.Get("peltalix-datacnt");
                    retVal.LastDownloadDate = webResponse.Headers.Get("peltalix-download-date");
                    retVal.Judge = webResponse.Headers.Get("peltalix-judge");

                    // The body is saved only when a destination path was given and Datacnt is not
                    // "0"; a missing Datacnt header therefore still saves. FileMode.Create
                    // overwrites an existing file. With "0", the body is read as text instead and
                    // no file is written.
                    if (pDestFilePath != null && retVal.Datacnt != "0") {
                        long totalRead = 0;
                        byte[] buffer = new byte[1024];

                        using FileStream fileStream = File.Open(pDestFilePath, FileMode.Create, FileAccess.Write);
                        using (Stream iStream = webResponse.GetResponseStream()) {
                            int bytesRead = iStream.Read(buffer, 0, buffer.Length);

                            while (bytesRead > 0) {
                                fileStream.Write(buffer, 0, bytesRead);
                                totalRead += bytesRead;
                                bytesRead = iStream.Read(buffer, 0, buffer.Length);
                            }
                        }

                        fileStream.Flush();
                        fileStream.Close();
                    } else {
                        using (var streamReader = new StreamReader(webResponse.GetResponseStream())) {
                            retVal.ResponseContent = streamReader.ReadToEnd();
                        }
                    }

                    return retVal;
                }
            } catch (Exception) {
                retVal.Status = "-1";
                return retVal;
            }

        }

    }

    /// <summary>
    /// Carries one request's outcome as strings, which callers compare with literal codes such as
    /// "1", "0" and "-1".
    /// </summary>
    public class InternetAccessResult {

        public string Status {
            get;
            set;
        }

        public string Datacnt {
            get;
            set;
        }

        public string LastDownloadDate {
            get;
            set;
        }

        public string Judge {
            get;
            set;
        }

        public string ResponseContent {
            get;
            set;
        }

        /// <summary>
        /// Status starts as "1" and only a failure in DoHttpAccess changes it, to "-1". Judge
        /// starts as null, and the other text fields start empty.
        /// </summary>
        public InternetAccessResult() {
            Datacnt = string.Empty;
            LastDownloadDate = string.Empty;
            ResponseContent = string.Empty;

            Status = "1";
        }

    }
}
