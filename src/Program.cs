/*
 * Runs as a Windows command-line helper for a separate Integrator executable. It takes an action,
 * a name and optional parameters, either as `--action/--name/--params` options or in a
 * comma-separated fallback form, and hands them to one handler. The handlers do one of four kinds
 * of work: send a command to a running Integrator through `SimplePipesClient`; restart Integrator
 * for a given user; switch registry-based telephony and URL-protocol integrations on or off; or
 * create and remove certificates and an SSL port binding. Status lines go to stdout and a temp
 * `.out` file, errors go to stderr and a `.err` file, and a pid-named `.log` file gets the log.
 * The exit code is 0 on success and -1 on failure, and with no arguments the process acts as a
 * TAPI make-call request recipient.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Windows.Forms;
using CommandLine;
using Microsoft.Win32;
using Org.BouncyCastle.Crypto;
using SslCertBinding.Net;
using UC.Common.Extensibility.Pipes;
using UC.Common.Extensions;
using UC.Common.Logging;
using UC.Common.Platform;
using UC.Common.Windows;
using UC.Common.Windows.Extensions;
using UC.Common.Windows.Native;
using UC.Common.Windows.Utils;
using UCIO = UC.Common.IO;

namespace IntegratorHelper
{
    /// <summary>
    /// All members are static and share the logger, the output writers and the mutable `TapiName`,
    /// so one process handles exactly one action.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Used in the temp file names, as the TAPI application name, and as the marker that
        /// decides whether a URL-protocol handler may be deleted.
        /// </summary>
        private const string AppName = "IntegratorHelper";
        /// <summary>
        /// Recognised at the start of a fallback command line, and also stripped from RUN
        /// parameters in `DoRunIntegrator`.
        /// </summary>
        private const string IntegratorLaunch = "IntegratorLaunch:";
        private const string IntegratorHelper = "IntegratorHelper:";
        /// <summary>
        /// App id attached to every SSL binding created here; `IsSslEnabled` counts only bindings
        /// carrying this id.
        /// </summary>
        private const string SslAppId = "214124cd-d05b-4309-9af9-9caa44b2b74a";

        /// <summary>
        /// URL schemes that are registered, checked and removed together; `IsCallToEnabled` needs
        /// all four to point at this executable.
        /// </summary>
        private static readonly string[] Protocols = { "dial", "callto", "tel", "sip" };
        /// <summary>
        /// Expected next to this helper; its file name without extension ("Integrator") is the
        /// process name searched for.
        /// </summary>
        private static readonly string IntegratorExe = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "Integrator.exe");

        /// <summary>
        /// Sets up the platform layer and a file log target at
        /// %TEMP%\IntegratorHelper&lt;pid&gt;.log, for example IntegratorHelper4120.log for pid
        /// 4120, so that concurrent runs don't share a log.
        /// </summary>
        static Program()
        {
            Platform.Initialize(UC.Common.Windows.Platform.WindowsPlatform.Default);
            Logger.AddTarget(new FileLoggerTarget(UCIO.FileName.FromPathString(Path.Combine(Path.GetTempPath(), string.Format("{0}{1}.log", AppName, Process.GetCurrentProcess().Id)))));
        }

        /// <summary>
        /// AutoFlush writes each line to the file at once, because these writers are never closed
        /// explicitly.
        /// </summary>
        private static readonly TextWriter LogOut = new StreamWriter(Path.Combine(Path.GetTempPath(), string.Format("{0}{1}.out", AppName, Process.GetCurrentProcess().Id))) { AutoFlush = true };
        private static readonly TextWriter LogError = new StreamWriter(Path.Combine(Path.GetTempPath(), string.Format("{0}{1}.err", AppName, Process.GetCurrentProcess().Id))) { AutoFlush = true };

        private static string TapiName = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), Environment.Is64BitOperatingSystem ? "x64" : "x86", "ucTapiDriver.dll");

        /// <summary>
        /// Opens the configuration dialog of the TAPI provider with the given permanent provider
        /// id; it is called only when a "show" parameter is supplied while enabling the driver.
        /// </summary>
        [DllImport("tapi32.dll", EntryPoint = "lineConfigProvider", CharSet = CharSet.Auto)]
        private static extern int lineConfigProvider(IntPtr hwndOwner, int dwPermanentProviderID);

        /// <summary>
        /// Full path of this helper, read lazily. It is written into registry commands and compared
        /// against them, either as the full path or by file name.
        /// </summary>
        private static readonly Lazy<string> ThisExe = new Lazy<string>(() => Assembly.GetExecutingAssembly().Location);

        /// <summary>
        /// Action and name are required by the standard parser. Parameters is a free string that
        /// handlers split into key=value pairs with `ToNameValueCollection`.
        /// </summary>
        public class Options
        {
            [Option("action", Required = true, HelpText = "Action to perform")]
            public string Action { get; set; }

            [Option("name", Required = true, HelpText = "Object name")]
            public string Name { get; set; }

            [Option("params", Required = false, HelpText = "Extra parameters")]
            public string Parameters { get; set; }
        }


        /// <summary>
        /// Fallback parser for when the standard options fail. The arguments are concatenated with
        /// no separator, so `IntegratorLaunch:RUN,` and `INTEGRATOR,user=bob` become one string.
        /// That string is then split on commas: field 0 is the action, field 1 is the name, field 2
        /// is the parameters, and later fields are dropped. Any command line without a known prefix
        /// is treated as positional RUN INTEGRATOR values, so this method fails only for a prefixed
        /// line with fewer than two fields.
        /// </summary>
        private static bool ParseAlternativeCommandLineFormat(string[] args,out Options opts)
        {
            var command = string.Join("", args);
            string rest;

            var isLaunch = command.TryStripPrefix(IntegratorLaunch, out rest, StringComparison.OrdinalIgnoreCase);
            if (isLaunch)
            {
                command = rest;
            }
            var parts = command.Split(',');
            if (isLaunch)
            {
                Logger.Info("Alternative command line is IntegratorLaunch");
                if (parts.Length < 2)
                {
                    opts = null;
                    Logger.Error("IntegratorLaunch command line must have at least two parameters");
                    return false;
                }
                opts = new Options
                {
                    Action = parts[0],
                    Name = parts[1],
                    Parameters = parts.Optional(2),
                };
                return true;
            }

            // Checked against the unmodified string, since the launch branch has already returned
            // if its prefix matched.
            var isHelper = command.TryStripPrefix(IntegratorHelper, out rest, StringComparison.OrdinalIgnoreCase);
            if (isHelper)
            {
                command = rest;
            }
            parts = command.Split(',');
            if (isHelper)
            {
                Logger.Info("Alternative command line is IntegratorHelper");
                if (parts.Length < 2)
                {
                    opts = null;
                    Logger.Error("IntegratorHelper command line must have at least two parameters");
                    return false;
                }
                opts = new Options
                {
                    Action = parts[0],
                    Name = parts[1],
                    Parameters = parts.Optional(2),
                };
                return true;
            }

            // Positional fallback: "bob,123" yields user=bob and tel=123. Filling stops at the
            // first empty field, so "bob,,x" keeps only the user.
            var keys = new[] { "user", "tel", "accesscode", "apiaddress", "previoususer" };
            var nvc = new NameValueCollection();
            for (var i = 0; i < keys.Length; i++)
            {
                var value = parts.Optional(i);
                if (value.IsNullOrEmpty())
                {
                    break;
                }
                nvc[keys[i]] = value;
            }
            opts = new Options
            {
                Action = "RUN",
                Name = "INTEGRATOR",
                Parameters = nvc.ToKeyValueString("=", ";", false),
            };
            return true;
        }


        /// <summary>
        /// Administrator status is only logged. When standard parsing fails, an empty argument list
        /// means TAPI request mode and anything else goes to the fallback parser.
        /// </summary>
        static int Main(string[] args)
        {
            
            bool isAdmin = UacUtils.IsUserAdministrator();

            Logger.Info("Hello, " + (isAdmin ? "Admin" : "User") + ". Your command line is: " + Environment.CommandLine);
            return Parser.Default.ParseArguments<Options>(args)
                .MapResult(
                    MainWithOpts,
                    errors =>
                    {
                        if (!args.Any())
                        {
                            Logger.Info("No parameters, running TAPI");
                            // The TAPI path doesn't go through `MainWithOpts`, so its failures
                            // come back only as -1 without the error text being written out.
                            if (!DoRunTapi())
                            {
                                return -1;
                            }
                            return 0;
                        }

                        
                        Logger.Info("Trying alternative command line params");
                        Options altOpts;
                        if (ParseAlternativeCommandLineFormat(args,out altOpts))
                        {
                            return MainWithOpts(altOpts);
                        }
                        else
                        {
                            Logger.Error("Bad command line");
                            return -1;
                        }
                        
                    });
        }

        /// <summary>
        /// Turns any exception from an action into exit code -1, with the full exception text
        /// written to stderr and to the `.err` file so a calling installer or script can read it.
        /// </summary>
        private static int MainWithOpts(Options opts)
        {
            try
            {
                DoAction(opts);
                return 0;
            }
            catch (Exception ex)
            {
                Logger.Exception(ex);
                WriteError(ex.ToString());
                return -1;
            }
            finally
            {
                Logger.Info("Bye, bye!");
            }
        }

        /// <summary>
        /// Mirrors error text to the console and to the per-process `.err` file.
        /// </summary>
        private static void WriteError(string line)
        {
            Console.Error.WriteLine(line);
            LogError.WriteLine(line);
        }

        /// <summary>
        /// Status lines such as "SSL=True" go to both stdout and the per-process `.out` file, so
        /// callers can read the result either way.
        /// </summary>
        private static void WriteOut(string line)
        {
            Console.Out.WriteLine(line);
            LogOut.WriteLine(line);
        }

        /// <summary>
        /// The action is matched case-insensitively. The name is upper-cased later by `DoEnable`
        /// and `DoPrint`, but `DoRun` compares it exactly. Unknown actions throw, which
        /// `MainWithOpts` turns into -1.
        /// </summary>
        private static void DoAction(Options opts)
        {
            var action = opts.Action.ToUpperInvariant();
            switch (action)
            {
                case "RUN":
                    {
                        DoRun(opts.Name, opts.Parameters);
                        break;
                    }
                case "ECHO":
                    // Shows the name as the message text, with the full command line in the
                    // caption.
                    MessageBox.Show(opts.Name, "Echo: " + Environment.CommandLine);
                    break;
                case "ENABLE":
                case "DISABLE":
                    DoEnable(opts.Name, action == "ENABLE", opts.Parameters);
                    break;
                case "PRINT":
                    DoPrint(opts.Name, opts.Parameters);
                    break;
                case "SELFTEST":
                    DoSelfTest();
                    break;
                case "DIAL":
                    // For DIAL the parameters carry the number and the name tells where it came
                    // from (for example CALLTO or LYNC), so the argument order is swapped relative
                    // to the options.
                    DoDial(opts.Parameters, opts.Name);
                    break;
                case "SHOW":
                    DoShow(opts.Name);
                    break;
                case "APIADDRESS":
                    AddApiAddress(opts.Name);
                    break;
                case "RECORDSUSPEND":
                    DoRecordSuspend();
                    break;
                case "RECORDRESUME":
                    DoRecordResume();
                    break;
                default:
                    throw new NotSupportedException($"{action}={opts.Name}");
            }


        }

        /// <summary>
        /// Recording commands carry no argument and are forwarded to the running Integrator.
        /// </summary>
        private static void DoRecordResume()
        {
            SendRpcCommand(RpcCommandType.RecordResume, "");
        }

        private static void DoRecordSuspend()
        {
            SendRpcCommand(RpcCommandType.RecordSuspend, "");
        }

        /// <summary>
        /// Only the exact, case-sensitive name "INTEGRATOR" is accepted; the fallback parser always
        /// supplies it.
        /// </summary>
        private static void DoRun(string name, string parameters)
        {
            Logger.Info("Do run: " + name);
            if (name == "INTEGRATOR")
            {
                DoRunIntegrator(parameters);
            }
            else
            {
                throw new NotSupportedException(name + " is not supported");
            }
        }

        /// <summary>
        /// Makes sure exactly one Integrator in this session runs for the requested user. If a
        /// single Integrator already has a matching --user argument it is left alone. Otherwise it
        /// is killed and awaited, and a new one is started with every parameter passed as a quoted
        /// `--key=value`. More than one running instance is an error and nothing is changed.
        /// </summary>
        private static void DoRunIntegrator(string parameters)
        {
            // Parameters may arrive still carrying the launch prefix, and it would otherwise
            // become part of the first key.
            parameters = parameters.StripPrefix(IntegratorLaunch, StringComparison.OrdinalIgnoreCase);

            var nvc = parameters.ToNameValueCollection();
            var user = nvc["user"];

            if (user.IsNullOrEmpty())
            {
                throw new InvalidOperationException("User is not specified");
            }


            var integratorProcesses = GetIntegratorProcesses();


            if (integratorProcesses.Length > 1)
            {
                throw new InvalidOperationException("Multiple Integrators are running");
            }

            var integratorProcess = integratorProcesses.FirstOrDefault();

            if (integratorProcess != null)
            {
                Logger.Info($"Found the process {integratorProcess.MainModule?.FileName} (pid: {integratorProcess.Id})");
                var fullCommandLine = integratorProcess.GetCommandLine();

                Logger.Info("Command line: " + fullCommandLine);
                // Matches `--user=bob` or `"--user=bob"` with the same quoting on both sides,
                // bounded by whitespace or the ends of the line. Only the `--user=` part ignores
                // case, so `--USER=bob` matches, but `--user=Bob` and `--user=bobby` do not.
                if (Regex.IsMatch(fullCommandLine, "(^|\\s)(?<q>\"?)(?i:--user=)" + Regex.Escape(user) + "\\k<q>(\\s|$)"))
                {
                    Logger.Info("Looks like it's already running with good credentials");
                    return;
                }
                Logger.Info($"Killing the process {integratorProcess.Id}");
                integratorProcess.Kill();
                Logger.Info($"Waiting for the process {integratorProcess.Id} to exit");
                // Waiting ensures the old process has ended before the replacement is launched.
                integratorProcess.WaitForExit();

            }

            // Example: user=bob and tel=123 produce `"--user=bob" "--tel=123"`, with each pair
            // escaped before the surrounding quotes are added.
            var integratorArgs = string.Join(" ", nvc.AllKeys.Select(s => "\"--" + EscapeArgument(s + "=" + nvc[s]) + "\""));
            StartIntegrator(false, integratorArgs);

        }

        /// <summary>
        /// Escapes a value for placement inside double quotes under the usual Windows
        /// argument-splitting rules. Backslashes before a quote are doubled and the quote is
        /// escaped, so `a\"b` becomes `a\\\"b`. Trailing backslashes are doubled so that the
        /// closing quote added by the caller stays a real delimiter, so `C:\dir\` becomes
        /// `C:\dir\\`. A null value passes through as null.
        /// </summary>
        private static string EscapeArgument(string value)
        {
            if (value == null)
            {
                return null;
            }
            value = Regex.Replace(value, @"(\\*)""", @"$1$1\""");
            return Regex.Replace(value, @"(\\+)$", @"$1$1");
        }

        private static void DoShow(string name)
        {
            Logger.Info("Do show: " + name);
            // The view name is passed through unchanged for Integrator to interpret.
            SendRpcCommand(RpcCommandType.ShowView, name);
        }

        private static void AddApiAddress(string name)
        {
            Logger.Info("Add API address: " + name);
            // Registers the given address with the running Integrator over the pipe client.
            SendRpcCommand(RpcCommandType.RegisterApiAddress, name);
        }

        /// <summary>
        /// Normalises a number and asks Integrator to call it. Spaces are removed first. Then "+"
        /// is turned into %2b before URL-decoding, because decoding would otherwise turn a literal
        /// plus into a space. Example: "+44 20%2D7" becomes "+4420%2D7", then "%2b4420%2D7", then
        /// "+4420-7". From TAPI request mode the name is null, so the LYNC branch is skipped.
        /// </summary>
        private static void DoDial(string number, string name = null)
        {
            Logger.Info("Do dialing: " + number + " (name: " + name + ")");
            var unescaped = HttpUtility.UrlDecode(number.RemoveSpaces().Replace("+", @"%2b"));

            if (number != unescaped)
            {
                Logger.Info("Do dialing: " + number + " -> " + unescaped);
            }


            // Numbers from this source arrive as "<protocol:number>", and only the tel protocol is
            // forwarded.
            if (name == "LYNC")
            {
                string protocol, res;
                ParseLyncNumber(unescaped, out protocol, out res);
                if (protocol != "tel")
                {
                    throw new NotSupportedException("Protocol " + protocol + " is not yet supported");

                }
                unescaped = res;
            }


            SendRpcCommand(RpcCommandType.MakeCall, unescaped);
        }


        /// <summary>
        /// Each value maps to one `SimplePipesClient` method in `SendRpcCommand`.
        /// </summary>
        enum RpcCommandType
        {
            MakeCall,
            RegisterApiAddress,
            ShowView,
            RecordSuspend,
            RecordResume
        };

        /// <summary>
        /// Example: "&lt;tel:+15551234&gt;" gives protocol "tel" and result "+15551234". The inner
        /// text must split on ':' into exactly two parts, so an address such as
        /// "sip:user@host:5060" is rejected rather than cut short.
        /// </summary>
        private static void ParseLyncNumber(string number,out string protocol,out string result)
        {
            if (!number.IsInBrackets("<", ">"))
            {
                throw new InvalidOperationException("Invalid numer format (should be in <...>)");
            }

            string numberWithoutBrackets = "";
            // The callback is used only to capture the text between the brackets; the replaced
            // string it produces is discarded.
            number.ExtractBetweenAndReplace("<", ">", s =>
            {
                numberWithoutBrackets = s;
                return string.Empty;
            });

            if (numberWithoutBrackets.IsNullOrEmpty())
            {
                throw new InvalidOperationException("Number not found: " + number);
            }

            var split = numberWithoutBrackets.Split(':');
            if (split.Length != 2)
            {
                throw new InvalidOperationException("Number doesn't have a colon: " + number);
            }

            protocol = split[0];
            result = split[1];

        }


        /// <summary>
        /// Matches processes named after `IntegratorExe` (ignoring case) in the current Windows
        /// session only, so instances in other users' sessions are never counted or killed.
        /// </summary>
        private static Process[] GetIntegratorProcesses()
        {
            var session = Process.GetCurrentProcess().SessionId;
            var name = Path.GetFileNameWithoutExtension(IntegratorExe);

            var processes = Process.GetProcesses().Where(w => w.ProcessName.Equals(name, StringComparison.OrdinalIgnoreCase) && w.SessionId == session);
            return processes.ToArray();
        }

        private static bool IsIntegratorRunning()
        {
            return GetIntegratorProcesses().Any();
        }


        /// <summary>
        /// With `checkIsRunning` set, it returns false and starts nothing when an Integrator
        /// already runs in this session. Otherwise it always launches a new process and returns
        /// true.
        /// </summary>
        private static bool StartIntegrator(bool checkIsRunning, string arguments = null)
        {
            Logger.Info("Starting Integrator (args: " + arguments + ")");

            if (checkIsRunning && IsIntegratorRunning())
            {
                return false;
            }

            Process.Start(IntegratorExe, arguments);
            return true;
        }

        /// <summary>
        /// Connects a pipe client with `attempts` tries spaced `sleepOnFailure` milliseconds apart
        /// (5 tries, 1 s apart by default), sends one command and disposes the client. A failed
        /// connection throws out to `MainWithOpts`.
        /// </summary>
        private static void SendRpcCommand(RpcCommandType command, string args, int attempts = 5, int timeout = 3000, int sleepOnFailure = 1000)
        {
            Logger.Info($"Sending RPC command: {command}, args: {args}: {args}");
            using (var client = new SimplePipesClient())
            {
                client.IntegratorExe = IntegratorExe;
                client.ConnectRetryInterval = TimeSpan.FromMilliseconds(sleepOnFailure);
                client.ConnectionAttempts = attempts;
                client.Connect();

                switch (command)
                {
                    case RpcCommandType.MakeCall:
                        client.MakeCall(args);
                        break;
                    case RpcCommandType.RecordSuspend:
                        client.RecordSuspend(args);
                        break;
                    case RpcCommandType.RecordResume:
                        client.RecordResume(args);
                        break;
                    case RpcCommandType.ShowView:
                        client.ShowView(args);
                        break;
                    case RpcCommandType.RegisterApiAddress:
                        client.RegisterApiAdddress(args);
                        break;
                }
            }
        }

        /// <summary>
        /// Reads the signer certificate embedded in a signed file and returns its hash as a hex
        /// string. Any failure, including an unsigned file, is replaced by one
        /// `InvalidOperationException` naming the file.
        /// </summary>
        private static string GetCertificateThumbprintFromOrDie(string fileName)
        {
            try
            {
                var cert = X509Certificate.CreateFromSignedFile(fileName);
                return cert.GetCertHashString();
            }
            catch
            {
                throw new InvalidOperationException("Couldn't get a certificate from " + fileName);
            }
        }

        /// <summary>
        /// Reads all three integration states first, flips each one, then restores the saved
        /// values, printing after every step. This writes to machine-wide registry keys, so it
        /// needs administrator rights.
        /// </summary>
        static void DoSelfTest()
        {
            var tapiDriverEnabled = IsTapiEnabled();
            PrintTapiDriver();
            var tapiHandlerEnabled = IsTapiHandlerEnabled();
            PrintTapiHandler();
            var callToEnabled = IsCallToEnabled();
            PrintCallTo();

            Console.WriteLine("\tChanging values:");

            // An empty parameter string means no display name is written and no configuration
            // dialog is shown.
            EnableTapiDriver(!tapiDriverEnabled, "");
            PrintTapiDriver();

            EnableTapiHandler(!tapiHandlerEnabled);
            PrintTapiHandler();

            EnableCallTo(!callToEnabled);
            PrintCallTo();


            Console.WriteLine("\tRestoring values:");

            EnableTapiDriver(tapiDriverEnabled, "");
            PrintTapiDriver();

            EnableTapiHandler(tapiHandlerEnabled);
            PrintTapiHandler();

            EnableCallTo(callToEnabled);
            PrintCallTo();
        }

        /// <summary>
        /// Registers this process with TAPI as a make-call request recipient (request mode 1) and
        /// reads one pending request. The text read into the buffer is dialed as the number.
        /// Returns false if initialisation, registration or reading the request fails; the line
        /// application is shut down only on those failure paths.
        /// </summary>
        static bool DoRunTapi()
        {
            uint hApp;
            uint dwNumDevs;
            // The no-op callback satisfies `lineInitialize`; line events are ignored in this mode.
            Tapi32.LineEventHandlerDelegate del = Stub;
            if (Tapi32.lineInitialize(out hApp, 0, del, AppName, out dwNumDevs) != 0)
            {
                return false;
            }

            if (Tapi32.lineRegisterRequestRecipient(hApp, 0, 0x00000001, 1) == 0)
            {
                var s = new StringBuilder(1002);
                var r = Tapi32.lineGetRequest(hApp, 0x00000001, s);
                if (r == 0)
                {
                    DoDial(s.ToString());
                    return true;
                }
            }

            Tapi32.lineShutdown(hApp);
            return false;

        }
        /// <summary>
        /// Each supported name prints one status line; unknown names throw and give exit code -1.
        /// </summary>
        private static void DoPrint(string name, string parameters)
        {
            name = name.ToUpperInvariant();
            switch (name)
            {
                case "SSL":
                    PrintSsl(parameters);
                    break;
                case "TAPIDRIVER":
                    PrintTapiDriver();
                    break;
                case "TAPIHANDLER":
                    PrintTapiHandler();
                    break;
                case "CALLTO":
                    PrintCallTo();
                    break;
                default:
                    throw new NotSupportedException($"'{name}' is not supported");
            }
        }

        private static void PrintCallTo()
        {
            // Prints "CALLTO=True" or "CALLTO=False", following the default formatting of bool.
            bool b = IsCallToEnabled();
            Logger.Info($"CallTo is enabled: {b}");
            WriteOut($"CALLTO={b}");
        }

        private static void PrintTapiHandler()
        {
            var b = IsTapiHandlerEnabled();
            Logger.Info($"TAPI handler is enabled: {b}");
            WriteOut($"TAPIHANDLER={b}");
        }

        private static void PrintTapiDriver()
        {
            bool b = IsTapiEnabled();
            Logger.Info($"TAPI driver is enabled: {b}");
            WriteOut($"TAPIDRIVER={b}");
        }

        /// <summary>
        /// Enabled means the current user's TAPI handoff entry for make-call requests names this
        /// helper's file name (not its path), compared case-insensitively. A missing key or value
        /// counts as disabled.
        /// </summary>
        private static bool IsTapiHandlerEnabled()
        {
            var h = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
            var k = h.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Telephony\HandoffPriorities");
            if (k == null)
            {
                return false;
            }
            try
            {
                var val = k.GetValue("RequestMakeCall", "").ToString();
                var thisVal = Path.GetFileName(ThisExe.Value);
                return val.Equals(thisVal, StringComparison.InvariantCultureIgnoreCase);
            }
            finally
            {
                k.Close();
            }

        }

        /// <summary>
        /// Scans the machine's provider list, ProviderFileName0 through
        /// ProviderFileName(NumProviders-1), for the driver path or its short 8.3 form; for example
        /// NumProviders=3 checks indexes 0, 1 and 2. A missing key or NumProviders of 0 means
        /// disabled. The short form is skipped when `GetShortPath` returns nothing.
        /// </summary>
        private static bool IsTapiEnabled()
        {
            var h = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            var k = h.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Telephony\Providers");
            if (k == null)
            {
                return false;
            }

            try
            {
                var numProviders = Convert.ToInt32(k.GetValue("NumProviders", 0));
                var tapiFullName = TapiName;


                var tapiShortName = PathUtils.GetShortPath(tapiFullName);

                for (var i = 0; i <= numProviders - 1; i++)
                {
                    string provider = Convert.ToString(k.GetValue(("ProviderFileName" + i.ToString()), ""));
                    if (tapiFullName.Equals(provider, StringComparison.InvariantCultureIgnoreCase) ||
                        (!tapiShortName.IsNullOrEmpty() && tapiShortName.Equals(provider, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        return true;
                    }
                }
            }
            finally
            {
                k.Close();
            }
            return false;
        }

        /// <summary>
        /// All four schemes must exist and their open command must contain this helper's full path
        /// (a case-sensitive substring test). The first scheme that fails this makes the result
        /// false.
        /// </summary>
        private static bool IsCallToEnabled()
        {
            foreach (var p in Protocols)
            {
                var k = Registry.ClassesRoot.OpenSubKey(p + @"\shell\open\command", false);
                if (k == null)
                {
                    return false;
                }

                var val = Convert.ToString(k.GetValue(string.Empty, null));
                if (!val.Contains(ThisExe.Value))
                {
                    return false;
                }
            }
            return true;
        }

        private static void EnableCallTo(bool enable)
        {
            // The shell replaces %1 with the clicked URL, so the whole URL arrives as --params and
            // reaches `DoDial` with the name CALLTO.
            var exe = "\"" + ThisExe.Value + "\" --action=DIAL --name=CALLTO --params=\"%1\"";

            foreach (var p in Protocols)
            {
                if (enable)
                {
                    // Creating the command key first also creates the scheme and shell keys, so
                    // the two reopenings below find existing keys.
                    var k = Registry.ClassesRoot.CreateSubKey(p + @"\shell\open\command", true);
                    k.SetValue(string.Empty, exe);
                    k.Close();

                    var protocolKey = Registry.ClassesRoot.OpenSubKey(p, true);
                    protocolKey?.SetValue(string.Empty, "URL:" + p.ToUpper() + " Protocol");
                    // The empty "URL Protocol" value is what makes the shell treat the key as a
                    // URL scheme. The default verb is then set to open.
                    protocolKey?.SetValue("URL Protocol", string.Empty);
                    protocolKey?.Close();

                    var shellKey = Registry.ClassesRoot.OpenSubKey(p + @"\shell", true);
                    shellKey?.SetValue(string.Empty, "open");
                    shellKey?.Close();

                }
                else
                {
                    var k = Registry.ClassesRoot.OpenSubKey(p + @"\shell\open\command");
                    if (k != null)
                    {
                        try
                        {
                            var val = Convert.ToString(k.GetValue(string.Empty, null));
                            // A scheme's whole key tree is removed only when its command mentions
                            // this application's name, so handlers registered by other programs
                            // are left intact.
                            if (val.Contains(AppName, StringComparison.OrdinalIgnoreCase))
                            {
                                Registry.ClassesRoot.DeleteSubKeyTree(p, false);
                            }

                        }
                        finally
                        {
                            k.Close();
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Registers or unregisters the driver in the machine's TAPI provider list. That list is a
        /// set of numbered pairs, `ProviderFileName{i}` and `ProviderId{i}`, counted by
        /// NumProviders, with NextProviderId handing out ids. The "name" parameter is written as a
        /// display name in both directions. The "show" parameter opens the provider dialog after
        /// enabling. The list values must be stored as DWORD and string types or the casts below
        /// throw.
        /// </summary>
        private static void EnableTapiDriver(bool enable, string parameters)
        {
            var pars = parameters.ToNameValueCollection();
            var name = pars["name"];
            var show = pars["show"];

            int dwID = 0;

            var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Telephony\Providers", true);
            if (k == null)
            {
                throw new Exception("Key doesn't exist");
            }
            try
            {
                var numProv = (int)k.GetValue("NumProviders", 0);
                bool found = false;
                string tapiFullName = TapiName;
                string tapiShortName = PathUtils.GetShortPath(tapiFullName);

                for (var x = 0; x < numProv; x++)
                {
                    string provider = (string)k.GetValue($"ProviderFileName{x}", "");
                    if (provider.Equals(tapiFullName, StringComparison.InvariantCultureIgnoreCase) ||
                        (!tapiShortName.IsNullOrEmpty() && provider.Equals(tapiShortName, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        // When enabling, an existing entry is reused along with its id, so running
                        // enable twice never creates a duplicate.
                        if (enable)
                        {
                            found = true;
                            dwID = (int)k.GetValue($"ProviderId{x}", 0);
                            break;
                        }


                        // if disabling, we need to remove the entry
                        for (int j = x; j < numProv; j++)
                        {
                            // Shifts every later entry down one slot. Reading past the end falls
                            // back to "" and 0. Example: with 3 providers and ours at index 1,
                            // slot 1 receives slot 2, slot 2 receives the defaults, NumProviders
                            // becomes 2, and the index-2 values are deleted.
                            k.SetValue($"ProviderFileName{j}", k.GetValue($"ProviderFileName{j + 1}", ""), RegistryValueKind.String);
                            k.SetValue($"ProviderId{j}", k.GetValue($"ProviderId{j + 1}", 0), RegistryValueKind.DWord);
                        }
                        k.SetValue("NumProviders", numProv - 1);
                        k.DeleteValue($"ProviderFileName{numProv - 1}");
                        k.DeleteValue($"ProviderId{numProv - 1}");
                        // Only the first matching entry is removed; disabling a driver that isn't
                        // listed changes nothing in the list.
                        break;
                    }
                }

                if (enable)
                {
                    if (!found)
                    {
                        // A new entry takes the next free id and is appended at index
                        // NumProviders. The short path is preferred for the file name when one
                        // exists.
                        dwID = (int)k.GetValue("NextProviderId", 0);
                        k.SetValue("NextProviderId", dwID + 1);
                        k.SetValue("NumProviders", numProv + 1);
                        var fileName = tapiShortName.IsNullOrEmpty() ? tapiFullName : tapiShortName;
                        k.SetValue($"ProviderFileName{numProv}", fileName, RegistryValueKind.String);
                        k.SetValue($"ProviderId{numProv}", dwID, RegistryValueKind.DWord);
                    }

                    if (show != null)
                    {
                        // Uses the id of the existing entry or the one just allocated.
                        lineConfigProvider(IntPtr.Zero, dwID);
                    }

                }

                if (name != null)
                {
                    Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\UC", @"DisplayName", name);
                }
            }
            finally
            {
                k.Close();
            }

        }

        /// <summary>
        /// No-op TAPI callback; its only purpose is to give `lineInitialize` a delegate.
        /// </summary>
        static void Stub(short hDevice, short dwMessage, short dwInstance, short dwParam1, short dwParam2, short dwParam3)
        {
        }

        /// <summary>
        /// Enabling first registers with TAPI as a make-call request recipient and shuts down
        /// again, and fails if TAPI refuses either step. It then points the Dialer.exe and this
        /// helper's App Paths entries at this executable and names this helper in the current
        /// user's handoff priority, the value `IsTapiHandlerEnabled` checks. Disabling hands
        /// make-call requests back to Dialer.exe and blanks the Dialer.exe App Paths default.
        /// `Registry.SetValue` creates any missing keys.
        /// </summary>
        private static void EnableTapiHandler(bool enable)
        {
            try
            {
                if (enable)
                {
                    uint dwHandle;
                    uint numLines;

                    Tapi32.LineEventHandlerDelegate del = Stub;
                    if (Tapi32.lineInitialize(out dwHandle, 0, del, AppName, out numLines) != 0)
                    {
                        throw new Exception("There is problem (un)registering the Dialer.");
                    }

                    if (Tapi32.lineRegisterRequestRecipient(dwHandle, 0, 0x00000001, 1) != 0)
                    {
                        throw new Exception("Could not (un)register Dialer");
                    }
                    Tapi32.lineShutdown(dwHandle);


                    Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\Dialer.exe", "", ThisExe.Value);
                    Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + Path.GetFileName(ThisExe.Value), "", ThisExe.Value);
                    Registry.SetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Telephony\HandoffPriorities", "RequestMakeCall", Path.GetFileName(ThisExe.Value));

                }
                else
                {
                    Registry.SetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Telephony\HandoffPriorities", "RequestMakeCall", "Dialer.exe");
                    Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\Dialer.exe", "", "");

                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        private static void DoEnable(string name, bool enable, string parameters = null)
        {
            // The name is compared case-insensitively; parameters go only to SSL and the driver
            // actions.
            name = name.ToUpperInvariant();
            switch (name)
            {
                case "SSL":
                    EnableSsl(enable, parameters);
                    break;
                case "TAPIDRIVER": // Integrator's driver
                    EnableTapiDriver(enable, parameters);
                    break;

                case "TAPIFULLDRIVER": // new version of driver
                    // The replacement lasts for the rest of the process, so the registry entries
                    // are matched against this bare file name rather than a full path.
                    TapiName = "UcFullDriver.tsp";
                    EnableTapiDriver(enable, parameters);
                    break;
                case "TAPIHANDLER":
                    EnableTapiHandler(enable);
                    break;
                case "CALLTO":
                    EnableCallTo(enable);
                    break;
                default:
                    throw new NotSupportedException($"'{name}' is not supported");
            }


        }
        #region Ssl

        private static bool IsSslEnabled(int port)
        {
            Logger.Trace($"{nameof(port)}={port}");

            var conf = new CertificateBindingConfiguration();
            var ipEndPoint = new IPEndPoint(IPAddress.Parse("0.0.0.0"), port);
            var appId = Guid.Parse(SslAppId);

            var bindings = conf.Query(ipEndPoint);
            Logger.Debug($"Netsh query returned {bindings.Length} results");
            return bindings.Any(a => a.AppId == appId);
        }

        private static void UnbindSsl(int? port)
        {
            var suffix = port.HasValue ? $"-{port}" : string.Empty;

            var certDescriptors = new[]
            {
                new {storeName = StoreName.Root,storeLocation = StoreLocation.LocalMachine,subjectName = "IntegratorCA" + suffix},
                new {storeName = StoreName.My,storeLocation = StoreLocation.LocalMachine,subjectName = "IntegratorApi" + suffix},
            };
            foreach (var c in certDescriptors)
            {
                var certs = UC.Common.Utils.CertificateUtils.FindCertificates(c.storeName, c.storeLocation, c.subjectName);
                foreach (var cert in certs)
                {
                    UC.Common.Utils.CertificateUtils.RemoveCertificate(cert, c.storeName, c.storeLocation);
                    cert.Dispose();
                }
            }

            if (port != null)
            {
                var conf = new CertificateBindingConfiguration();
                var ipEndPoint = new IPEndPoint(IPAddress.Parse("0.0.0.0"), port.Value);
                try
                {
                    conf.Delete(ipEndPoint);
                }
                catch (Exception ex)
                {
                    Logger.Exception(ex);
                    //there may be no such binding
                }
            }
            UpdateRegistrySsl(false);
        }

        /// <summary>
        /// Keeps the flag under the 32-bit view of HKLM\SOFTWARE\UC\IntegratorHelper. The older
        /// SSLEnabled value is always removed. Enabling creates the key and sets SSLEnabledV2=1;
        /// disabling deletes that value only if the key already exists.
        /// </summary>
        private static void UpdateRegistrySsl(bool enabled)
        {
            var h = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            if (h == null)
            {
                return;
            }

            RegistryKey k = null;
            try
            {
                k = enabled ? h.CreateSubKey(@"SOFTWARE\UC\IntegratorHelper") : h.OpenSubKey(@"SOFTWARE\UC\IntegratorHelper", true);
                k?.DeleteValue("SSLEnabled", false);
                if (enabled)
                {
                    k.SetValue("SSLEnabledV2", 1, RegistryValueKind.DWord);
                }
                else
                {
                    k?.DeleteValue("SSLEnabledV2", false);
                }

            }
            finally
            {
                k?.Close();
                k?.Dispose();
                h?.Dispose();
            }
        }


        private static void BindSsl(string[] hostnames, int? port)
        {

            var suffix = port.HasValue ? $"-{port}" : string.Empty;

            AsymmetricKeyParameter privateKey;
            var rootCert = UC.Common.Utils.CertificateUtils.GenerateCaCertificate("CN=IntegratorCA" + suffix, out privateKey);

            UC.Common.Utils.CertificateUtils.AddCertificate(rootCert, StoreName.Root, StoreLocation.LocalMachine);


            var notBefore = DateTime.UtcNow;
            var notAfter = DateTime.UtcNow.AddYears(5);

            var cert = UC.Common.Utils.CertificateUtils.GenerateSelfSignedCertificate(hostnames, "CN=IntegratorApi" + suffix, "CN=IntegratorCA" + suffix, notBefore, notAfter, 2048, "SHA256WithRSA", privateKey);

            // The PFX round trip re-imports the certificate with a machine-level, persisted
            // private key. A machine-store binding needs such a key to serve TLS.
            var pfxCert = new X509Certificate2(cert.Export(X509ContentType.Pfx, string.Empty), (string)null, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);

            UC.Common.Utils.CertificateUtils.AddCertificate(pfxCert, StoreName.My, StoreLocation.LocalMachine);


            if (port != null)
            {
                var conf = new CertificateBindingConfiguration();

                var thumbPrint = pfxCert.Thumbprint;
                var appId = Guid.Parse(SslAppId);
                var ipEndPoint = new IPEndPoint(IPAddress.Parse("0.0.0.0"), port.Value);
                var binding = new CertificateBinding(thumbPrint, StoreName.My, ipEndPoint, appId);
                conf.Bind(binding);
            }

            UpdateRegistrySsl(true);

        }

        /// <summary>
        /// Always tears down both the unsuffixed and the port-specific certificates first. Enabling
        /// therefore replaces earlier material instead of adding to it, and disabling leaves none
        /// behind.
        /// </summary>
        private static void EnableSsl(bool enable, string[] hostNames, int? port)
        {
            Logger.Trace($"{nameof(enable)}={enable},{nameof(port)}={port}");

            UnbindSsl(null); //unbind all certificates generated by the application (from all ports)
            UnbindSsl(port); //unbind all certificates using netsh

            if (enable)
            {
                BindSsl(hostNames, port);
            }
        }

        /// <summary>
        /// Port comes from the "port" parameter; the printed line is "SSL=True" or "SSL=False".
        /// </summary>
        private static void PrintSsl(string parameters)
        {
            Logger.Trace($"{nameof(parameters)}={parameters}");

            var pars = parameters.ToNameValueCollection();
            var port = Convert.ToInt32(pars["port"]);

            var enabled = IsSslEnabled(port);
            Logger.Info($"Ssl for port {port} is {(enabled ? "enabled" : "disabled")}");
            WriteOut($"SSL={enabled}");

        }


        /// <summary>
        /// A missing or non-numeric port gives null, which means unsuffixed certificate names and
        /// no port binding. Host names are comma-separated with empty entries dropped, so
        /// "a.local,,b.local" gives two names. When none are given, two built-in defaults are used.
        /// </summary>
        private static void EnableSsl(bool enable, string parameters)
        {
            Logger.Trace($"{nameof(enable)}={enable},{nameof(parameters)}={parameters}");

            var pars = parameters.ToNameValueCollection(); 
            int? port = null;
            int value;
            if (int.TryParse(pars["port"], out value))
            {
                port = value;
            }
            var hostNames = pars["host"].ToSafeString().Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            if (!hostNames.Any())
            {
                hostNames = new[] { "localhost", "localhost.galnotec.net" };
            }
            EnableSsl(enable, hostNames, port);

        }



        #endregion

    }
}
