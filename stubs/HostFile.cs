// Stand-in for WMI (namespace System.Management): a target host is a JSON file named after it in the
// folder that the setting WMI_HOSTS_DIR names (an environment variable; unset, the current folder).
// It is read afresh at each connect and answers the WQL that the module writes. README.md gives the
// file's format.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace System.Management
{
    internal sealed class HostFile
    {
        internal const string FolderSetting = "WMI_HOSTS_DIR";

        private JsonObject m_root;

        private HostFile(JsonObject root)
        {
            m_root = root;
        }

        /// <summary>
        /// COMException where the host has no file; UnauthorizedAccessException where the file names
        /// a user and the credentials given are not that user's.
        /// </summary>
        internal static HostFile Load(string hostName, string userName, string password)
        {
            string folder = Environment.GetEnvironmentVariable(FolderSetting) ?? ".";
            string fileName = Path.Combine(folder, hostName + ".json");
            if (!File.Exists(fileName))
            {
                throw new COMException("The RPC server is unavailable: " + hostName);
            }

            JsonObject root = JsonNode.Parse(File.ReadAllText(fileName),
                new JsonNodeOptions { PropertyNameCaseInsensitive = true }).AsObject();
            string user = (string)root["user"];
            if (user != null
                && (!string.Equals(user, userName, StringComparison.OrdinalIgnoreCase) || (string)root["password"] != password))
            {
                throw new UnauthorizedAccessException("Access is denied: " + hostName);
            }
            return new HostFile(root);
        }

        /// <summary>
        /// The keys below one registry root key, by path; null where the file has none.
        /// </summary>
        internal JsonObject Registry(string rootKey)
        {
            return m_root["registry"]?[rootKey] as JsonObject;
        }

        /// <summary>
        /// Evaluates "Select p1, p2 From Class [Where a=v AND b="w" OR ...]", AND before OR.
        /// </summary>
        internal List<ManagementObject> Query(string namespacePath, string wql)
        {
            List<Token> tokens = Tokenize(wql);
            int pos = 0;
            Expect(tokens, ref pos, "Select");
            List<string> properties = new List<string>();
            do
            {
                properties.Add(Word(tokens, ref pos));
            }
            while (Next(tokens, ref pos, ","));
            Expect(tokens, ref pos, "From");
            string className = Word(tokens, ref pos);

            // Each inner list is a run of conditions joined by AND; the runs are joined by OR.
            List<List<KeyValuePair<string, Token>>> anyOf = new List<List<KeyValuePair<string, Token>>>();
            if (pos < tokens.Count)
            {
                Expect(tokens, ref pos, "Where");
                List<KeyValuePair<string, Token>> allOf = new List<KeyValuePair<string, Token>>();
                anyOf.Add(allOf);
                while (true)
                {
                    string name = Word(tokens, ref pos);
                    Expect(tokens, ref pos, "=");
                    allOf.Add(new KeyValuePair<string, Token>(name, Value(tokens, ref pos)));
                    if (pos == tokens.Count)
                    {
                        break;
                    }
                    if (Next(tokens, ref pos, "OR"))
                    {
                        allOf = new List<KeyValuePair<string, Token>>();
                        anyOf.Add(allOf);
                    }
                    else
                    {
                        Expect(tokens, ref pos, "AND");
                    }
                }
            }

            JsonObject classes = m_root["namespaces"]?[namespacePath] as JsonObject;
            if (classes == null)
            {
                throw new ManagementException(ManagementStatus.InvalidNamespace, "Invalid namespace: " + namespacePath);
            }
            JsonArray instances = classes[className] as JsonArray;
            if (instances == null)
            {
                throw new ManagementException(ManagementStatus.InvalidClass, "Invalid class: " + className);
            }

            List<ManagementObject> result = new List<ManagementObject>();
            foreach (JsonObject instance in instances)
            {
                if (anyOf.Count > 0 && !anyOf.Any(allOf => allOf.All(condition => Matches(instance, condition.Key, condition.Value))))
                {
                    continue;
                }
                ManagementObject managementObject = new ManagementObject();
                foreach (string property in properties)
                {
                    JsonNode node;
                    if (instance.TryGetPropertyValue(property, out node))
                    {
                        managementObject.Properties.Add(ToProperty(property, node));
                    }
                }
                result.Add(managementObject);
            }
            return result;
        }

        /// <summary>
        /// A number matches a bare number of the same value; anything else matches its text, in
        /// any letter case. A property that is missing or null matches nothing.
        /// </summary>
        private static bool Matches(JsonObject instance, string name, Token value)
        {
            JsonNode node;
            if (!instance.TryGetPropertyValue(name, out node))
            {
                return false;
            }
            object held = ToProperty(name, node).Value;
            if (held == null)
            {
                return false;
            }
            string text = Convert.ToString(held, CultureInfo.InvariantCulture);
            double left;
            double right;
            if (!value.Quoted
                && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out left)
                && double.TryParse(value.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out right))
            {
                return left == right;
            }
            return string.Equals(text, value.Text, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A JSON string is a CIM string, true or false a Boolean, a whole number SInt64, another
        /// number Real64; an object of one key, such as {"UInt32": 5}, names the CIM type.
        /// </summary>
        private static PropertyData ToProperty(string name, JsonNode node)
        {
            if (node == null)
            {
                return new PropertyData(name, null, CimType.String);
            }
            if (node is JsonObject)
            {
                KeyValuePair<string, JsonNode> typed = node.AsObject().Single();
                CimType type = Enum.Parse<CimType>(typed.Key, true);
                return new PropertyData(name, typed.Value == null ? null : ToCimValue(type, typed.Value.AsValue()), type);
            }

            JsonValue value = node.AsValue();
            switch (value.GetValueKind())
            {
                case JsonValueKind.String:
                    return new PropertyData(name, value.GetValue<string>(), CimType.String);
                case JsonValueKind.True:
                case JsonValueKind.False:
                    return new PropertyData(name, value.GetValue<bool>(), CimType.Boolean);
            }
            long whole;
            if (value.TryGetValue(out whole))
            {
                return new PropertyData(name, whole, CimType.SInt64);
            }
            return new PropertyData(name, value.GetValue<double>(), CimType.Real64);
        }

        private static object ToCimValue(CimType type, JsonValue value)
        {
            switch (type)
            {
                case CimType.SInt8:
                    return value.GetValue<sbyte>();
                case CimType.UInt8:
                    return value.GetValue<byte>();
                case CimType.SInt16:
                    return value.GetValue<short>();
                case CimType.UInt16:
                    return value.GetValue<ushort>();
                case CimType.SInt32:
                    return value.GetValue<int>();
                case CimType.UInt32:
                    return value.GetValue<uint>();
                case CimType.SInt64:
                    return value.GetValue<long>();
                case CimType.UInt64:
                    return value.GetValue<ulong>();
                case CimType.Real32:
                    return value.GetValue<float>();
                case CimType.Real64:
                    return value.GetValue<double>();
                case CimType.Boolean:
                    return value.GetValue<bool>();
                default:
                    return value.GetValue<string>();
            }
        }

        private struct Token
        {
            public string Text;
            public bool Quoted;
        }

        /// <summary>
        /// Words, the signs "," and "=", and strings in double or single quotes, in which a backslash
        /// makes the next character plain.
        /// </summary>
        private static List<Token> Tokenize(string wql)
        {
            List<Token> tokens = new List<Token>();
            int i = 0;
            while (i < wql.Length)
            {
                char c = wql[i];
                if (char.IsWhiteSpace(c))
                {
                    i++;
                }
                else if (c == ',' || c == '=')
                {
                    tokens.Add(new Token { Text = c.ToString() });
                    i++;
                }
                else if (c == '"' || c == '\'')
                {
                    System.Text.StringBuilder text = new System.Text.StringBuilder();
                    for (i++; i < wql.Length && wql[i] != c; i++)
                    {
                        if (wql[i] == '\\' && i + 1 < wql.Length)
                        {
                            i++;
                        }
                        text.Append(wql[i]);
                    }
                    if (i == wql.Length)
                    {
                        throw new ManagementException(ManagementStatus.InvalidQuery, "Unterminated string: " + wql);
                    }
                    i++;
                    tokens.Add(new Token { Text = text.ToString(), Quoted = true });
                }
                else
                {
                    int start = i;
                    while (i < wql.Length && !char.IsWhiteSpace(wql[i]) && ",=\"'".IndexOf(wql[i]) < 0)
                    {
                        i++;
                    }
                    tokens.Add(new Token { Text = wql.Substring(start, i - start) });
                }
            }
            return tokens;
        }

        /// <summary>
        /// A quoted string or a word; not a sign.
        /// </summary>
        private static Token Value(List<Token> tokens, ref int pos)
        {
            if (pos == tokens.Count || (!tokens[pos].Quoted && (tokens[pos].Text == "," || tokens[pos].Text == "=")))
            {
                throw new ManagementException(ManagementStatus.InvalidQuery, "Value expected at token " + pos);
            }
            return tokens[pos++];
        }

        /// <summary>
        /// A word, such as a class or property name.
        /// </summary>
        private static string Word(List<Token> tokens, ref int pos)
        {
            if (pos < tokens.Count && tokens[pos].Quoted)
            {
                throw new ManagementException(ManagementStatus.InvalidQuery, "Name expected at token " + pos);
            }
            return Value(tokens, ref pos).Text;
        }

        private static void Expect(List<Token> tokens, ref int pos, string word)
        {
            if (!Next(tokens, ref pos, word))
            {
                throw new ManagementException(ManagementStatus.InvalidQuery, word + " expected at token " + pos);
            }
        }

        private static bool Next(List<Token> tokens, ref int pos, string word)
        {
            if (pos < tokens.Count && !tokens[pos].Quoted && string.Equals(tokens[pos].Text, word, StringComparison.OrdinalIgnoreCase))
            {
                pos++;
                return true;
            }
            return false;
        }
    }
}
