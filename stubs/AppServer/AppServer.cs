// Small replacement of the app server, which can't be had here: serves /lsyt/android.php by its mode
// from the data in FOLDER/lsyt/android, and every other path from FOLDER. Loopback only.
// Usage: AppServer FOLDER PORT
//   packages/<pkg>/<version>/Peltalix.apk   dpgvercheck (newest version's name), dprogram (that file)
//   settings/<file>                          dsettings (the newest file, when newer than date)
//   terminals.txt                            upno (serial and its terminal number, kept per serial)
//   errors/                                  uerror (uploaded zfile, accepted when its MD5 equals hash)
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace AppServer
{
    public sealed class Server : IDisposable
    {
        public const string DATE_FORMAT = "yyyyMMddHHmmss";

        private readonly HttpListener mListener = new HttpListener();
        private readonly string mRoot;
        private readonly string mData;

        public Server(string root, int port)
        {
            mRoot = Path.GetFullPath(root);
            mData = Path.Combine(mRoot, "lsyt", "android");
            mListener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            mListener.Start();
            Task.Run(Serve);
        }

        public static void Main(string[] args)
        {
            using (new Server(args[0], int.Parse(args[1])))
            {
                Console.WriteLine("serving " + args[0] + " on http://127.0.0.1:" + args[1] + "/");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        private async Task Serve()
        {
            while (mListener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await mListener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            try
            {
                string path = context.Request.Url.AbsolutePath;
                byte[] body;
                if (path == "/lsyt/android.php")
                {
                    body = Android(context.Request, response);
                    response.Headers["peltalix-datacnt"] = body != null ? "1" : "0";
                    body = body ?? new byte[0];
                }
                else
                {
                    string file = Path.GetFullPath(Path.Combine(mRoot, Uri.UnescapeDataString(path).TrimStart('/')));
                    bool found = file.StartsWith(mRoot) && File.Exists(file);
                    response.StatusCode = found ? 200 : 404;
                    response.ContentType = "text/html; charset=utf-8";
                    body = found ? File.ReadAllBytes(file) : new byte[0];
                }
                response.OutputStream.Write(body, 0, body.Length);
            }
            catch (Exception e)
            {
                Console.WriteLine("error: " + e.Message);
                response.StatusCode = 500;
            }
            finally
            {
                response.Close();
            }
        }

        /// <summary>The answer of one mode; null when there is no data or the upload is refused.</summary>
        private byte[] Android(HttpListenerRequest request, HttpListenerResponse response)
        {
            NameValueCollection query = request.QueryString;
            Console.WriteLine("android.php " + query["mode"] + " from " + query["sno"]);
            switch (query["mode"])
            {
                case "dpgvercheck":
                    string version = NewestVersion(query["pkg"]);
                    return version == null ? null : Encoding.UTF8.GetBytes(Path.GetFileName(version));
                case "dprogram":
                    string installer = NewestVersion(query["pkg"]);
                    return installer == null ? null : File.ReadAllBytes(Path.Combine(installer, "Peltalix.apk"));
                case "dsettings":
                    DirectoryInfo folder = new DirectoryInfo(Path.Combine(mData, "settings"));
                    FileInfo settings = !folder.Exists ? null : folder.EnumerateFiles().OrderBy(f => f.LastWriteTime)
                        .LastOrDefault(f => string.CompareOrdinal(f.LastWriteTime.ToString(DATE_FORMAT), query["date"]) > 0);
                    if (settings == null)
                    {
                        return null;
                    }
                    response.Headers["peltalix-download-date"] = settings.LastWriteTime.ToString(DATE_FORMAT);
                    return File.ReadAllBytes(settings.FullName);
                case "upno":
                    return Encoding.UTF8.GetBytes(TerminalNumber(query["sno"]));
                case "uerror":
                    byte[] zip = UploadedFile(request, "zfile");
                    if (zip == null)
                    {
                        return null;
                    }
                    Directory.CreateDirectory(Path.Combine(mData, "errors"));
                    File.WriteAllBytes(Path.Combine(mData, "errors", query["sno"] + "_" + DateTime.Now.Ticks + ".zip"), zip);
                    string hash = Convert.ToHexString(MD5.HashData(zip)).ToLowerInvariant();
                    return hash == query["hash"] ? new byte[0] : null;
            }
            return null;
        }

        /// <summary>The newest version folder of the package that holds an installer.</summary>
        private string NewestVersion(string package)
        {
            DirectoryInfo versions = new DirectoryInfo(Path.Combine(mData, "packages", Path.GetFileName(package ?? "")));
            return versions.Exists
                ? versions.GetDirectories()
                    .Where(d => File.Exists(Path.Combine(d.FullName, "Peltalix.apk")))
                    .OrderBy(d => Version.TryParse(d.Name, out Version v) ? v : new Version())
                    .Select(d => d.FullName).LastOrDefault()
                : null;
        }

        /// <summary>Records the serial the first time it is seen; its number is its line in terminals.txt.</summary>
        private string TerminalNumber(string serial)
        {
            lock (mListener)
            {
                Directory.CreateDirectory(mData);
                string file = Path.Combine(mData, "terminals.txt");
                string[] serials = File.Exists(file) ? File.ReadAllLines(file) : new string[0];
                int index = Array.IndexOf(serials, serial);
                if (index < 0)
                {
                    File.AppendAllLines(file, new[] { serial });
                    index = serials.Length;
                }
                return (index + 1).ToString();
            }
        }

        /// <summary>The bytes of the named file part of a multipart/form-data request.</summary>
        private static byte[] UploadedFile(HttpListenerRequest request, string name)
        {
            string boundary = "\r\n--" + request.ContentType.Split("boundary=").Last();
            byte[] body;
            using (MemoryStream stream = new MemoryStream())
            {
                request.InputStream.CopyTo(stream);
                body = stream.ToArray();
            }
            int part = body.AsSpan().IndexOf(Encoding.UTF8.GetBytes("name=\"" + name + "\""));
            if (part < 0)
            {
                return null;
            }
            int start = part + body.AsSpan(part).IndexOf("\r\n\r\n"u8) + 4;
            int length = body.AsSpan(start).IndexOf(Encoding.UTF8.GetBytes(boundary));
            return body.AsSpan(start, length).ToArray();
        }

        public void Dispose()
        {
            mListener.Close();
        }
    }
}
