/*
 * Console front end for a device. Main starts the ClientDevice singleton and prints its model,
 * serial and UDP port, followed by the command list. It then runs each typed line through Execute
 * until an empty line or end of input, and stops the device. Execute turns a line into a record,
 * stores it in the device's matching collection and prints it as JSON.
 */
using System;
using Gartabex;

namespace SLP.Net
{
    public static class Program
    {
        private const string USAGE = "Commands: test <operatorKey> <type 1-8> | clock <operatorKey> <result> | access <operatorKey> <result> | status; an empty line stops.";

        public static void Main()
        {
            ClientDevice.Instance.Start();
            Console.WriteLine($"{ClientDevice.MODEL} {ClientDevice.Instance.Serial} listening on UDP port {AppConfig.Instance.SlpPort}");
            Console.WriteLine(USAGE);

            string line;
            // ReadLine returns null at end of input, and IsNullOrEmpty treats that like an empty
            // line.
            while (!string.IsNullOrEmpty(line = Console.ReadLine()))
                Execute(line);

            ClientDevice.Instance.Stop();
        }

        /// <summary>
        /// Runs one typed command and prints what it made; a line it can't read prints the commands.
        /// </summary>
        public static void Execute(string line)
        {
            // Runs of spaces count as one separator, so "test  k1   3" gives three arguments.
            var args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            byte value;
            object record = null;
            try
            {
                // Only two shapes are read: status alone, or three words whose last parses as a
                // byte from 0 to 255. For example, "test k1 300" fails byte.TryParse and prints
                // the usage.
                if (args.Length == 1 && args[0] == "status")
                    record = ClientDevice.Instance.DeviceStatus;
                else if (args.Length == 3 && byte.TryParse(args[2], out value))
                    record = store(args[0], args[1], value);
            }
            catch (ArgumentException e)
            {
                // An ArgumentException raised while building or storing a record prints only its
                // message.
                Console.WriteLine(e.Message);
                return;
            }
            // A null record, from an unread shape or an unknown command, prints the usage.
            Console.WriteLine(record != null ? record.ToJson() : USAGE);
        }

        private static object store(string command, string operatorKey, byte value)
        {
            var device = ClientDevice.Instance;
            switch (command)
            {
                case "test":
                    // Test types outside 1-8 give null, and so the usage, before anything is made
                    // or stored.
                    if (value < 1 || value > 8)
                        return null;
                    var test = device.RandomTest(operatorKey, value);
                    // Each record is stored in its own collection before it is returned for
                    // printing.
                    device.Tests.Add(test);
                    return test;
                case "clock":
                    var clock = device.Clock(operatorKey, value);
                    device.Clocks.Add(clock);
                    return clock;
                case "access":
                    var access = device.Access(operatorKey, value);
                    device.Accesses.Add(access);
                    return access;
            }
            return null;
        }
    }
}
