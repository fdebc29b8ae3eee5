// Stand-in for the home-automation server whose HTTP API InControlCMD2 calls. The real server
// commands Z-Wave devices; this one keeps a device list in memory, loaded from devices.json beside
// it, and serves only the two calls the program makes: /zwave/devices and /zwave/setDeviceState.
// Usage: InControlServer.exe [port] [password]  (by default 1178 and the empty password)
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;

namespace InControlServer
{
    class Program
    {
        static void Main(string[] args)
        {
            String port = args.Length > 0 ? args[0] : "1178";
            String password = args.Length > 1 ? args[1] : "";
            String folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            JArray devices = JArray.Parse(File.ReadAllText(Path.Combine(folder, "devices.json")));

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Prefixes.Add("http://localhost:" + port + "/");
            listener.Start();
            Console.WriteLine("Listening on http://127.0.0.1:" + port + "/");

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                var query = context.Request.QueryString;
                String body = "";

                if (query["password"] != password)
                {
                    context.Response.StatusCode = 401;
                }
                else if (context.Request.Url.AbsolutePath == "/zwave/devices")
                {
                    body = devices.ToString();
                }
                else if (context.Request.Url.AbsolutePath == "/zwave/setDeviceState")
                {
                    JToken device = devices.FirstOrDefault(d => (String)d["deviceId"] == (query["nodeId"] ?? "").Trim('{', '}'));
                    if (device == null)
                    {
                        context.Response.StatusCode = 404;
                    }
                    else
                    {
                        device["powered"] = query["powered"] == "true";
                        device["level"] = int.Parse(query["level"]);
                    }
                }
                else
                {
                    context.Response.StatusCode = 404;
                }

                byte[] bytes = Encoding.UTF8.GetBytes(body);
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }
    }
}
