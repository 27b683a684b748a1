/*
 * Starts the process. It sets the invariant culture, configures Serilog behind a level switch,
 * reads the options file and applies its logging level, and writes the options back. It then tries
 * to load the Sinumerik Operate services assembly and, if configured, starts an internal MQTT
 * broker and waits for it. Finally it starts MachineDataService and keeps the process alive with
 * an endless delay loop. StopProgram flushes the logs and exits.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Threading.Tasks;
using valdano.Configurations.optionClasses;
using valdano.Configurations.optionClasses.Main;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace valdano
{
    public static class Program
    {
        private const string InternalClientId = "machine-data-service-internal";

        /// <summary>
        /// Static fields keep the broker and the service referenced for the lifetime of the
        /// process.
        /// </summary>
        private static MqttBroker.MqttBroker _broker;

        private static MachineDataService _machineDataService = null;

        /// <summary>
        /// Starts at Verbose, so messages logged before the options are read all pass. The
        /// configured level replaces it once the options are loaded.
        /// </summary>
        private static LoggingLevelSwitch LoggingLevelSwitch { get; set; } = new LoggingLevelSwitch(LogEventLevel.Verbose);

        public static async Task Main()
        {
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            ConfigureLogger();

            MainOptions mainOptions = OptionClient.GetOptionsFromFile();
            MqttOptions mqttOptions = mainOptions.MqttOptions;
            LoggingOptions loggingOptions = mainOptions.LoggingOptions;

            // The cast maps the numeric option straight onto Serilog's LogEventLevel (0 Verbose
            // through 5 Fatal), so 2 gives Information.
            LoggingLevelSwitch.MinimumLevel = (LogEventLevel)loggingOptions.LoggingLevel;
            Log.Information($"Logging level: {LoggingLevelSwitch.MinimumLevel}");
            OptionClient.WriteOptionsToFile(mainOptions, null);

            try
            {
                // HMI_INSTALL_DIR takes precedence. The fixed path is used only when the variable
                // is unset or empty.
                string hmiInstallDir = Environment.GetEnvironmentVariable("HMI_INSTALL_DIR");
                if (string.IsNullOrEmpty(hmiInstallDir))
                {
                    hmiInstallDir = "C:\\Program Files (x86)\\Siemens\\MotionControl";
                }

                // The DLL path is relative to the install directory. A failed load is only logged,
                // and startup continues without the assembly.
                Assembly.LoadFrom(hmiInstallDir + "\\siemens\\sinumerik\\hmi\\base\\Siemens.Sinumerik.Operate.Services.dll");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "cannot load assembly (operatenet)");
            }

            if (mqttOptions.StartInternalBroker)
            {
                _broker = new MqttBroker.MqttBroker(InternalClientId, mqttOptions);
                await _broker.StartBroker().ConfigureAwait(false);

                // Polls once a second with no timeout until the internal broker reports that it is
                // connected.
                while (!_broker.IsConnected)
                {
                    await Task.Delay(1000);
                }

                Log.Information("broker is set up");
            }

            Log.Information("starting up the machine data service");
            _machineDataService = new MachineDataService(mainOptions);
            // Logs the status text returned by Start, such as "MachineDataService started" or one
            // of the disabled/already-running messages.
            Log.Information(await _machineDataService.Start().ConfigureAwait(false));

            // Main never returns. The service works through event handlers and background clients,
            // and this loop keeps the process alive for them.
            while (true)
            {
                await Task.Delay(1000);
            }
        }

        public static void StopProgram()
        {
            // Both sinks are asynchronous, so buffered events are flushed before the process
            // exits.
            Log.CloseAndFlush();
            Environment.Exit(0);
        }

        private static void ConfigureLogger()
        {
            string serilogFileTemplate = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Properties:j} {Message:lj}{NewLine}{Exception}";

            // Each sink buffers up to 10000 events. When full, the console sink drops new events
            // (blockWhenFull false) while the file sink blocks the caller. The file rolls daily,
            // each file is capped at 104857600 bytes (100 MiB), and 10 files are kept.
            Log.Logger = new LoggerConfiguration()
                .Enrich.FromLogContext()
                .MinimumLevel.ControlledBy(LoggingLevelSwitch)
                .WriteTo.Async(
                    asyncWriteTo => asyncWriteTo.Console(
                        outputTemplate: "{Timestamp:HH:mm:ss.fff} [{Level}] ({SourceContext:l}) {Message}{NewLine}{Exception}"),
                    bufferSize: 10000,
                    blockWhenFull: false)
                .WriteTo.Async(
                    asyncWriteTo => asyncWriteTo.File(
                        "MachineDataService.log",
                        outputTemplate: serilogFileTemplate,
                        fileSizeLimitBytes: 104857600L,
                        rollingInterval: RollingInterval.Day,
                        retainedFileCountLimit: 10),
                    bufferSize: 10000,
                    blockWhenFull: true)
                .CreateLogger();
        }
    }
}
