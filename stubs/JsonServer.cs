// The HTTP listener that the JSON stand-in servers of stubs/ (GraphServer, PowerSchoolServer) share: each request is
// answered, under a lock on the server's data, with the JSON object of the server's Answer and the status it sets.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandIns
{
    public abstract class JsonServer
    {
        protected readonly JObject _data;
        private readonly HttpListener _listener = new HttpListener();

        protected JsonServer(JObject data)
        {
            _data = data;
        }

        /// <summary>The requests it got: method, path and query</summary>
        public List<string> Requests { get; } = new List<string>();

        /// <summary>The data of a file, its values (dates too) as they are written</summary>
        public static JObject Read(string file)
        {
            return JsonConvert.DeserializeObject<JObject>(File.ReadAllText(file), new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
        }

        public void Start(string prefix)
        {
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        protected abstract JObject Answer(HttpListenerRequest request, HttpListenerResponse response);

        /// <summary>The answer (500) to a request whose answer failed</summary>
        protected abstract JObject Failure(HttpListenerResponse response, string message);

        private void Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                HttpListenerRequest request = context.Request;
                string line = request.HttpMethod + " " + Uri.UnescapeDataString(request.Url.PathAndQuery);
                JObject answer;
                try
                {
                    lock (_data)
                    {
                        Requests.Add(line);
                        answer = Answer(request, context.Response);
                    }
                }
                catch (Exception ex)
                {
                    answer = Failure(context.Response, ex.Message);
                }
                Console.WriteLine(line + " -> " + context.Response.StatusCode);
                byte[] body = Encoding.UTF8.GetBytes(answer.ToString());
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }
    }
}
