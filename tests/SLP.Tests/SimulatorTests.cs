using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Gartabex;
using Newtonsoft.Json.Linq;
using SLP.Net;
using SlpApi;
using Xunit;

namespace SLP.Tests
{
    /// <summary>
    /// The simulator, with short ticks, synced through a SlpRoot datagram with the API stand-in
    /// started in-process on 127.0.0.1.
    /// </summary>
    public class SimulatorFixture : IDisposable
    {
        public string DataFile { get; } = Path.Combine(Path.GetTempPath(), "slp-api-" + Guid.NewGuid().ToString("N") + ".json");
        public StringWriter ApiOutput { get; } = new StringWriter();
        public string ApiRoot { get; }
        private ApiServer _api;

        public SimulatorFixture()
        {
            // Removes any of these files left in the binaries' folder by an earlier run before the
            // simulator starts.
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            foreach (var file in new[] { "operators.json", "test.json", "access.json", "clock.json" })
                File.Delete(Path.Combine(folder, file));
            // Written before ClientDevice.Instance is first touched, which happens inside
            // WriteData just below.
            File.WriteAllText(Path.Combine(folder, "app.config.json"),
                              new { TickNotify = 200, TickSyncOperators = 200, TickSyncDevice = 200, TickSend = 200 }.ToJson());

            // Operators 1 and 2, and ESD limits from 100 to 200.
            WriteData(new[] { 1, 2 }, 100);
            int port = FreePort();
            ApiRoot = $"http://127.0.0.1:{port}/";
            _api = new ApiServer(port, DataFile, "SLP.AH", ApiOutput);
            _api.Start();
            ClientDevice.Instance.Start();
            Connect();
        }

        public static int FreePort()
        {
            // Port 0 lets the system choose a free port; the number is read and the listener
            // stopped so another server can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Operator n has the key "op{n}"; the one device has the simulator's serial and ESD
        /// limits lo to 2 * lo.
        /// </summary>
        public void WriteData(int[] operators, int lo)
        {
            File.WriteAllText(DataFile, new
            {
                Operators = operators.Select(id => new { Id = id, Key = "op" + id }),
                Devices = new[]
                {
                    new { Id = 1, Serial = ClientDevice.Instance.Serial, Data = new { ESD = new { Wlo = lo, Whi = 2 * lo, Flo = lo, Fhi = 2 * lo } } }
                }
            }.ToJson());
        }

        /// <summary>
        /// A new stand-in on the same port and data, which knows none of the old tokens.
        /// </summary>
        public void RestartApi()
        {
            _api.Stop();
            _api = new ApiServer(new Uri(ApiRoot).Port, DataFile, "SLP.AH", ApiOutput);
            _api.Start();
        }

        public string Connect()
        {
            return Send($"SlpRoot|{ApiRoot}|SLP.AH");
        }

        /// <summary>
        /// Sends a datagram to the simulator's port on 127.0.0.1; null when it is not answered.
        /// </summary>
        public static string Send(string message)
        {
            using (var client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                // Receive throws SocketException when no answer comes within one second, which
                // Send turns into null.
                client.Client.ReceiveTimeout = 1000;
                byte[] data = Encoding.UTF8.GetBytes(message);
                client.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, AppConfig.Instance.SlpPort));
                try
                {
                    IPEndPoint from = null;
                    return Encoding.UTF8.GetString(client.Receive(ref from));
                }
                catch (SocketException)
                {
                    return null;
                }
            }
        }

        public static void WaitFor(Func<bool> condition)
        {
            // Up to 100 polls 100 ms apart, about ten seconds in all.
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(100);
            // Checked once more after the loop, so a condition that is still false fails the test
            // here.
            Assert.True(condition());
        }

        public static string Print(string command)
        {
            var output = Console.Out;
            var printed = new StringWriter();
            // Console output is swapped so the command's printed text can be returned; the finally
            // block restores the old writer even when the command throws.
            Console.SetOut(printed);
            try
            {
                SLP.Net.Program.Execute(command);
            }
            finally
            {
                Console.SetOut(output);
            }
            return printed.ToString().Trim();
        }

        public void Dispose()
        {
            ClientDevice.Instance.Stop();
            _api.Stop();
            File.Delete(DataFile);
        }
    }

    /// <summary>
    /// Tests in this collection share one SimulatorFixture and, being one xUnit collection, never
    /// run in parallel with each other.
    /// </summary>
    [CollectionDefinition("Simulator")]
    public class SimulatorCollection : ICollectionFixture<SimulatorFixture>
    {
    }

    [Collection("Simulator")]
    public class SimulatorTests
    {
        private SimulatorFixture _fixture;
        private ClientDevice _device = ClientDevice.Instance;

        public SimulatorTests(SimulatorFixture fixture)
        {
            _fixture = fixture;
        }

        private string[] operatorKeys()
        {
            // Sorted so comparisons do not depend on the order of the device's operator store.
            return _device.Operators.GetAll().Select(x => x.Key).OrderBy(x => x).ToArray();
        }

        [Fact]
        public void DiscoverIsAnsweredWithSerialAndModel()
        {
            // The answer to "discover" is the serial and the model joined by '|'; "hello" gets no
            // answer within Send's one-second wait.
            Assert.Equal(_device.Serial + "|SIM 3.0.1", SimulatorFixture.Send("discover"));
            Assert.Null(SimulatorFixture.Send("hello"));
        }

        [Fact]
        public void SlpRootStoresApiRootAndANewRootClearsTheDevice()
        {
            // Waits for the sync begun by the fixture's Connect, so that the clearing below can be
            // seen.
            SimulatorFixture.WaitFor(() => _device.Operators.Count() == 2 && AppConfig.Instance.Device.Id == 1);
            string deadRoot = $"http://127.0.0.1:{SimulatorFixture.FreePort()}";
            try
            {
                Assert.Equal(_device.Serial + "|SIM 3.0.1", SimulatorFixture.Send($"SlpRoot|{deadRoot}|X-Other"));
                var saved = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app.config.json")));
                // The root was sent without a trailing slash and is expected to be saved with one.
                Assert.Equal(deadRoot + "/", (string)saved["ApiRoot"]);
                Assert.Equal("X-Other", (string)saved["TokenHeader"]);
                // Switching roots is expected to clear the synced operators and reset the device
                // id to 0 at once, and the connection to drop because nothing listens at the dead
                // root.
                Assert.Equal(0, _device.Operators.Count());
                Assert.Equal(0, AppConfig.Instance.Device.Id);
                SimulatorFixture.WaitFor(() => !_device.Connected);
            }
            finally
            {
                Assert.Equal(_device.Serial + "|SIM 3.0.1", _fixture.Connect());
            }
            Assert.Equal("SLP.AH", AppConfig.Instance.TokenHeader);
            SimulatorFixture.WaitFor(() => _device.Operators.Count() == 2 && AppConfig.Instance.Device.Id == 1);
        }

        [Fact]
        public void SerialDatagramChangesTheSerial()
        {
            string serial = _device.Serial;
            string serialFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "device.serial");
            // The datagram names the old and the new serial; the answer repeats both, and the new
            // serial is expected in device.serial.
            Assert.Equal(serial + "|ABCDEF123456", SimulatorFixture.Send($"Serial|{serial}|ABCDEF123456"));
            Assert.Equal("ABCDEF123456", _device.Serial);
            Assert.Equal("ABCDEF123456", JsonConfigurationManager.Read<string>(serialFile));
            // Changing the serial back restores the value the other tests use.
            Assert.Equal("ABCDEF123456|" + serial, SimulatorFixture.Send($"Serial|ABCDEF123456|{serial}"));
            Assert.Equal(serial, _device.Serial);
        }

        [Fact]
        public void SerialDatagramWithWrongOldOrInvalidNewSerialChangesNothing()
        {
            string serial = _device.Serial;
            Assert.Null(SimulatorFixture.Send("Serial|000000000000|ABCDEF123456"));
            // A new serial "ABC" is refused without an answer, while the twelve-character serial
            // in the test above was accepted.
            Assert.Null(SimulatorFixture.Send($"Serial|{serial}|ABC"));
            Assert.Equal(serial, _device.Serial);
        }

        [Fact]
        public void RefusedCallLogsInAgainOnceAndARefusedLoginEnds()
        {
            SimulatorFixture.WaitFor(() => _device.Operators.Count() == 2);
            _fixture.RestartApi();
            Assert.Equal(2, ApiClient.Instance.GetAsync<List<SLP.Model.Operator>>("api/operators?take=0").Result.Count);

            string root = $"http://127.0.0.1:{SimulatorFixture.FreePort()}/";
            var refusing = new HttpListener();
            refusing.Prefixes.Add(root);
            refusing.Start();
            // This listener answers every request, logins included, with 401.
            Task.Run(() =>
            {
                while (refusing.IsListening)
                    try
                    {
                        var context = refusing.GetContext();
                        context.Response.StatusCode = (int)HttpStatusCode.Unauthorized;
                        context.Response.Close();
                    }
                    catch (HttpListenerException)
                    {
                    }
            });
            // The root is set directly on the config here, with no SlpRoot datagram.
            AppConfig.Instance.ApiRoot = root;
            try
            {
                // A refused login is expected to return within five seconds instead of retrying.
                Assert.True(Task.Run(() => ApiClient.Instance.DeviceLogin()).Wait(5000));
                // A call that is still refused after logging in again is expected to fail with
                // HttpRequestException, which Result wraps in AggregateException.
                var refused = Assert.Throws<AggregateException>(() => ApiClient.Instance.GetAsync<List<SLP.Model.Operator>>("api/operators?take=0").Result);
                Assert.IsType<HttpRequestException>(refused.InnerException);
            }
            finally
            {
                AppConfig.Instance.ApiRoot = _fixture.ApiRoot;
                refusing.Close();
            }
            // Lets the device take its first diff from the restarted stand-in, which lists every
            // operator as added, before another test changes its root.
            Thread.Sleep(1000);
        }

        [Fact]
        public void OperatorsAndLimitsSyncFromTheApi()
        {
            SimulatorFixture.WaitFor(() => _device.Connected);
            SimulatorFixture.WaitFor(() => operatorKeys().SequenceEqual(new[] { "op1", "op2" }) && AppConfig.Instance.Device.Data.ESD.Wlo == 100);

            _fixture.WriteData(new[] { 1, 3 }, 300);
            try
            {
                // Whi is 2 * 300.
                SimulatorFixture.WaitFor(() => AppConfig.Instance.Device.Data.ESD.Whi == 600);
                SimulatorFixture.WaitFor(() => operatorKeys().SequenceEqual(new[] { "op1", "op3" }));
            }
            finally
            {
                // Written back in finally so later tests see operators 1 and 2 and limits 100 to
                // 200 again.
                _fixture.WriteData(new[] { 1, 2 }, 100);
            }
            SimulatorFixture.WaitFor(() => operatorKeys().SequenceEqual(new[] { "op1", "op2" }) && AppConfig.Instance.Device.Data.ESD.Wlo == 100);
        }

        [Fact]
        public void RandomTestIsJudgedAgainstTheLimits()
        {
            SimulatorFixture.WaitFor(() => AppConfig.Instance.Device.Data.ESD.Wlo == 100);
            var tests = Enumerable.Range(0, 200).Select(x => _device.RandomTest("op1", 3)).ToList();
            // Readings at or below the low limit 100 give 6, at or above the high limit 200 give
            // 7, and those between give 1: 100 gives 6, 150 gives 1, 200 gives 7.
            Func<int, byte> judge = x => (byte)(x <= 100 ? 6 : x >= 200 ? 7 : 1);
            foreach (var t in tests)
            {
                var results = new[] { t.W1Result, t.W2Result, t.LResult, t.RResult };
                Assert.Equal(new[] { t.W1, t.W2, t.L, t.R }.Select(judge), results);
                // The overall result is expected to be 1 only when all four readings are in range,
                // and 4 otherwise.
                Assert.Equal(results.All(x => x == 1) ? 1 : 4, t.Result);
            }
            // 200 draws are expected to produce all three results for W1.
            Assert.Equal(new byte[] { 1, 6, 7 }, tests.Select(x => x.W1Result).Distinct().OrderBy(x => x));
            // With 2 as the second argument, W1Result is expected to be 0.
            Assert.Equal(0, _device.RandomTest("op1", 2).W1Result);
        }

        [Fact]
        public void TypedRecordsUploadToTheApi()
        {
            // Each command is expected to print one record as JSON; the third names operator op2.
            var printed = new[] { "test op1 1", "clock op1 1", "access op2 2" }.Select(SimulatorFixture.Print).ToList();
            var records = printed.Select(JObject.Parse).ToList();
            Assert.Equal("op2", (string)records[2]["OperatorKey"]);

            SimulatorFixture.WaitFor(() => _device.Tests.Count() + _device.Clocks.Count() + _device.Accesses.Count() == 0);
            string received = _fixture.ApiOutput.ToString();
            Assert.Contains(new JObject { { "tests", records[0] } }.ToJson(), received);
            Assert.Contains(new JObject { { "clocks", records[1] } }.ToJson(), received);
            Assert.Contains(new JObject { { "accesses", records[2] } }.ToJson(), received);
        }

        [Fact]
        public void TypedCommandWithMissingOrWrongArgumentStoresNothing()
        {
            // Waits for records left by earlier tests to be sent, so the count checked below
            // starts at zero.
            SimulatorFixture.WaitFor(() => _device.Tests.Count() + _device.Clocks.Count() + _device.Accesses.Count() == 0);
            // A missing number, the number 9, "x", no operator, and upload with arguments are each
            // expected to print the usage text instead of storing a record.
            foreach (var command in new[] { "test op1", "test op1 9", "clock op1 x", "access", "upload op1 1" })
                Assert.StartsWith("Commands:", SimulatorFixture.Print(command));
            Assert.Equal(0, _device.Tests.Count() + _device.Clocks.Count() + _device.Accesses.Count());
        }

        [Fact]
        public void StatusShowsClimateWithinBoundsAndCommandsCarryJson()
        {
            var status = JObject.Parse(SimulatorFixture.Print("status"));
            Assert.Equal(_device.Serial, (string)status["Serial"]);
            // Temperature is expected within -25 to 45 and humidity within 5 to 99.
            Assert.InRange((int)status["Temp"], -25, 45);
            Assert.InRange((int)status["Hum"], 5, 99);

            var message = CommandMessage.Create("status", new { Id = 1 });
            // Create is expected to carry its data object as compact JSON text.
            Assert.Equal("{\"Id\":1}", message.Data);
        }
    }
}
