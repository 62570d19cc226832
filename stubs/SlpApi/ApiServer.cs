// Stand-in for the SLP API server, which is not part of this code: a small HttpListener server on
// 127.0.0.1 that answers the calls the simulator's ApiClient and ClientDevice make. Operators and
// devices come from a JSON data file, re-read when it changes; operator changes feed an ActionQueue
// for the diff call and a device change adds a device-changed Action. Every record received is
// printed as one line of JSON.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Gartabex;
using Newtonsoft.Json.Linq;
using SLP.Model;

namespace SlpApi
{
    public class ApiServer
    {
        private HttpListener _listener = new HttpListener();
        private string _dataFile;
        private string _tokenHeader;
        private TextWriter _output;
        private object _locker = new object();
        private string _data;
        private HashSet<string> _tokens = new HashSet<string>();
        private FixedDataCache<int, Operator> _operators = new FixedDataCache<int, Operator>(x => x.Id);
        private FixedDataCache<int, Device> _devices = new FixedDataCache<int, Device>(x => x.Id);
        private FixedDataCache<int, SLP.Model.Action> _actions = new FixedDataCache<int, SLP.Model.Action>(x => x.Id);
        private ActionQueue<Operator, int> _operatorActions = new ActionQueue<Operator, int>(x => x.Id);

        private class DataFile
        {
            public List<Operator> Operators { get; set; } = new List<Operator>();
            public List<Device> Devices { get; set; } = new List<Device>();
        }

        public ApiServer(int port, string dataFile, string tokenHeader, TextWriter output)
        {
            _dataFile = dataFile;
            _tokenHeader = tokenHeader;
            _output = TextWriter.Synchronized(output);
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        public void Start()
        {
            reload();
            _listener.Start();
            Task.Run(() =>
            {
                while (_listener.IsListening)
                {
                    try
                    {
                        var context = _listener.GetContext();
                        Task.Run(() => answer(context));
                    }
                    catch (HttpListenerException)
                    {
                    }
                }
            });
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void reload()
        {
            string text = File.ReadAllText(_dataFile);
            if (text == _data)
                return;
            var data = text.FromJson<DataFile>();
            _data = text;
            merge(_operators, data.Operators, x => x.Id, _operatorActions.Create, _operatorActions.Update, _operatorActions.Delete);
            merge(_devices, data.Devices, x => x.Id, x => { }, x => _actions.Add(new SLP.Model.Action
            {
                Id = _actions.Count + 1,
                Model = ActionModel.ForDevice,
                RefId = x.Id,
                Kind = ActionKind.Changed,
                Utc = TimeHelper.ToUtcInt(DateTime.Now)
            }), x => { });
        }

        private static void merge<T>(FixedDataCache<int, T> cache, List<T> items, Func<T, int> key,
                                     Action<T> added, Action<T> changed, Action<int> deleted) where T : class
        {
            foreach (int id in cache.GetAll().Select(key).Except(items.Select(key)).ToList())
            {
                cache.Delete(id);
                deleted(id);
            }
            foreach (T item in items)
            {
                T old = cache.Get(key(item));
                cache.AddOrUpdate(item);
                if (old == null)
                    added(item);
                else if (old.ToJson() != item.ToJson())
                    changed(item);
            }
        }

        private static List<T> query<T>(ICache<int, T> cache, HttpListenerRequest request)
        {
            IEnumerable<T> list = cache.GetAll(request.QueryString["filter"]);
            string sort = request.QueryString["sort"];
            if (!string.IsNullOrEmpty(sort))
                list = list.AsQueryable().OrderBy(sort);
            int take;
            if (int.TryParse(request.QueryString["take"], out take) && take > 0)
                list = list.Take(take);
            return list.ToList();
        }

        private void answer(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            string[] path = request.Url.AbsolutePath.Trim('/').Split('/');
            string call = request.HttpMethod + " " + string.Join("/", path.Take(3));
            object result = null;
            try
            {
                string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
                lock (_locker)
                {
                    reload();
                    if (call == "POST api/devices/login")
                    {
                        string token = Guid.NewGuid().ToString("N");
                        _tokens.Add(token);
                        result = token;
                    }
                    else if (call == "POST api/devices/hello")
                        result = "OK";
                    else if (!_tokens.Contains(request.Headers[_tokenHeader] ?? ""))
                        response.StatusCode = (int)HttpStatusCode.Unauthorized;
                    else if (call == "GET api/operators/diff")
                        result = _operatorActions.GetDiff(long.Parse(request.QueryString["diffId"]));
                    else if (call == "GET api/operators")
                        result = query(_operators, request);
                    else if (call == "GET api/devices")
                        result = query(_devices, request);
                    else if (call.StartsWith("GET api/devices/"))
                        result = _devices.Get(int.Parse(path[2]));
                    else if (call == "GET api/actions")
                        result = query(_actions, request);
                    else if (request.HttpMethod == "POST" && path.Length == 3 && path[2] == "bulkcreate")
                    {
                        foreach (var record in JArray.Parse(body))
                            _output.WriteLine(new JObject { { path[1], record } }.ToJson());
                        result = new List<EntityError>();
                    }
                    else
                        response.StatusCode = (int)HttpStatusCode.NotFound;
                }
            }
            catch (Exception e)
            {
                response.StatusCode = (int)HttpStatusCode.InternalServerError;
                response.StatusDescription = e.GetType().Name;
            }
            byte[] json = Encoding.UTF8.GetBytes(response.StatusCode == (int)HttpStatusCode.OK ? result.ToJson() : "");
            response.ContentType = "application/json";
            response.OutputStream.Write(json, 0, json.Length);
            response.Close();
        }
    }
}
