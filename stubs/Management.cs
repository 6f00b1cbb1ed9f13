// Stand-in for System.Management and the WMI service, which run only on Windows: answers from the
// MOF files under WMI_REPOSITORY, where \\SERVER\root\cimv2 is SERVER/root/cimv2.mof (server "."
// when no \\SERVER\ is in front) and SERVER/accounts has a line "DOMAIN\user password" or
// "user password" an account.
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Properties = System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>;
using Property = System.Collections.Generic.KeyValuePair<string, string>;

namespace System.Management
{
    public enum ImpersonationLevel { Impersonate = 3 }

    public enum TextFormat { Mof }

    public enum ManagementStatus
    {
        InvalidNamespace = unchecked((int)0x8004100E),
        InvalidClass = unchecked((int)0x80041010),
        InvalidQuery = unchecked((int)0x80041017)
    }

    public class ConnectionOptions
    {
        public bool EnablePrivileges { get; set; }
        public ImpersonationLevel Impersonation { get; set; }
        public string Authority { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }

    public class ManagementException : Exception
    {
        internal ManagementException(ManagementStatus errorCode, string message, string operation, string parameterInfo)
            : base(message)
        {
            ErrorCode = errorCode;
            ErrorInformation = new ManagementBaseObject("__ExtendedStatus", new Properties
            {
                new Property("Operation", "\"" + operation + "\""),
                new Property("ParameterInfo", "\"" + parameterInfo + "\"")
            });
        }

        public ManagementStatus ErrorCode { get; }
        public ManagementBaseObject ErrorInformation { get; }
    }

    public class ManagementBaseObject
    {
        internal readonly string ClassName;
        // Property names with their values as MOF writes them: strings in double quotes.
        internal readonly Properties Properties;

        internal ManagementBaseObject(string className, Properties properties)
        {
            ClassName = className;
            Properties = properties;
        }

        public string GetText(TextFormat format)
        {
            return "instance of " + ClassName + "\n{\n"
                + string.Concat(Properties.Select(property => "\t" + property.Key + " = " + property.Value + ";\n")) + "};\n";
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(string className, Properties properties)
            : base(className, properties) { }
    }

    public class ManagementScope
    {
        private readonly string path;
        private readonly ConnectionOptions options;

        public ManagementScope(string path, ConnectionOptions options)
        {
            this.path = path;
            this.options = options;
        }

        // The namespace's MOF file, once Connect has checked the server, the account and the namespace.
        internal string File { get; private set; }

        public void Connect()
        {
            string[] parts = path.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            bool remote = path.StartsWith(@"\\");
            string server = Path.Combine(Environment.GetEnvironmentVariable("WMI_REPOSITORY"), remote ? parts[0] : ".");
            if (!Directory.Exists(server))
            {
                throw new COMException("The RPC server is unavailable.", unchecked((int)0x800706BA));
            }
            if (options.Username != null && !HasAccount(Path.Combine(server, "accounts")))
            {
                throw new UnauthorizedAccessException("Access is denied.");
            }
            string file = Path.Combine(new[] { server }.Concat(parts.Skip(remote ? 1 : 0)).ToArray()) + ".mof";
            if (!IO.File.Exists(file))
            {
                throw new ManagementException(ManagementStatus.InvalidNamespace, "Invalid namespace", "Connect", path);
            }
            File = file;
        }

        private bool HasAccount(string accounts)
        {
            string domain = Regex.Replace(options.Authority ?? "", "^ntlmdomain:", "", RegexOptions.IgnoreCase);
            return IO.File.Exists(accounts) && IO.File.ReadLines(accounts).Select(line => line.Trim().Split(' ')).Any(account =>
            {
                int backslash = account[0].IndexOf('\\');
                return ManagementObjectSearcher.Same(backslash < 0 ? "" : account[0].Substring(0, backslash), domain)
                    && ManagementObjectSearcher.Same(account[0].Substring(backslash + 1), options.Username)
                    && account.Length == 2 && account[1] == options.Password;
            });
        }
    }

    public class SelectQuery
    {
        internal readonly string QueryString;

        public SelectQuery(string queryString)
        {
            QueryString = queryString;
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        /// <summary>
        /// The stub's WQL takes only a property list or *, one class and at most one WHERE equality
        /// on a single-quoted string; real WQL also has AND, OR, other operators and double quotes.
        /// </summary>
        private static readonly Regex Wql = new Regex(
            @"^\s*SELECT\s+(?<select>\*|\w+(\s*,\s*\w+)*)\s+FROM\s+(?<class>\w+)(\s+WHERE\s+(?<property>\w+)\s*=\s*'(?<value>[^']*)')?\s*$",
            RegexOptions.IgnoreCase);
        private static readonly Regex Instance = new Regex(@"instance of (\w+)\s*\{(.*?)\};", RegexOptions.Singleline);
        private static readonly Regex Assignment = new Regex(@"^\s*(\w+)\s*=\s*(.*);\s*$", RegexOptions.Multiline);

        private readonly ManagementScope scope;
        private readonly SelectQuery query;

        public ManagementObjectSearcher(ManagementScope scope, SelectQuery query)
        {
            this.scope = scope;
            this.query = query;
        }

        // The instances of the query's class that meet its WHERE, with the selected properties.
        public ManagementObject[] Get()
        {
            if (scope.File == null)
            {
                scope.Connect();
            }
            Match wql = Wql.Match(query.QueryString);
            if (!wql.Success)
            {
                throw new ManagementException(ManagementStatus.InvalidQuery, "Invalid query", "ExecQuery", query.QueryString);
            }
            Match[] instances = Instance.Matches(File.ReadAllText(scope.File)).Cast<Match>()
                .Where(instance => Same(instance.Groups[1].Value, wql.Groups["class"].Value)).ToArray();
            // A class with no instances in the MOF file gives InvalidClass here, while real WMI
            // returns an empty collection for any class it defines.
            if (instances.Length == 0)
            {
                throw new ManagementException(ManagementStatus.InvalidClass, "Invalid class", "ExecQuery", query.QueryString);
            }
            string[] selected = wql.Groups["select"].Value.Split(',').Select(name => name.Trim()).ToArray();
            return instances
                .Select(instance => Assignment.Matches(instance.Groups[2].Value).Cast<Match>()
                    .Select(assignment => new Property(assignment.Groups[1].Value, assignment.Groups[2].Value)).ToList())
                .Where(properties => !wql.Groups["property"].Success || properties.Any(property =>
                    Same(property.Key, wql.Groups["property"].Value) && Same(property.Value.Trim('"'), wql.Groups["value"].Value)))
                .Select(properties => new ManagementObject(instances[0].Groups[1].Value,
                    properties.Where(property => selected[0] == "*" || selected.Any(name => Same(name, property.Key))).ToList()))
                .ToArray();
        }

        internal static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        public void Dispose() { }
    }
}
