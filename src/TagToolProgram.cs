#define CODE_ANALYSIS
#pragma warning disable SA1200 // using directive should appear within namespace
using System;
using System.Collections.Generic;
using System.Linq;
using NationalInstruments.Skyline.MessageBus;
using MB=NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagCurrentValueMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagIngestionMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagInfoMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Console = System.Console;
#pragma warning restore SA1200 // using directive should appear within namespace

namespace NationalInstruments.Skyline.TagTool
{
    /// <summary>
    /// sample program to interact with tag management and metadata
    /// </summary>
    public class TagToolProgram : IDisposable
    {
        [SuppressMessage("StyleCop.CSharp.MaintainabilityRules", "SA1400:Access modifier should be declared", Justification = "Suppressed to enable code analysis ruleset.  Evaluate and potentially fix.")]
        const string Name = "TagTool";

        bool _verbose;
        string _command;
        List<string> _commandArgs;

        MB.AmqpConfiguration _amqpConfiguration;
        MB.MessageService _service;
        bool _disposed;

        bool _interactive = true;

        private void PrintUsage()
        {
            Console.WriteLine("Usage:");
            Console.WriteLine("  {0}", Create(true));
            Console.WriteLine("  {0}", UpdateValues(true));
            Console.WriteLine("  {0}", List(true));
            Console.WriteLine("  {0}", QueryCurrentValues(true));
            Console.WriteLine("  {0}", QueryTimeSeries(true));
            Console.WriteLine("  {0}", DeleteAll(true));
            Console.WriteLine("  {0}", ResetAggregates(true));
            Console.WriteLine("Data types: {0} (or d,i,s,b,u64,dt)",
                string.Join(" ", from n in Enum.GetNames(typeof(DataType)) where n != "None" select n));
            Console.WriteLine("Retention types: {0}",
                string.Join(" ", Enum.GetNames(typeof(RetentionType))));

            if (_interactive == false)
            {
                Environment.Exit(1);
            }
        }

        private void ParseArguments(string[] args)
        {
            _command = null;
            _commandArgs = new List<string>(args.Length);
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "-v")
                {
                    _verbose = true;
                }
                else if (args[i].StartsWith("-id=", StringComparison.Ordinal))
                {
                    var configId = args[i].Substring("-id=".Length);
                    _amqpConfiguration = MB.AmqpConfigurationManager.GetConfiguration(configId, true);
                }
                else if (_command == null)
                {
                    // We are not interactive 
                    // Interactive if no other command is passed in
                    _interactive = false;
                    _command = args[i];
                }
                else
                {
                    _commandArgs.Add(args[i]);
                }
            }

            if (_command == null)
            {
                PrintUsage();
            }
        }

        [SuppressMessage("StyleCop.CSharp.MaintainabilityRules", "SA1400:Access modifier should be declared", Justification = "Suppressed to enable code analysis ruleset.  Evaluate and potentially fix.")]
        private void Run()
        {
            if (_amqpConfiguration == null)
            {
                using (_service = new MB.MessageService(Name))
                {
                    RunInternal();
                }
            }
            else
            {
                using (var connectionManager = new MB.AmqpConnectionManager(_amqpConfiguration))
                {
                    using (_service = new MB.MessageService(new MB.MessageServiceBuilder(Name) { ConnectionManager = connectionManager }))
                    {
                        RunInternal();
                    }
                }
            }
        }

        [SuppressMessage("StyleCop.CSharp.MaintainabilityRules", "SA1400:Access modifier should be declared", Justification = "Suppressed to enable code analysis ruleset.  Evaluate and potentially fix.")]
        private void RunInternal()
        {
            if (_interactive)
            {
                while (true)
                {
                    string line = Console.ReadLine();
                    if (line == null)
                    {
                        break;
                    }

                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        ParseArguments(line.Split(" "));
                        _interactive = true;
                        if (_command != null)
                        {
                            RunCommand();
                        }
                    }
                }
            }
            else
            {
                RunCommand();
            }
        }

        [SuppressMessage("Globalization", "CA1304:Specify CultureInfo", Justification = "Suppressed to enable code analysis ruleset.  Evaluate and potentially fix.")]
        private void RunCommand()
        {
            switch (_command.ToLower())
            {
                case "c":
                case "create":
                    Create();
                    break;
                case "l":
                case "list":
                    List();
                    break;
                case "deleteall":
                    DeleteAll();
                    break;
                case "u":
                case "updatevalue":
                    UpdateValues();
                    break;
                case "q":
                case "cv":
                case "query":
                    QueryCurrentValues();
                    break;
                case "h":
                case "history":
                    QueryTimeSeries();
                    break;
                case "reset":
                    ResetAggregates();
                    break;
                case "quit":
                case "exit":
                    Environment.Exit(0);
                    break;
                default:
                    Console.WriteLine("Unknown command: {0}", _command);
                    PrintUsage();
                    break;
            }
        }

        public static void Main(string[] args)
        {
            SystemControl.Initialize();

            using (TagToolProgram tagTool = new TagToolProgram())
            {
                tagTool.ParseArguments(args);
                tagTool.Run();
            }

            SystemControl.Shutdown();
        }

        private static GenericMessage CheckError(GenericMessage response)
        {
            CheckErrorInternal(response);
            return response;
        }

        private static GenericResponse CheckError(GenericResponse response)
        {
            CheckErrorInternal(response);
            return response;
        }

        private static void CheckErrorInternal(Interfaces.IHasError generic)
        {
            if (generic == null)
            {
                Console.WriteLine("Timed out contacting TagService");
                Environment.Exit(1);
            }

            if (generic.HasError)
            {
                Console.WriteLine("Error: {0}", generic.Error);
                Environment.Exit(1);
            }
        }

        private string Create(bool onlyUsage = false)
        {
            if (onlyUsage)
            {
                return "c [-p:<key>=<value>[,<key>=<value>] [-k:<key>[,<key>] [-a] [-r:<retType>] <path> <type>";
            }

            string path = null;
            DataType? type = null;
            Dictionary<string, string> properties = null;
            List<string> keywords = null;
            RetentionType retention = default(RetentionType);
            bool collectAggregates = false;
            foreach (var arg in _commandArgs)
            {
                if (arg.StartsWith("-p:", StringComparison.Ordinal))
                {
                    properties = new Dictionary<string, string>();
                    foreach (var pair in arg.Substring("-p:".Length).Split(","))
                    {
                        var parts = pair.Split("=");
                        if (parts.Length != 2)
                        {
                            Console.WriteLine("Badly formed key/value pair in property list: {0}", pair);
                            return null;
                        }
                        properties.Add(parts[0], parts[1]);
                    }
                }
                else if (arg.StartsWith("-k:", StringComparison.Ordinal))
                {
                    keywords = arg.Substring("-k:".Length).Split(",").ToList();
                }
                else if (arg == "-a")
                {
                    collectAggregates = true;
                }
                else if (arg.StartsWith("-r:", StringComparison.Ordinal))
                {
                    string str = arg.Substring("-r:".Length);
                    if (Enum.TryParse<RetentionType>(str, true, out retention) == false)
                    {
                        Console.WriteLine("Unknown retention type: {0}", str);
                        return null;
                    }
                }
                else if (path == null)
                {
                    path = arg;
                }
                else if (type == null)
                {
                    type = ParseDataType(arg);
                    if (type == null)
                    {
                        Console.WriteLine("Unknown type: {0}", arg);
                    }
                }
            }

            if (path == null)
            {
                Console.WriteLine("Must specify a path");
                PrintUsage();
                return null;
            }

            if (type == null)
            {
                Console.WriteLine("Must specify a type");
                PrintUsage();
                return null;
            }

            properties = properties ?? new Dictionary<string, string>();
            properties.TryAdd("nitagRetention", retention.ToString());
            Tag tag = new Tag()
            {
                Path = path,
                Type = type.Value,
                Keywords = keywords,
                Properties = properties,
                CollectAggregates = collectAggregates,
                Workspace = null
            };

            var createTagMessage = new TagInfoCreateTagRoutedMessage(tag);
            CheckError(_service.PublishSynchronousMessage(createTagMessage));

            return null;
        }

        [SuppressMessage("Globalization", "CA1304:Specify CultureInfo", Justification = "Suppressed to enable code analysis ruleset.  Evaluate and potentially fix.")]
        private static DataType? ParseDataType(string type)
        {
            switch (type.ToLower())
            {
                case "d":
                case "double":
                    return DataType.Double;
                case "i":
                case "int":
                    return DataType.Int;
                case "s":
                case "string":
                    return DataType.String;
                case "b":
                case "boolean":
                    return DataType.Boolean;
                case "ul":
                case "uint64":
                case "u64":
                    return DataType.UInt64;
                case "dt":
                case "datetime":
                    return DataType.DateTime;
            }

            return null;
        }

        [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset.  Evaluate and potentially fix.")]
        private string UpdateValues(bool onlyUsage = false)
        {
            if (onlyUsage)
            {
                return "u <path> <type> [values]";
            }

            string path = null;
            DataType? type = null;
            List<string> valueStrs = null;
            foreach (var arg in _commandArgs)
            {
                if (path == null)
                {
                    path = arg;
                }
                else if (type == null)
                {
                    type = ParseDataType(arg);
                    if (type == null)
                    {
                        Console.WriteLine("Unknown type: {0}", arg);
                    }
                }
                else
                {
                    valueStrs = valueStrs ?? new List<string>();
                    valueStrs.Add(arg);
                }
            }

            if (path == null)
            {
                Console.WriteLine("Must specify a path");
                PrintUsage();
                return null;
            }

            if (type == null)
            {
                Console.WriteLine("Must specify a type");
                PrintUsage();
                return null;
            }

            if (valueStrs == null)
            {
                Console.WriteLine("Must specify a value");
                PrintUsage();
                return null;
            }

            List<TimestampedValue> values = new List<TimestampedValue>();
            foreach (var str in valueStrs)
            {
                values.Add(new TimestampedValue { Timestamp = DateTime.UtcNow, Value = new TypedValue { Type = type.Value, Value = str } });
            }

            // verify values
            double dval;
            int ival;
            bool bval;
            ulong uval;
            DateTime dtval;
            var invariantCulture = CultureInfo.InvariantCulture;
            foreach (var value in values)
            {
                switch (value.Value.Type)
                {
                    case DataType.Double:
                        if (!double.TryParse(value.Value.Value, NumberStyles.Float | NumberStyles.AllowThousands,
                            invariantCulture, out dval))
                        {
                            Console.WriteLine("Not a valid double: " + value.Value.Value);
                            return null;
                        }
                        break;
                    case DataType.Int:
                        if (!int.TryParse(value.Value.Value, NumberStyles.Integer, invariantCulture, out ival))
                        {
                            Console.WriteLine("Not a valid int: " + value.Value.Value);
                            return null;
                        }
                        break;
                    case DataType.Boolean:
                        if (!bool.TryParse(value.Value.Value, out bval))
                        {
                            Console.WriteLine("Not a valid bool: " + value.Value.Value);
                            return null;
                        }
                        value.Value.Value = bval.ToString();
                        break;
                    case DataType.UInt64:
                        if (!ulong.TryParse(value.Value.Value, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite, invariantCulture, out uval))
                        {
                            Console.WriteLine("Not a valid ulong: " + value.Value.Value);
                            return null;
                        }
                        break;
                    case DataType.DateTime:
                        if (!DateTime.TryParse(value.Value.Value, CultureInfo.CurrentCulture, DateTimeStyles.RoundtripKind, out dtval))
                        {
                            Console.WriteLine("Not a valid DateTime: " + value.Value.Value);
                            return null;
                        }
                        value.Value.Value = dtval.ToString("O", invariantCulture);
                        break;
                    case DataType.String:
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(value.Value.Type.ToString());
                }
            }

            List<TimestampedValue> updatedValues = values.Select(u => new TimestampedValue { Timestamp = u.Timestamp, Value = new TypedValue { Type = u.Value.Type, Value = u.Value.Value } }).ToList();
            var update = new TagUpdateValuesRoutedMessage(new List<Update>() { new Update() { Path = path, Workspace = null, Updates = updatedValues } });
            CheckError(_service.PublishSynchronousMessage(update));

            return null;
        }

        private string List(bool onlyUsage = false)
        {
            if (onlyUsage)
            {
                return "l [-p:<key>=<value>[,<key>=<value>] [-k:<key>[,<key>] [-s:#] [-t:#] [searchPaths]";
            }

            List<string> paths = new List<string>();
            Dictionary<string, string> properties = null;
            List<string> keywords = null;
            int skip = 0;
            int take = 0;

            foreach (var arg in _commandArgs)
            {
                if (arg.StartsWith("-p:", StringComparison.Ordinal))
                {
                    properties = new Dictionary<string, string>();
                    foreach (var pair in arg.Substring("-p:".Length).Split(","))
                    {
                        var parts = pair.Split("=");
                        if (parts.Length != 2)
                        {
                            Console.WriteLine("Badly formed key/value pair in property list: {0}", pair);
                            return null;
                        }
                        properties.Add(parts[0], parts[1]);
                    }
                }
                else if (arg.StartsWith("-k:", StringComparison.Ordinal))
                {
                    keywords = arg.Substring("-k:".Length).Split(",").ToList();
                }
                else if (arg.StartsWith("-s:", StringComparison.Ordinal))
                {
                    if (int.TryParse(arg.Substring("-s:".Length), out skip) == false)
                    {
                        Console.WriteLine("Couldn't part skip count: {0}", arg);
                    }
                }
                else if (arg.StartsWith("-t:", StringComparison.Ordinal))
                {
                    if (int.TryParse(arg.Substring("-t:".Length), out take) == false)
                    {
                        Console.WriteLine("Couldn't part take count: {0}", arg);
                    }
                }
                else
                {
                    paths.Add(arg);
                }
            }

            if (paths.Any() == false)
            {
                paths.Add("*");
            }

            var listReq = new TagInfoQueryTagsRequest(paths, properties, keywords, skip, take, false, null);

            var listResp = CheckError(_service.PublishSynchronousMessage(listReq)).ToTagInfoQueryTagsResponse();
            Console.WriteLine("Found {0} matching tags", listResp.TotalCount);
            foreach (var tag in from t in listResp.Tags where t != null select t)
            {
                Console.Write("{0,-6} {1}", tag.Type, tag.Path);
                if (_verbose)
                {
                    Console.Write(" a:{0}", tag.CollectAggregates);
                    if (tag.Keywords != null && tag.Keywords.Any())
                    {
                        Console.Write(" k:{0}", string.Join(",", tag.Keywords));
                    }

                    if (tag.Properties != null && tag.Properties.Any())
                    {
                        Console.Write(" p:{0}", string.Join(",", from p in tag.Properties select (p.Key + "=" + p.Value)));
                    }
                }

                Console.WriteLine();
            }

            return null;
        }

        [SuppressMessage("NationalInstruments", "NI1017:ChainOfMethodsWithLambdas", Justification = "Suppressed to enable code analysis ruleset.  Evaluate and potentially fix.")]
        private string QueryCurrentValues(bool onlyUsage = false)
        {
            if (onlyUsage)
            {
                return "q [-p:<key>=<value>[,<key>=<value>] [-k:<key>[,<key>] [-s:#] [-t:#] [searchPaths]";
            }

            List<string> paths = new List<string>();
            Dictionary<string, string> properties = null;
            List<string> keywords = null;
            int skip = 0;
            int take = 0;

            foreach (var arg in _commandArgs)
            {
                if (arg.StartsWith("-p:", StringComparison.Ordinal))
                {
                    properties = new Dictionary<string, string>();
                    foreach (var pair in arg.Substring("-p:".Length).Split(","))
                    {
                        var parts = pair.Split("=");
                        if (parts.Length != 2)
                        {
                            Console.WriteLine("Badly formed key/value pair in property list: {0}", pair);
                            return null;
                        }
                        properties.Add(parts[0], parts[1]);
                    }
                }
                else if (arg.StartsWith("-k:", StringComparison.Ordinal))
                {
                    keywords = arg.Substring("-k:".Length).Split(",").ToList();
                }
                else if (arg.StartsWith("-s:", StringComparison.Ordinal))
                {
                    if (int.TryParse(arg.Substring("-s:".Length), out skip) == false)
                    {
                        Console.WriteLine("Couldn't part skip count: {0}", arg);
                    }
                }
                else if (arg.StartsWith("-t:", StringComparison.Ordinal))
                {
                    if (int.TryParse(arg.Substring("-t:".Length), out take) == false)
                    {
                        Console.WriteLine("Couldn't part take count: {0}", arg);
                    }
                }
                else
                {
                    paths.Add(arg);
                }
            }

            if (properties == null && keywords == null && paths.Any() == false)
            {
                paths.Add("*");
            }

            if (properties != null || keywords != null || paths.Any(s => s.Contains("*")))
            {
                TagInfoQueryTagsRequest listReq = new TagInfoQueryTagsRequest(paths, properties, keywords, skip, take, false, null);

                var listResp = CheckError(_service.PublishSynchronousMessage(listReq)).ToTagInfoQueryTagsResponse();
                paths = (from t in listResp.Tags where t != null orderby t.Path select t.Path).ToList();
            }

            var request = new TagCvQueryCurrentValuesByPathRequest(paths, true, null);
            var response = CheckError(_service.PublishSynchronousMessage(request)).ToTagCvQueryCurrentValuesByPathResponse();
            foreach (var cv in response.Values)
            {
                if (cv.Current != null)
                {
                    PrintValue(cv.Path, cv.Current);
                }

                if (cv.Aggregates != null)
                {
                    if (double.IsNaN(cv.Aggregates.Avg) == false)
                    {
                        Console.Write(" Avg:{0}", cv.Aggregates.Avg.ToString(CultureInfo.InvariantCulture));
                    }

                    if (string.IsNullOrEmpty(cv.Aggregates.Min) == false)
                    {
                        Console.Write(" Min:{0}", cv.Aggregates.Min.ToString(CultureInfo.InvariantCulture));
                    }

                    if (string.IsNullOrEmpty(cv.Aggregates.Max) == false)
                    {
                        Console.Write(" Max:{0}", cv.Aggregates.Max.ToString(CultureInfo.InvariantCulture));
                    }

                    Console.Write(" Count:{0}", cv.Aggregates.Count.ToString(CultureInfo.InvariantCulture));
                }

                Console.WriteLine();
            }

            return null;
        }

        private string QueryTimeSeries(bool onlyUsage = false)
        {
            if (onlyUsage)
            {
                return "h [-s:#] [-t:#] [paths]";
            }

            int skip;
            int take;
            List<string> paths = ParsePaths(out skip, out take);

            var request = new TagCvQueryTimeSeriesRequest(paths, skip, take, null);
            var response = CheckError(_service.PublishSynchronousMessage(request)).ToTagCvQueryTimeSeriesResponse();
            foreach (var value in response.Values)
            {
                PrintValue(value.Path, value.Value);
                Console.WriteLine();
            }

            return null;
        }

        private static void PrintValue(string path, TimestampedValue current)
        {
            Console.Write("{0} {1}", current.Timestamp.ToLocalTime(), path);
            string value = current.Value.Value;
            DateTime time;
            if (current.Value.Type == DataType.DateTime && DateTime.TryParse(current.Value.Value, CultureInfo.CurrentCulture, DateTimeStyles.RoundtripKind, out time))
            {
                time = time.ToLocalTime();
                value = time.ToString(CultureInfo.CurrentCulture);
            }

            Console.Write(" {0}", value);
        }

        private string DeleteAll(bool onlyUsage = false)
        {
            if (onlyUsage)
            {
                return "deleteall";
            }

            Console.WriteLine("ARE YOU REALLY SURE? Enter 'y' to proceed, anything else will exit");
            string answer = Console.ReadLine();
            if (answer == null || answer.Trim() != "y")
            {
                Console.WriteLine("Aborting");
                return null;
            }

            var deleteTags = new TagInfoDeleteTagsRoutedMessage(new List<string>() {"***"}, null);
            CheckError(_service.PublishSynchronousMessage(deleteTags));
            Console.WriteLine("All tags deleted");

            return null;
        }

        [SuppressMessage("NationalInstruments", "NI1017:ChainOfMethodsWithLambdas", Justification = "Suppressed to enable code analysis ruleset.  Evaluate and potentially fix.")]
        private string ResetAggregates(bool onlyUsage = false)
        {
            if (onlyUsage)
            {
                return "reset [-s:#] [-t:#] [searchPaths]";
            }

            int skip;
            int take;
            List<string> paths = ParsePaths(out skip, out take);

            var listReq = new TagInfoQueryTagsRequest(paths, null, null, skip, take, false, null);

            var listResp = CheckError(_service.PublishSynchronousMessage(listReq)).ToTagInfoQueryTagsResponse();
            Console.WriteLine("Found {0} matching tags", listResp.TotalCount);

            var pathsWithAggregates = (from t in listResp.Tags where t != null && t.CollectAggregates select t.Path).ToList();
            var resetMessage = new TagCvResetAggregatesRoutedMessage(pathsWithAggregates, null);
            CheckError(_service.PublishSynchronousMessage(resetMessage));
            return null;
        }

        /// <summary>
        /// the paths (* when none are given) and the skip and take counts of the command's arguments
        /// </summary>
        private List<string> ParsePaths(out int skip, out int take)
        {
            List<string> paths = new List<string>();
            skip = 0;
            take = 0;

            foreach (var arg in _commandArgs)
            {
                if (arg.StartsWith("-s:", StringComparison.Ordinal))
                {
                    if (int.TryParse(arg.Substring("-s:".Length), out skip) == false)
                    {
                        Console.WriteLine("Couldn't part skip count: {0}", arg);
                    }
                }
                else if (arg.StartsWith("-t:", StringComparison.Ordinal))
                {
                    if (int.TryParse(arg.Substring("-t:".Length), out take) == false)
                    {
                        Console.WriteLine("Couldn't part take count: {0}", arg);
                    }
                }
                else
                {
                    paths.Add(arg);
                }
            }

            if (paths.Any() == false)
            {
                paths.Add("*");
            }

            return paths;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_disposed == false)
                {
                    _service?.Dispose();
                    _disposed = true;
                }
            }
        }
    }
}
