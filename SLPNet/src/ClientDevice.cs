/*
 * Simulates a measuring device that answers text messages over UDP, keeps local stores of
 * operators, tests, accesses and clocks, and syncs them with the API. Start launches the listener
 * and enqueues a login plus five periodic jobs, each of which enqueues itself again after its
 * configured delay. notifyActive sets Connected, and the operator sync, device sync and upload
 * jobs do nothing while it is false. Those three jobs set Faulted when they fail. A new API root
 * received over UDP resets the sync state and clears all local stores.
 */
using SLP.Model;
using SLP.Net.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Gartabex;

namespace SLP.Net
{
    public class ClientDevice
    {
        public static ClientDevice Instance { get; } = new Lazy<ClientDevice>(() => new ClientDevice()).Value;

        public const string MODEL = "SIM 3.0.1";

        private Random _rnd = new Random();
        private UdpServer _listener;
        /// <summary>
        /// Diff id returned by the last operator sync. A null value forces a full reload on the
        /// next syncOperators run.
        /// </summary>
        private string _operatorDiff;
        private TaskQueue _que = new TaskQueue();
        /// <summary>
        /// While true, syncDevice looks the device up by serial instead of polling actions. It is
        /// set again after any device sync failure and after a root change.
        /// </summary>
        private bool _firstSync = true;
        /// <summary>
        /// Highest action id already applied by syncDevice. Only newer Changed actions trigger a
        /// refetch of the device.
        /// </summary>
        private int _lastActionId;

        /// <summary>
        /// Multiplier on TickSend after a failed upload. With the default 1000 ms, the next
        /// sendTests run comes after 3000 ms.
        /// </summary>
        private const int FAULT_DELAY = 3;

        /// <summary>
        /// Delays are in milliseconds. A positive wait sleeps on a separate task before adding the
        /// work, so the caller returns at once.
        /// </summary>
        private void enqueAction(System.Action work, int wait = 0)
        {
            if (wait > 0)
                Task.Factory.StartNew(() =>
                {
                    Thread.Sleep(wait);
                    _que.Add(work);
                });
            else
                _que.Add(work);
        }

        /// <summary>
        /// Takes one random-walk step per call. Next(-1, 2) yields -1, 0 or 1, and the result is
        /// clamped, so a temperature of 45 plus 1 stays 45 and humidity stays within 5 to 99.
        /// </summary>
        private void tick()
        {
            Temperature = Math.Min(45, Math.Max(-25, Temperature + _rnd.Next(-1, 2)));
            Humidity = Math.Min(99, Math.Max(5, Humidity + _rnd.Next(-1, 2)));

            enqueAction(tick, 1000);
        }

        /// <summary>
        /// Handles text commands split on '|' and returns the reply text. Unrecognized input gets
        /// null, and so does failing input, because any exception is swallowed.
        /// "SlpRoot|root|header" (header optional) stores a new API root and token header and
        /// replies with serial and model. "Serial|current|new" changes the serial only when current
        /// matches. "discover" replies with serial and model.
        /// </summary>
        private string onConnect(string msg, IPEndPoint endpoint)
        {
            try
            {
                var split = msg.Split('|');

                if (split[0].Equals("SlpRoot", StringComparison.InvariantCultureIgnoreCase) && split.Length >= 2)
                {
                    string apiRoot = split[1];
                    // Normalized the same way AppConfig does it, so the comparison below does not
                    // treat a root with and without a trailing slash as different.
                    if (apiRoot != null && !apiRoot.EndsWith("/"))
                        apiRoot += "/";

                    string tokenHeader = split.Length > 2 && !string.IsNullOrWhiteSpace(split[2]) ? split[2] : null;

                    // The config is written only when something differs, so repeated SlpRoot
                    // messages do not rewrite the file.
                    if (AppConfig.Instance.ApiRoot != apiRoot || (tokenHeader != null && tokenHeader != AppConfig.Instance.TokenHeader))
                    {
                        AppConfig.Instance.Update(x =>
                        {
                            // A new root resets the sync cursors, the device copy and all four
                            // local stores, so records kept for the old root are neither matched
                            // nor uploaded.
                            if (x.ApiRoot != apiRoot)
                            {
                                _firstSync = true;
                                _lastActionId = 0;
                                x.ApiRoot = apiRoot;
                                x.Device = new SlpDevice();
                                _operatorDiff = null;
                                Operators.Clear();
                                Tests.Clear();
                                Accesses.Clear();
                                Clocks.Clear();
                            }
                            if (tokenHeader != null && x.TokenHeader != tokenHeader)
                                x.TokenHeader = tokenHeader;
                        });
                    }

                    return $"{Serial}|{MODEL}";
                }
                else if (split[0].Equals("Serial", StringComparison.InvariantCultureIgnoreCase) && split.Length == 3)
                {
                    string serial = split[1];
                    string serialChange = split[2];
                    // A new value that is not 12 characters long makes ChangeSerial throw, which
                    // ends as a null reply. On success the reply pairs the old serial with the new
                    // one.
                    if (serial == Serial && serial != serialChange)
                    {
                        ChangeSerial(serialChange);
                        return $"{serial}|{Serial}";
                    }
                }
                else if (split[0].Equals("discover", StringComparison.InvariantCultureIgnoreCase))
                {
                    return $"{Serial}|{MODEL}";
                }
            }
            catch { }

            return null;
        }

        public string  IP { get; private set; }

        public string MAC { get; private set; }

        public string Serial { get; private set; }

        public string OperatorKey { get; set; }

        public DataStore<SlpOperator, string> Operators { get; private set; }

        public DataStore<SLP.Model.Test, int> Tests { get; private set; }

        public DataStore<SLP.Model.Access, int> Accesses { get; private set; }

        public DataStore<SLP.Model.Clock, int> Clocks { get; private set; }

        public int Humidity { get; private set; }

        public int Temperature { get; private set; }

        public bool Connected { get; private set; }

        public bool Faulted { get; private set; }

        /// <summary>
        /// With the default limits Wlo 750 and Whi 35000, this draws from 375 up to 41999, so
        /// readings can fall on either side of both limits. randomF works the same way with Flo and
        /// Fhi.
        /// </summary>
        private int randomW => _rnd.Next(AppConfig.Instance.Device.Data.ESD.Wlo / 2, (AppConfig.Instance.Device.Data.ESD.Whi / 10) * 12);

        private int randomF => _rnd.Next(AppConfig.Instance.Device.Data.ESD.Flo / 2, (AppConfig.Instance.Device.Data.ESD.Fhi / 10) * 12);

        /// <summary>
        /// The serial is read from device.serial. When it is absent, it is built from
        /// TimeHelper.ToUtcInt of the current time, padded with random digits up to 12 characters
        /// if shorter, and saved. Operators are keyed by Key with a unique Id, and the other three
        /// stores are keyed by Utc.
        /// </summary>
        private ClientDevice()
        {
            string serialFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "device.serial");
            Serial = JsonConfigurationManager.Read<string>(serialFile);
            if (Serial == null)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(TimeHelper.ToUtcInt(DateTime.Now));
                while (sb.Length < 12)
                    sb.Append(_rnd.Next(0, 10));
                Serial = sb.ToString();
                JsonConfigurationManager.Write(Serial, serialFile);
            }
            IP = NetworkExtensions.LocalIP.ToString();
            MAC = NetworkExtensions.MACAddress;
            Temperature = 21;
            Humidity = 60;
            Operators = new DataStore<SlpOperator, string>(x => x.Key, "operators.json").WithUnique(x => x.Id);
            Tests = new DataStore<Test, int>(x => x.Utc, "test.json");
            Accesses = new DataStore<Access, int>(x => x.Utc, "access.json");
            Clocks = new DataStore<Clock, int>(x => x.Utc, "clock.json");

            _listener = new UdpServer(AppConfig.Instance.SlpPort, false);
        }

        /// <summary>
        /// The login is enqueued before the sync and upload jobs that send its token. The tick job
        /// runs whether or not the device is connected.
        /// </summary>
        public void Start()
        {
            _listener.Start(onConnect);
            enqueAction(ApiClient.Instance.DeviceLogin, 0);
            enqueAction(syncDevice, 0);
            enqueAction(tick, 0);
            enqueAction(notifyActive, 0);
            enqueAction(syncOperators, 0);
            enqueAction(sendTests, 0);
        }

        public void Stop()
        {
            _listener.Stop();
            _que.Close(5000);
        }

        /// <summary>
        /// Posts a hello without auth and waits for it. Success sets Connected, any exception
        /// clears it, and the job repeats every TickNotify milliseconds.
        /// </summary>
        private void notifyActive()
        {
            try
            {
                ApiClient.Instance.PostAsync<string>("api/devices/hello",
                                                        new SLP.Model.DeviceInfo()
                                                        {
                                                            IP = IP,
                                                            Serial = Serial,
                                                            Model = MODEL
                                                        }.ToJson(),
                                                    false)
                                                    .Wait();

                Connected = true;
            }
            catch
            {
                Connected = false;
            }

            enqueAction(notifyActive, AppConfig.Instance.TickNotify);
        }

        private void syncOperators()
        {
            if (Connected)
            {
                try
                {
                    // Full reload. The request with diffId=0 is made only to obtain the current
                    // diff id, then take=0 fetches the full list. Local operators whose key is
                    // missing from that list, compared case-insensitively, are deleted. Each
                    // server operator is then created or updated, depending on whether its key
                    // already exists locally.
                    if (_operatorDiff == null)
                    {
                        var diff = ApiClient.Instance.GetAsync<Gartabex.Diff<SLP.Model.Operator, int>>("api/operators/diff?diffId=0").Result;
                        _operatorDiff = diff.DiffId;
                        List<SLP.Model.Operator> operators = ApiClient.Instance.GetAsync<List<SLP.Model.Operator>>("api/operators?take=0").Result;
                        var opsAdd = new List<SlpOperator>();
                        var opsUpd = new List<SlpOperator>();
                        Operators.Delete(Operators.GetAll().Where(o => !operators.Exists(x => x.Key.Equals(o.Key, StringComparison.InvariantCultureIgnoreCase))).Select(o => o.Key));
                        foreach (var add in operators)
                        {
                            if (Operators.Get(add.Key) == null)
                                opsAdd.Add(new SlpOperator().CopyFrom(add));
                            else
                                opsUpd.Add(new SlpOperator().CopyFrom(add));
                        }
                        if (opsAdd.Any())
                            Operators.Create(opsAdd);
                        if (opsUpd.Any())
                            Operators.Update(opsUpd);
                    }
                    else
                    {
                        // Incremental sync that applies the added, changed and deleted entries
                        // since _operatorDiff. Deleted entries are ids, so each one is looked up
                        // through the "id=" filter to find its key, and ids not found locally are
                        // skipped. Deletes are applied before creates and updates.
                        var diff = ApiClient.Instance.GetAsync<Gartabex.Diff<SLP.Model.Operator, int>>($"api/operators/diff?diffId={_operatorDiff}").Result;
                        _operatorDiff = diff.DiffId;
                        var opsAdd = diff.Added.Select(x => new SlpOperator().CopyFrom(x)).ToList();
                        var opsUpd = diff.Changed.Select(x => new SlpOperator().CopyFrom(x)).ToList();
                        var opsDel = new List<string>();
                        foreach (int del in diff.Deleted)
                        {
                            var op = Operators.GetAll($"id={del}").SingleOrDefault();
                            if (op != null)
                                opsDel.Add(op.Key);
                        }
                        if (opsDel.Any())
                            Operators.Delete(opsDel);
                        if (opsAdd.Any())
                            Operators.Create(opsAdd);
                        if (opsUpd.Any())
                            Operators.Update(opsUpd);
                    }
                    Faulted = false;
                }
                catch
                {
                    Faulted = true;
                }
            }

            enqueAction(syncOperators, AppConfig.Instance.TickSyncOperators);
        }

        private void syncDevice()
        {
            if (Connected)
            {
                try
                {
                    // SingleOrDefault throws when more than one device has this serial, and the
                    // catch then keeps _firstSync true so the lookup is repeated. When no device
                    // matches, the config gets a fresh default device with Id 0.
                    if (_firstSync)
                    {
                        var devices = ApiClient.Instance.GetAsync<List<SLP.Model.Device>>($"api/devices?filter=serial=\"{Serial}\"").Result;
                        SLP.Model.Device device = devices.SingleOrDefault();
                        if (device != null)
                            AppConfig.Instance.Update(x => { x.Device = new SlpDevice().CopyFrom(device); });
                        else
                            AppConfig.Instance.Update(x => { x.Device = new SlpDevice(); });

                        _firstSync = false;
                    }
                    else
                    {
                        // Asks for at most one action: the newest by utc, of Changed kind, for
                        // this device, with an id above _lastActionId. When one exists, the device
                        // is fetched again and the cursor moves to that action's id, so several
                        // changes since the last poll cost a single refetch.
                        int deviceId = AppConfig.Instance.Device.Id;
                        string filter = string.Format("model={0} and refId={1} and id>{2} and kind={3}", (byte)ActionModel.ForDevice, deviceId, _lastActionId, (byte)ActionKind.Changed);
                        var actions = ApiClient.Instance.GetAsync<List<SLP.Model.Action>>($"api/actions?filter={filter}&sort=utc desc&take=1").Result;
                        var act = actions.SingleOrDefault();
                        if (act != null)
                        {
                            SLP.Model.Device device = ApiClient.Instance.GetAsync<SLP.Model.Device>($"api/devices/{deviceId}").Result;
                            if (device != null)
                                AppConfig.Instance.Update(x => { x.Device = new SlpDevice().CopyFrom(device); });
                            _lastActionId = act.Id;
                        }
                    }

                    Faulted = false;
                }
                catch
                {
                    Faulted = true;
                    _firstSync = true;
                }
            }

            enqueAction(syncDevice, AppConfig.Instance.TickSyncDevice);
        }

        /// <summary>
        /// Uploads tests, then accesses, then clocks, each only while the earlier steps have left
        /// Faulted false. A non-null reply list clears the matching store whatever it contains. A
        /// null reply or an exception keeps the records for the next run and sets Faulted, which
        /// triples the delay.
        /// </summary>
        private void sendTests()
        {
            if (Connected)
            {
                try
                {
                    var tests = Tests.GetAll();

                    // Reset here so that a success clears a fault from the previous run before the
                    // later stages check it.
                    Faulted = false;
                    if (tests.Any())
                    {
                        var errors = ApiClient.Instance.PostAsync<List<EntityError>>("api/tests/bulkcreate",
                                                                                    tests.ToJson(false),
                                                                                    true)
                                                                                    .Result;
                        if (errors != null)
                            Tests.Clear();
                        else
                            Faulted = true;
                    }
                }
                catch
                {
                    Faulted = true;
                }

                if (!Faulted)
                {
                    try
                    {
                        var accesses = Accesses.GetAll();
                        if (accesses.Any())
                        {
                            var errors = ApiClient.Instance.PostAsync<List<EntityError>>("api/accesses/bulkcreate",
                                                                                         accesses.ToJson(false),
                                                                                        true)
                                                                                        .Result;
                            if (errors != null)
                                Accesses.Clear();
                            else
                                Faulted = true;
                        }
                    }
                    catch
                    {
                        Faulted = true;
                    }
                }
                if (!Faulted)
                {
                    try
                    {
                        var clocks = Clocks.GetAll();
                        if (clocks.Any())
                        {
                            var errors = ApiClient.Instance.PostAsync<List<EntityError>>("api/clocks/bulkcreate",
                                                                                         clocks.ToJson(false),
                                                                                        true)
                                                                                        .Result;
                            if (errors != null)
                                Clocks.Clear();
                            else
                                Faulted = true;
                        }
                    }
                    catch
                    {
                        Faulted = true;
                    }
                }
            }

            enqueAction(sendTests, AppConfig.Instance.TickSend * (Faulted ? FAULT_DELAY : 1));
        }

        /// <summary>
        /// Built anew on each read. TestsSaved counts the tests still held locally, waiting to be
        /// uploaded.
        /// </summary>
        public SlpStatus DeviceStatus => new SlpStatus
        {
            Model = MODEL,
            Hum = Humidity,
            Temp = Temperature,
            IP = IP,
            Serial = Serial,
            TestsSaved = Tests.Count()

        };

        /// <summary>
        /// Stamped with the current time, serial, IP and readings, but carries no measurements.
        /// RandomTest fills those in.
        /// </summary>
        public SLP.Model.Test NoTest(string operatorKey, byte type)
        {
            return new SLP.Model.Test
            {
                Utc = TimeHelper.ToUtcInt(DateTime.Now),
                OperatorKey = operatorKey,
                Serial = Serial,
                DeviceIP = IP,
                Type = type,
                Hum = Humidity,
                Temp = Temperature
            };
        }

        /// <summary>
        /// The type decides which pairs are drawn. Types 3 and 7 get both pairs; type 2 gets L and
        /// R; types 1 and 6 get W1 and W2. Type 4 gets W only when r is 0, both when r is 1, and L
        /// and R only when r is 2. Types 5 and 8 always get L and R, plus W unless r is 2. Any
        /// other type gets no measurements.
        /// </summary>
        public SLP.Model.Test RandomTest(string operatorKey, byte type)
        {
            SLP.Model.Test t = NoTest(operatorKey, type);
            int r = _rnd.Next(0, 3);
            switch (type)
            {
                case 3:
                case 7:
                    t.L = randomF;
                    t.R = randomF;
                    t.W1 = randomW;
                    t.W2 = randomW;
                    break;
                case 4:
                    if (r > 0)
                    {
                        t.L = randomF;
                        t.R = randomF;
                    }
                    if (r < 2)
                    {
                        t.W1 = randomW;
                        t.W2 = randomW;
                    }
                    break;
                case 2:
                    t.L = randomF;
                    t.R = randomF;
                    break;
                case 5:
                case 8:
                    t.L = randomF;
                    t.R = randomF;
                    if (r < 2)
                    {
                        t.W1 = randomW;
                        t.W2 = randomW;
                    }
                    break;
                case 1:
                case 6:
                    t.W1 = randomW;
                    t.W2 = randomW;
                    break;
            }

            var limits = AppConfig.Instance.Device.Data.ESD;
            // Each reading maps to 0 when it is zero, 6 at or below the low limit, 7 at or above
            // the high limit, and 1 otherwise. Result becomes 4 once any reading is out of range
            // and stays 4. Example with the defaults: W1 600 gives 6 and Result 4, then W2 2000
            // gives 1 but Result stays 4.
            t.W1Result = (byte)(t.W1 != 0 ? t.W1 <= limits.Wlo ? 6 : t.W1 >= limits.Whi ? 7 : 1 : 0);
            if (t.W1Result != 0)
                t.Result = t.W1Result == 1 ? (byte)1 : (byte)4;

            t.W2Result = (byte)(t.W2 != 0 ? t.W2 <= limits.Wlo ? 6 : t.W2 >= limits.Whi ? 7 : 1 : 0);
            if (t.W2Result != 0 && t.Result != 4)
                t.Result = t.W2Result == 1 ? (byte)1 : (byte)4;

            t.LResult = (byte)(t.L != 0 ? t.L <= limits.Flo ? 6 : t.L >= limits.Fhi ? 7 : 1 : 0);
            if (t.LResult != 0 && t.Result != 4)
                t.Result = t.LResult == 1 ? (byte)1 : (byte)4;

            t.RResult = (byte)(t.R != 0 ? t.R <= limits.Flo ? 6 : t.R >= limits.Fhi ? 7 : 1 : 0);
            if (t.RResult != 0 && t.Result != 4)
                t.Result = t.RResult == 1 ? (byte)1 : (byte)4;

            return t;
        }

        /// <summary>
        /// Stamped with the current time, this device's serial and IP, and the given result.
        /// </summary>
        public Clock Clock(string operatorKey, byte result)
        {
            return new Clock
            {
                Utc = TimeHelper.ToUtcInt(DateTime.Now),
                OperatorKey = operatorKey,
                Serial = Serial,
                DeviceIP = IP,
                Result = result
            };
        }

        public Access Access(string operatorKey, byte result)
        {

            return new Access
            {
                Utc = TimeHelper.ToUtcInt(DateTime.Now),
                OperatorKey = operatorKey,
                Serial = Serial,
                DeviceIP = IP,
                Result = result
            };
        }

        /// <summary>
        /// Only 12-character serials are accepted. The file is written before the property changes,
        /// so a failed write leaves Serial as it was.
        /// </summary>
        public void ChangeSerial(string serial)
        {
            if (serial?.Length != 12)
                throw new InvalidOperationException("Serial is invalid.");

            string serialFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "device.serial");
            JsonConfigurationManager.Write(serial, serialFile);
            Serial = serial;
        }
    }
}
