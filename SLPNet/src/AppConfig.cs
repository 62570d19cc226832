/*
 * Holds settings loaded once from app.config.json beside the executable, and falls back to
 * defaults when reading returns null. Update writes the settings back to that file after every
 * change. ApiRoot is made to end in a slash at load and after each update, so endpoint paths can
 * be appended to it directly.
 */
using SLP.Net.Model;
using System;
using System.IO;
using Gartabex;

namespace SLP.Net
{
    public class AppConfig
    {
        private const string CFG_FILE = "app.config.json";

        /// <summary>
        /// Device is filled in when the file lacks it, so code reading Device.Data gets the default
        /// ESD limits rather than null.
        /// </summary>
        public static AppConfig Instance = new Lazy<AppConfig>(() => {
            AppConfig instance = JsonConfigurationManager.Read<AppConfig>(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, CFG_FILE),
                                                                          new AppConfig()) ?? new AppConfig();
            instance.Device = instance.Device ?? new SlpDevice();
            instance.normalizeApiRoot();
            return instance;
        }).Value;

        private void normalizeApiRoot()
        {
            if (ApiRoot != null && !ApiRoot.EndsWith("/"))
                ApiRoot += "/";
        }

        public string ApiRoot { get; set; }

        public SlpDevice Device { get; set; }

        public string TokenHeader { get; set; } = "SLP.AH";

        public int SlpPort { get; set; } = 9111;

        public int SlpTimeout { get; set; } = 2;

        //Tick in milliseconds.
        public int TickNotify { get; set; } = 1000;

        //Tick in milliseconds.
        public int TickSyncOperators { get; set; } = 5000;

        //Tick in milliseconds.
        public int TickSyncDevice { get; set; } = 5000;

        //Tick in milliseconds.
        public int TickSend { get; set; } = 1000;

        internal AppConfig() { }

        /// <summary>
        /// Changes should go through this method rather than the setters, so that the root is
        /// normalized and the file is rewritten.
        /// </summary>
        public void Update(Action<AppConfig> update)
        {
            update?.Invoke(this);
            normalizeApiRoot();
            JsonConfigurationManager.Write(this, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, CFG_FILE));
        }
    }
}
