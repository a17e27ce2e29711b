/*
 * Parses the mode and options, makes the data folder and builds the shared file-backed settings,
 * secure storage and app configuration before choosing a mode. Client and lite run an App with a
 * UI listener, headless runs a HeadlessApp, and service also serves a configurator port backed by
 * FileConfiguratorManager. After a mode returns, Environment.Exit ends the process; an unknown
 * mode or missing arguments return exit code 2.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Service;
using Shared.Debug;
using Shared.FIDO2;
using Shared.Proxy;

namespace Launcher
{
    /// <summary>
    /// The start: the first argument picks the mode, the rest are --name value options.
    ///   client   --data DIR --ui-port N --tun-port N [--controller URL] [--log LEVEL]
    ///   lite     --data DIR --ui-port N [--proxy-port N] [--pac-port N] [--controller URL] [--log LEVEL]
    ///   service  --data DIR --service-port N --tun-port N [--controller URL] [--log LEVEL]
    ///   headless --data DIR --tun-port N [--controller URL] [--log LEVEL]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: client <client|lite|service|headless> --data DIR [--ui-port N] [--service-port N] [--tun-port N] [--controller URL] [--log LEVEL]");
                return 2;
            }

            // Every mode, even an unknown one, goes through option parsing, log level, folder
            // creation and settings before the switch.
            var options = ParseOptions(args);
            if (options.TryGetValue("log", out var level))
            {
                // Names match case-insensitively; an unknown level makes Enum.Parse throw and
                // stops the start.
                Log.Level = Enum.Parse<LogLevel>(level, true);
            }

            // With no --data, "data" is resolved against the current working directory.
            var dataFolder = Path.GetFullPath(options.GetValueOrDefault("data", "data"));
            Directory.CreateDirectory(dataFolder);
            var settings = new FileSettingsManager(dataFolder);
            // A command-line controller is written to settings.json, so it stays in effect on
            // later starts without the option.
            if (options.TryGetValue("controller", out var controller))
            {
                settings.ControllerUrl = new Uri(controller);
            }

            var appConfig = new AppConfiguration(settings, new FileSecureStorage(dataFolder))
            {
                SystemInformationProvider = new LocalSystemInformationProvider(settings),
                DeviceScriptHandler = new ScriptDeviceScriptHandler(settings.ScriptsPath),
                FIDO2Communication = new FIDO2OverUSBCommunication()
            };
            // One factory serves the full, service and headless modes; lite uses a proxy device
            // instead.
            var pipeFactory = new TcpTextCommunicationFactory(int.Parse(options.GetValueOrDefault("tun-port", "29100")));

            switch (args[0])
            {
                case "client":
                {
                    var actionCenter = new ActionCenter(ClientType.Full);
                    var versionUpdateLogic = new InstallerVersionUpdateLogic(settings, actionCenter);
                    var logicFactory = new LogicFactory(appConfig, pipeFactory, actionCenter, versionUpdateLogic, ClientType.Full);
                    var listenerFactory = new LocalServiceListenerFactory(int.Parse(options.GetValueOrDefault("ui-port", "29200")),
                        App.DefaultQuitOnConnectionLost, actionCenter);
                    using (var app = new App(logicFactory, listenerFactory))
                    {
                        app.RunUntilExit();
                    }
                    break;
                }
                case "service":
                case "headless":
                {
                    // No user answers prompts: the sign-in runs on its own, as a service does.
                    settings.IsService = true;
                    var actionCenter = new ActionCenter(ClientType.Headless);
                    var logicFactory = new LogicFactory(appConfig, pipeFactory, actionCenter, new NullVersionUpdateLogic(), ClientType.Headless);
                    // Headless shares the service set-up but leaves before the configurator
                    // listener is created.
                    if (args[0] == "headless")
                    {
                        using (var app = new HeadlessClientApp(logicFactory))
                        {
                            app.RunUntilExit();
                        }
                        break;
                    }
                    var configuratorFactory = new TcpServiceServerCommunicationFactory(int.Parse(options.GetValueOrDefault("service-port", "29300")));
                    // The configurator manager shares the secure storage of the app configuration,
                    // so credentials and CA certificates it stores are the ones the sign-in reads.
                    using (var app = new ServiceApp(actionCenter, configuratorFactory, new FileConfiguratorManager(dataFolder, appConfig.SecureStorage), logicFactory))
                    {
                        app.StartService(blocking: true);
                    }
                    break;
                }
                case "lite":
                {
                    // The sites run in this process: the proxy device is the tunnel driver.
                    var actionCenter = new ActionCenter(ClientType.Lite);
                    // Proxy and PAC ports default when their options are absent; ushort.Parse
                    // throws for values above 65535.
                    using (var tunDevice = new ProxyTunDevice(null, "localhost", ushort.Parse(options.GetValueOrDefault("proxy-port", "3128")),
                               ushort.Parse(options.GetValueOrDefault("pac-port", "3198"))))
                    using (var app = new App(LogicFactory.Proxy(appConfig, tunDevice, actionCenter, new LinkOnlyVersionUpdateLogic(actionCenter)),
                               new LocalServiceListenerFactory(int.Parse(options.GetValueOrDefault("ui-port", "29200")), App.DefaultQuitOnConnectionLost, actionCenter)))
                    {
                        app.RunUntilExit();
                    }
                    break;
                }
                default:
                    // Returns before Environment.Exit, after settings may already have been
                    // written.
                    Console.Error.WriteLine($"Unknown mode '{args[0]}'.");
                    return 2;
            }

            // Threads that are still waiting on sockets must not keep the process alive.
            Environment.Exit(0);
            return 0;
        }

        private static Dictionary<string, string> ParseOptions(string[] args)
        {
            var options = new Dictionary<string, string>();
            // Options are read in pairs from index 1; for example "client --data d --log" gives
            // data=d, and the trailing "--log" without a value is dropped.
            for (var i = 1; i + 1 < args.Length; i += 2)
            {
                // TrimStart removes any number of leading dashes, so "-data" and "--data" give the
                // same key; a repeated option keeps its last value.
                options[args[i].TrimStart('-')] = args[i + 1];
            }
            return options;
        }
    }
}
