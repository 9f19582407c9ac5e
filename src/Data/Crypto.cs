/*
 * Holds data and rule objects for key handling and password entry. KeyMetadata is a JSON-mapped
 * record of a key's user, slot, fingerprints, and base64 request and certificate. PasswordPolicy
 * is built from a JSON object, or from DEFAULT_POLICY when none is given, and yields up to four
 * checks: minimum length, runs of repeated characters, keyboard-adjacent sequences (AdjacentKeys)
 * and character-class coverage (SymbolGroups made of Group objects). CheckPassword runs them
 * against a MaskedBuffer and reports each result in a PolicyCheckResult. The checks that copy the
 * password into a byte array overwrite that copy with random bytes before returning.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Management;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using GARDELIX.Passwords;
using GARDELIX.CryptoProviders.Common;
using System.Security.Principal;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Xml.Serialization;
using System.Net.NetworkInformation;

namespace GARDELIX.Data
{
    /// <summary>
    /// Short JSON names map the record onto a compact serialized form; Request and Certificate hold
    /// base64 text, which CryptoContainer.UpdateFromMetadata decodes.
    /// </summary>
    public class KeyMetadata
    {
        [JsonProperty("u")] public string UserName { get; set; }
        [JsonProperty("kid")] public string KeyId { get; set; }
        [JsonProperty("s")] public int Slot { get; set; }
        [JsonProperty("rid")] public string RequestId { get; set; }
        [JsonProperty("r")] public string Request { get; set; }
        [JsonProperty("c")] public string Certificate { get; set; }

        /// <summary>
        /// Log form with the four long strings shortened by Utils.TruncateString.
        /// </summary>
        public override string ToString() {
            return 
                "[u=" + UserName +
                ", " + String.Format("s={0}, ", Slot) +
                "kid=" + Utils.TruncateString(KeyId, 4, 4) +
                ", rid=" + Utils.TruncateString(RequestId, 4, 4) +
                ", r=" + Utils.TruncateString(Request, 4, 4) +
                ", c=" + Utils.TruncateString(Certificate, 4, 4) + "]";
        }

        /// <summary>
        /// Builds a multi-line report with CRLF line ends, turning line feeds inside the
        /// certificate and request text into CRLF. Without a KeyId only a no-certificate line is
        /// written, even if Certificate is set. The request section is left out entirely when
        /// RequestId is null.
        /// </summary>
        public string ToText() {
            var sb = new StringBuilder();
            sb.Append("Пользователь: " + UserName + "\r\n");
            sb.Append(String.Format("Слот: {0}\r\n", Slot));
            if(KeyId != null) {
                sb.Append("Ид сертификата: " + KeyId + "\r\n");
                if(Certificate != null) {
                    sb.Append("Сертификат:\r\n---------\r\n" + Certificate.Replace("\n", "\r\n") + "\r\n----------\r\n");
                }
                else {
                    sb.Append("Тело сертификата отсутствует\r\n");
                }
            }
            else {
                sb.Append("Сертификат отсутствует\r\n");
            }
            if(RequestId != null) {
                sb.Append("Ид запроса на сертификат: " + RequestId + "\r\n");
                if(Request != null) {
                    sb.Append("Запрос на сертификат:\r\n---------\r\n" + Request.Replace("\n", "\r\n") + "\r\n----------\r\n");
                }
                else {
                    sb.Append("Тело запроса на сертификат отсутствует\r\n");
                }
            }
            return sb.ToString();
        }
    }
    /// <summary>
    /// Carries state across one password entry or change: passwords as masked buffers, CSR data,
    /// signing and new-key contexts, and an optional token.
    /// </summary>
    internal class PasswordContext
    {
        public string UserId;
        public bool NewPassword;
        public bool ChangePassword;
        public MaskedBuffer Password;
        public MaskedBuffer OldPassword;
        public CsrData csrData;
        public CryptoProviderType cryptoProviderType;
        public string UserName;
        public CryptoContext signingContext;
        public CryptoContext newKeyContext;
        public Tokens.PhysicalToken token;
        public string Id; //временный идентификатор, при записи ключа заменяется на постоянный
        /// <summary>
        /// Releases only the two masked buffers and nulls them, so a second call finds nothing to
        /// release; contexts and token are left as they are.
        /// </summary>
        public void Dispose() {
            if(Password != null) {
                Password.Dispose();
                Password = null;
            }
            if(OldPassword != null) {
                OldPassword.Dispose();
                OldPassword = null;
            }
        }
    }
    public class PasswordPolicy
    {
        public SymbolGroups symbolGroups = null;
        public AdjacentKeys adjacentKeys = null;
        public int minLength = 0;
        public int maxRecurring = 0;

        /// <summary>
        /// password_max_adjacent_keys values of 0 or 1 also leave adjacentKeys null. With o null,
        /// DEFAULT_POLICY requires length 6 and at least 2 of the groups a-z, A-Z and 0-9, with the
        /// repeat and adjacency checks off.
        /// </summary>
        public PasswordPolicy(JObject o) {
            //необязательные параметры политики имеют значения по умолчанию со снятыми ограничениями
            //если не заданы параметры обязательного комплекта, он снимается целиком
            if(o == null) o = JsonConvert.DeserializeObject<JObject>(DEFAULT_POLICY);
            symbolGroups = new SymbolGroups(o);
            if(symbolGroups.MinCount == 0) symbolGroups = null;
            adjacentKeys = new AdjacentKeys(o);
            if(adjacentKeys.maxAdjacentKeys == 0) adjacentKeys = null;
            minLength = o.ContainsKey("password_min_length") ? o["password_min_length"].Value<int>() : 0;
            maxRecurring = o.ContainsKey("password_max_recurring_symbols") ? o["password_max_recurring_symbols"].Value<int>() : 0;
        }

        public override string ToString() {
            return String.Format("PasswordPolicy{{min_length:{0}, max_recurring:{1}, groups:{2}, adjacent:{3}}}", this.minLength, this.maxRecurring, this.symbolGroups, this.adjacentKeys);
        }

        /// <summary>
        /// Fallback used when no policy object is given; its zeros for recurring symbols and
        /// adjacent keys disable those two checks.
        /// </summary>
        public const string DEFAULT_POLICY = @"
        {
            ""password_min_length"": 6, 
            ""password_max_recurring_symbols"": 0, 
            ""password_max_adjacent_keys"": 0, 
            ""password_symbol_groups"": [""a-z"", ""A-Z"", ""0-9""], 
            ""password_min_symbol_groups"": 2, 
        }
        ";

        /// <summary>
        /// Finds a run of more than maxRecurring identical bytes, comparing up to maxRecurring
        /// bytes after each start and stopping at the first mismatch. Example with maxRecurring 2:
        /// in "xaaab" the start at index 1 sees two matches, count reaches 3 &gt; 2 and true is
        /// returned, while "aabaa" gives false. Passwords shorter than maxRecurring + 1 return
        /// false at once.
        /// </summary>
        public bool PasswordHasRecurringSymbols(MaskedBuffer password) {
            //надёжно зачищает копию пароля на выходе при любом из возможных исходов
            var bytes = Encoding.ASCII.GetBytes(password.CopyText());
            var rnd = new Random();
            var minlength = this.maxRecurring + 1;
            if(bytes.Length < minlength) {
                rnd.NextBytes(bytes);
                return false;
            }
            for(var i = 0; i <= bytes.Length - minlength; i++) {
                var count = 1;
                var c = bytes[i];
                for(var j = 1; j <= this.maxRecurring; j++) {
                    if(bytes[i + j] == c) {
                        count++;
                        if(count > this.maxRecurring) {
                            rnd.NextBytes(bytes);
                            return true;
                        }
                    }
                    else break;
                }
            }
            rnd.NextBytes(bytes);
            return false;
        }

        /// <summary>
        /// Each flag is true when its rule is off (limit 0 or check object null) or the password
        /// satisfies it; all four are evaluated even after one fails.
        /// </summary>
        public PolicyCheckResult CheckPassword(MaskedBuffer password) {
            var result = new PolicyCheckResult();
            result.minLengthOk = this.minLength == 0 || password.Length() >= this.minLength;
            result.adjacentKeysOk = (this.adjacentKeys == null) || !this.adjacentKeys.PasswordHasAdjacentKeys(password);
            result.symbolGroupsOk = (this.symbolGroups == null) || this.symbolGroups.PasswordHasEnoughSymbolGroups(password);
            result.maxRecurringOk = this.maxRecurring == 0 || !PasswordHasRecurringSymbols(password);
            return result;
        }
    }
    public class PolicyCheckResult
    {
        public bool minLengthOk;
        public bool maxRecurringOk;
        public bool adjacentKeysOk;
        public bool symbolGroupsOk;

        /// <summary>
        /// Preset with all four flags true, so its OK is true.
        /// </summary>
        public static PolicyCheckResult EmptyPassword = new PolicyCheckResult() {
            minLengthOk = true,
            maxRecurringOk = true,
            adjacentKeysOk = true,
            symbolGroupsOk = true
        };

        /// <summary>
        /// True only when all four checks passed.
        /// </summary>
        public bool OK { get => minLengthOk && maxRecurringOk && adjacentKeysOk && symbolGroupsOk; }

        public override string ToString() => string.Format("minLengthOk: {0}, maxRecurringOk: {1}, adjacentKeysOk: {2}, symbolGroupsOk: {3}", minLengthOk, maxRecurringOk, adjacentKeysOk, symbolGroupsOk);
    }

    public class Group
    {
        public bool IsRange = false;
        public int low;
        public int high;
        public byte[] list;
        public string text;

        /// <summary>
        /// A three-character string with '-' in the middle is an inclusive ASCII range, e.g. "a-z"
        /// gives low 97 and high 122. Any other string is a list of literal characters, so "#-" or
        /// "ab-" are literals.
        /// </summary>
        public Group(string group) {
            text = group;
            if(group.Length == 3 && group[1] == '-') {
                this.IsRange = true;
                var bounds = Encoding.ASCII.GetBytes(group);
                this.low = bounds[0];
                this.high = bounds[2];
            }
            else {
                this.list = Encoding.ASCII.GetBytes(group);
            }
        }

        public override string ToString() {
            return text;
        }
    }
    public class SymbolGroups
    {
        public int MinCount;
        public List<Group> Groups = null;

        /// <summary>
        /// MinCount is how many groups must be hit; Groups stays null when password_symbol_groups
        /// is absent.
        /// </summary>
        public SymbolGroups(JObject x) {
            MinCount = x.ContainsKey("password_min_symbol_groups") ? x["password_min_symbol_groups"].Value<int>() : 0;
            if(x.ContainsKey("password_symbol_groups")) {
                Groups = new List<Group>();
                var groups = x["password_symbol_groups"].Value<JArray>();
                foreach(var group in groups) Groups.Add(new Group(group.Value<string>()));
            }
        }

        public override string ToString() {
            var sb = new StringBuilder();
            foreach(var x in this.Groups) sb.Append("[").Append(x).Append("]");
            return sb.ToString();
        }

        /// <summary>
        /// Counts the groups that contain at least one password byte, each group at most once, then
        /// compares with MinCount. Example with a-z, A-Z, 0-9 and MinCount 2: "abc123" hits two
        /// groups and passes, "abcdef" hits one and fails. The byte copy is overwritten with random
        /// data before returning.
        /// </summary>
        public bool PasswordHasEnoughSymbolGroups(MaskedBuffer password) {
            var count = 0;
            var bytes = Encoding.ASCII.GetBytes(password.CopyText());
            for(var i = 0; i < this.Groups.Count; i++) {
                var group = this.Groups[i];
                var hasSymbol = 0;
                if(group.IsRange) {
                    for(var j = 0; j < bytes.Length; j++) {
                        if(bytes[j] <= group.high && bytes[j] >= group.low) {
                            hasSymbol = 1;
                            break;
                        }
                    }
                }
                else {
                    for(var j = 0; j < bytes.Length; j++) {
                        for(var k = 0; k < group.list.Length; k++) {
                            if(bytes[j] == group.list[k]) {
                                hasSymbol = 1;
                                break;
                            }
                        }
                        if(hasSymbol > 0) break;
                    }
                }
                count += hasSymbol;
            }
            var rnd = new Random();
            rnd.NextBytes(bytes);
            return count >= this.MinCount;
        }
    }

    public class AdjacentKeys
    {
        /// <summary>
        /// QWERTY rows written forwards and backwards, plain and shifted, so descending runs such
        /// as "poiu" are caught as well as ascending ones.
        /// </summary>
        private static readonly List<string> ADJACENT_GROUPS = new List<string>() {
            "`1234567890-=",
            "=-0987654321`",
            "qwertyuiop[]",
            "][poiuytrewq",
            "QWERTYUIOP{}",
            "}{POIUYTREWQ",
            "asdfghjkl;'\\",
            "\\';lkjhgfdsa",
            "ASDFGHJKL:\"|",
            "|\":LKJHGFDSA",
            "zxcvbnm,./",
            "/.,mnbvcxz",
            "ZXCVBNM<>?",
            "?><MNBVCXZ",
        };

        public int maxAdjacentKeys;
        List<byte[]> slices = null;

        /// <summary>
        /// Values of 1 or below disable the check. Otherwise every window of maxAdjacentKeys + 1
        /// consecutive characters is cut from each row that is long enough. Example with 3: windows
        /// of 4, so the 13-character digit row yields 10 slices such as "1234" and "7890".
        /// </summary>
        public AdjacentKeys(JObject o) {
            this.maxAdjacentKeys = o.ContainsKey("password_max_adjacent_keys") ? o["password_max_adjacent_keys"].Value<int>() : 0;
            if(maxAdjacentKeys <= 1) maxAdjacentKeys = 0;
            if(maxAdjacentKeys == 0) return;
            this.slices = new List<byte[]>();
            var sliceLength = this.maxAdjacentKeys + 1;
            foreach(var s in ADJACENT_GROUPS) {
                if(s.Length < sliceLength) continue;
                var bytes = Encoding.ASCII.GetBytes(s);
                for(var k = 0; k <= s.Length - sliceLength; k++) {
                    var b = new byte[sliceLength];
                    Array.Copy(bytes, k, b, 0, sliceLength);
                    this.slices.Add(b);
                }
            }
        }
        public override string ToString() {
            return this.maxAdjacentKeys.ToString();
        }

        /// <summary>
        /// True when any maxAdjacentKeys + 1 consecutive password characters equal a slice, i.e.
        /// more than maxAdjacentKeys adjacent keys in a row. Example with 3: "xqwerx" contains
        /// "qwer" and fails, "qwex" passes. Passwords shorter than a slice return before any copy
        /// is made, and each window buffer is randomised as well as the full copy.
        /// </summary>
        public bool PasswordHasAdjacentKeys(MaskedBuffer password) {
            //надёжно зачищает копию пароля на выходе при любом из возможных исходов
            var sliceLength = this.maxAdjacentKeys + 1;
            if(password.Length() < sliceLength) return false;
            var bytes = Encoding.ASCII.GetBytes(password.CopyText());
            var rnd = new Random();
            for(var i = 0; i < bytes.Length - sliceLength + 1; i++) {
                var b = new byte[sliceLength];
                Array.Copy(bytes, i, b, 0, sliceLength);
                foreach(var g in this.slices) {
                    if(g.SequenceEqual(b)) {
                        rnd.NextBytes(b);
                        rnd.NextBytes(bytes);
                        return true;
                    }
                }
                rnd.NextBytes(b);
            }
            rnd.NextBytes(bytes);
            return false;
        }
    }
}
