/*
 * Installs, checks, launches, rolls back and removes a Windows application under Program Files,
 * using command-line switches that Main dispatches. A release envelope is read with ReadSmall and
 * strictly parsed. It is RSA-verified against an embedded root key, plus a delegated freshness
 * statement for schema 2. The resulting manifest then drives ZIP extraction, per-file hashing,
 * receipt storage and the installed.json state file. The real install tree must satisfy Acl, which
 * allows owners and write grants only for the SIDs in Writers, and links are refused along every
 * path that is read. A named mutex held while the HUD runs and an exclusively opened install.lock
 * keep installs, rollbacks and uninstalls from overlapping. A per-user game watcher and a
 * two-stage uninstall (an unelevated parent and an elevated child) build on the same checks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml;

class Installer {
    /// <summary>
    /// Root RSA public key. Every manifest verified with dates on must be signed by this key.
    /// Manifest tries it first, and RenewalRsa refuses any delegated key whose modulus equals it.
    /// </summary>
    const string PublicKey =
        "<RSAKeyValue><Modulus>wGT1kjqO+RDSLCVRto1uciWDkPtkkEUzesJRXlhVoAnutdbHkKQu6Iok5JxueP6XMK/iU06GualaybTwStEhnOmJGOtQcatnDcxGFYSQ94q1hwqtQBDuFneG3NBYD/IS8NU4D/pdE8uGw1SY3ttCfERJT1dNVUTIvey1WCkJt2Oa351afA6SitwYY/2Y44L4GtktREhKtOeifhpg6AompOYnmf6tAvvMkZYtnpvVHIU/lNdbdPDHdkipi7rUzu0tto1cYYD+VOMjfIKlOQFXD2B8myCKQ2IUiike7kqJdhbEbMDEV5ilTZ69LmeM1aXhQ/gOv+XSWejTgeiOjVTbYSi6k6r7yGCVwGanQiTSEOggG9DzvQBujaDUxGkU/pKuIozYHFNK+6pzyFwafJzKeM9CyNQJHUd8YUrvtLde8uhukLsgTzK4ccju4/8u+lFugEciMW6UjqKs2Xgeq/TfbmhqAx0o21KhWjC3iPe3kQCAUW81wVOeZLjnZ+n64MId</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    /// <summary>
    /// Previous root key. Manifest tries it only when dates is false, which is the case for
    /// receipts already on disk. A payload it verifies is then accepted only when
    /// LegacyInstalledRelease passes, so it cannot authorize a new install.
    /// </summary>
    const string LegacyPublicKey =
        "<RSAKeyValue><Modulus>oj5Njy9iANkl8Q8keup8/bp0VguDtW1+AaIM1mrYD/VcGpXkEUwgpEgSvbILgSu9caSieZl3GaaqadjRXR656yCJZLNXKMZdvcXLatCkcLQYf1Ox3f/wpBapCRxjVsHTCwmvdkxyk2uza7qAMHB5G6TeOKHVKk6teZq1zOPXiQVMhlvuLPlUCbC5DEztSTpM/yH4wJeUVF2KJircUiRz1tqSb1SRZ6XReUzFBlwNxm2S50xecFbjjTAsJZ1PIfvbcC4AtcveElpob5wdt/j6EGzw4DlkimU8VE4YsCHtmYgM6ily+4yT2eTgHiXi15RWvEO/dDRyGi0ySDi64ooAQuCvzMv2bF3CXiSzxFE0mky5yy61gy3UaxPl6gCF/KyXGK4AioHTVY8tW67WZdc5Q7qLNqI8nuWg3Jgb8kqIs2C0R3KS2sUeeXjzZrvlYKahe6Fn8K0hOI8foH2QgifayAunthpX3fYo7VgPREzPtWD8QDoMm+Pj51TNINzDVm3D</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    /// <summary>
    /// Lowest release_counter that Manifest accepts. InstalledCounter also returns it when no
    /// receipt exists, so an empty install still refuses any lower counter.
    /// </summary>
    const int MinimumCounter = 857;
    /// <summary>
    /// Byte ceilings. 209715200 is 200 MiB for the ZIP file. 314572800 is 300 MiB for the sum of
    /// extracted files, checked in Records and again while streaming in Extract. 33554432 is 32 MiB
    /// for one inventoried file.
    /// </summary>
    const long MaxZip = 209715200L;
    const long MaxTotal = 314572800L;
    const long MaxFile = 33554432L;
    /// <summary>
    /// Generic access bits as they can appear in a raw ACE mask, with no named FileSystemRights
    /// member. Acl counts either bit as write access.
    /// </summary>
    const FileSystemRights GenericWrite = (FileSystemRights)0x40000000;
    const FileSystemRights GenericAll = (FileSystemRights)0x10000000;

    /// <summary>
    /// Shared deserializer. The 2 MiB length matches the envelope ceiling, and its RecursionLimit
    /// of 12 is also the depth cap JsonValue enforces in its own pre-scan, so both parsers agree on
    /// how deep a document may nest.
    /// </summary>
    static JavaScriptSerializer Json = new JavaScriptSerializer {
        MaxJsonLength = 2 * 1024 * 1024,
        RecursionLimit = 12
    };
    /// <summary>
    /// SIDs allowed to own protected paths or hold write rights on them: LocalSystem, the
    /// Administrators group and one service SID. Acl refuses any owner or writing allow rule
    /// outside this list. ProtectedAcl and Seal grant write only to the first two, so sealed paths
    /// always pass.
    /// </summary>
    static string[] Writers = {
        "S-1-5-18", "S-1-5-32-544", "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464"
    };

    /// <summary>
    /// Session-local mutex name that marks a running HUD. MonitorRunning only opens it.
    /// ClaimClosedMonitor creates it and keeps it open while an install, rollback or uninstall
    /// runs.
    /// </summary>
    const string MonitorName = @"Local\ImperioAionV1-monitor";
    /// <summary>
    /// Value name under the current user's Run key that starts the game watcher at logon.
    /// ConfigureGameWatch writes it, and the disable path and CleanupCurrentUserIntegration delete
    /// it.
    /// </summary>
    const string GameWatchValue = "ImperioAION-Aion2Watcher";
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// Machine-wide uninstall registry entry. RegisterProduct creates it, and UninstallCore deletes
    /// the whole subtree even when the install folder is already gone.
    /// </summary>
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ImperioAION";

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern IntPtr OpenMutex(uint access, bool inherit, string name);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// Known-folder lookup. The returned string is allocated by the shell and must be released with
    /// CoTaskMemFree, which ProgramFiles does in a finally block.
    /// </summary>
    [DllImport("shell32.dll")]
    static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid id,
        uint flags, IntPtr token, out IntPtr path);
    /// <summary>
    /// Used only by ScheduleRemoval, with a null target and the delay-until-reboot flag, to queue a
    /// deletion for the next Windows start.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool MoveFileEx(string source, string target, uint flags);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern IntPtr OpenSCManager(string machine, string database, uint access);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern IntPtr OpenService(IntPtr manager, string name, uint access);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool QueryServiceConfig(IntPtr service, IntPtr buffer, uint size, out uint required);
    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool DeleteService(IntPtr service);
    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool CloseServiceHandle(IntPtr handle);

    /// <summary>
    /// Managed mirror of the native QUERY_SERVICE_CONFIGW. Field order and types must match that
    /// layout exactly, because QueryServiceConfig fills raw memory that PtrToStructure reads back.
    /// The IntPtr string fields point into that same buffer, so they are valid only until it is
    /// freed.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct ServiceConfig {
        public uint type;
        public uint start;
        public uint error;
        public IntPtr binary;
        public IntPtr group;
        public uint tag;
        public IntPtr dependencies;
        public IntPtr account;
        public IntPtr display;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern int SHGetFolderPath(IntPtr owner, int folder, IntPtr token,
        uint flags, StringBuilder path);

    /// <summary>
    /// True only when the process token carries the Administrators role. Under UAC an unelevated
    /// administrator reports false, which lets the user-side commands require no elevation and the
    /// protected commands require it.
    /// </summary>
    static bool Administrator() {
        return new WindowsPrincipal(WindowsIdentity.GetCurrent())
            .IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Probes the HUD mutex with SYNCHRONIZE access (0x00100000) without creating it. A handle
    /// means present. Error 2 (not found) means absent and returns false. Any other error, such as
    /// access denied on a mutex owned by another account, reports inaccessible but still returns
    /// true, so callers treat the HUD as running.
    /// </summary>
    static bool MonitorRunning(out string state) {
        IntPtr handle = OpenMutex(0x00100000u, false, MonitorName);
        if (handle != IntPtr.Zero) {
            CloseHandle(handle);
            state = "present";
            return true;
        }
        // The last Win32 error is read immediately after OpenMutex. SetLastError on the import
        // keeps it from being overwritten by runtime calls.
        int error = Marshal.GetLastWin32Error();
        if (error == 2) {
            state = "absent";
            return false;
        }
        state = "inaccessible";
        return true;
    }

    /// <summary>
    /// Creates the HUD mutex without owning it and returns the open handle. created is false when
    /// the name already existed, meaning a HUD holds it, and the operation is refused. While the
    /// caller's using block keeps the handle, MonitorRunning reports present. On any failure the
    /// handle is disposed here, so the name is not held by a failed attempt.
    /// </summary>
    static Mutex ClaimClosedMonitor() {
        bool created;
        Mutex mutex = null;
        try {
            mutex = new Mutex(false, MonitorName, out created);
            Need(created, "Feche o Império AION pela HUD antes de instalar a atualização.");
            return mutex;
        } catch {
            if (mutex != null) mutex.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Validation primitive used throughout: a false condition throws InvalidDataException with the
    /// message. Main prints it after RECUSADO and returns exit code 2.
    /// </summary>
    static void Need(bool value, string message) {
        if (!value) throw new InvalidDataException(message);
    }

    /// <summary>
    /// Hashes from the stream's current position to its end and returns 64 lowercase hex digits,
    /// the exact form that manifest sha256 fields must match. Callers that read the stream again
    /// must rewind it, as Extract does.
    /// </summary>
    static string Hash(Stream stream) {
        using (SHA256 sha = SHA256.Create()) {
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
    }

    static string HashFile(string path) {
        using (FileStream file = new FileStream(
                   path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
            return Hash(file);
        }
    }

    /// <summary>
    /// Fails on a missing key and on any non-string value, including JSON null, so callers never
    /// receive null from it.
    /// </summary>
    static string Text(Dictionary<string, object> d, string name) {
        Need(d.ContainsKey(name) && d[name] is string, "Campo de texto inválido: " + name);
        return (string)d[name];
    }

    /// <summary>
    /// Only int and long values pass, the types the serializer gives integral numbers. Strings,
    /// booleans, null and any other value type are refused before conversion.
    /// </summary>
    static long Number(Dictionary<string, object> d, string name) {
        Need(d.ContainsKey(name) && (d[name] is int || d[name] is long), "Campo inteiro inválido: " + name);
        return Convert.ToInt64(d[name], CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// JSON objects deserialize to Dictionary&lt;string, object&gt;. Arrays, scalars and null fail
    /// this cast and are refused.
    /// </summary>
    static Dictionary<string, object> Obj(object item) {
        Dictionary<string, object> d = item as Dictionary<string, object>;
        Need(d != null, "Objeto JSON inválido.");
        return d;
    }

    static void White(string s, ref int i) {
        while (i < s.Length && (s[i] == ' ' || s[i] == '\t' || s[i] == '\r' || s[i] == '\n')) i++;
    }

    /// <summary>
    /// Returns the raw quoted token, both quotes and any escapes included, and leaves i just past
    /// the closing quote. A backslash skips the next character, so an escaped quote does not end
    /// the token. Example: for s = "ab",1 with i at 0, the result is the four characters "ab" and i
    /// becomes 4.
    /// </summary>
    static string JsonString(string s, ref int i) {
        Need(i < s.Length && s[i] == '"', "Texto JSON inválido.");
        int start = i++;
        while (i < s.Length) {
            char c = s[i++];
            if (c == '"') return s.Substring(start, i - start);
            if (c == '\\') { Need(i < s.Length, "Escape JSON incompleto."); i++; }
        }
        throw new InvalidDataException("Texto JSON incompleto.");
    }

    /// <summary>
    /// Validating pre-scan that walks one JSON value without building it. It lets StrictObj refuse
    /// duplicate property names, trailing text and nesting deeper than RecursionLimit, instead of
    /// relying on the serializer to report them. The top value is depth 0, so twelve nested levels
    /// pass and a thirteenth fails. Non-string scalars are only checked to be a non-empty run up to
    /// a delimiter; their exact syntax is left to the deserializer call that follows.
    /// </summary>
    static void JsonValue(string s, ref int i, int depth) {
        Need(depth <= Json.RecursionLimit, "JSON excede profundidade.");
        White(s, ref i);
        Need(i < s.Length, "JSON incompleto.");
        char c = s[i];
        if (c == '{') {
            i++;
            White(s, ref i);
            if (i < s.Length && s[i] == '}') { i++; return; }
            HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);
            while (true) {
                White(s, ref i);
                // Each name is decoded through the serializer before the duplicate check, so an
                // escaped spelling and a plain spelling of the same name collide in names.
                string name = (string)Json.DeserializeObject(JsonString(s, ref i));
                Need(names.Add(name), "Propriedade JSON duplicada.");
                White(s, ref i);
                Need(i < s.Length && s[i++] == ':', "Objeto JSON inválido.");
                JsonValue(s, ref i, depth + 1);
                White(s, ref i);
                Need(i < s.Length, "Objeto JSON incompleto.");
                // The separator is consumed here. A comma loops back to read another name, so a
                // trailing comma such as {"a":1,} fails in JsonString, which finds a closing brace
                // instead of a quote.
                char separator = s[i++];
                if (separator == '}') return;
                Need(separator == ',', "Objeto JSON inválido.");
            }
        }
        if (c == '[') {
            i++;
            White(s, ref i);
            if (i < s.Length && s[i] == ']') { i++; return; }
            while (true) {
                JsonValue(s, ref i, depth + 1);
                White(s, ref i);
                Need(i < s.Length, "Lista JSON incompleta.");
                char separator = s[i++];
                if (separator == ']') return;
                Need(separator == ',', "Lista JSON inválida.");
            }
        }
        if (c == '"') { JsonString(s, ref i); return; }
        // Scalars are scanned up to a comma, closing bracket or whitespace. A value that reaches
        // the end of text is fine here, and the caller's end check decides the rest.
        int start = i;
        while (i < s.Length && s[i] != ',' && s[i] != '}' && s[i] != ']' &&
               s[i] != ' ' && s[i] != '\t' && s[i] != '\r' && s[i] != '\n') i++;
        Need(i > start, "Valor JSON inválido.");
    }

    /// <summary>
    /// The UTF-8 decoder is built to throw on invalid bytes, so malformed input fails instead of
    /// turning into replacement characters. The same decoded string is pre-scanned, required to
    /// have only whitespace after its value, and then deserialized, so both parsers see identical
    /// text.
    /// </summary>
    static Dictionary<string, object> StrictObj(byte[] raw) {
        string json = new UTF8Encoding(false, true).GetString(raw);
        int i = 0;
        JsonValue(json, ref i, 0);
        White(json, ref i);
        Need(i == json.Length, "Conteúdo após JSON.");
        return Obj(Json.DeserializeObject(json));
    }

    /// <summary>
    /// Exact key-set check: the count must equal the number of names, and each name must be
    /// present. Together they forbid both unknown and missing fields. Example: keys a,b,c against
    /// a,b fail on count; a,c against a,b fail on the missing b.
    /// </summary>
    static void Keys(Dictionary<string, object> d, params string[] fields) {
        Need(d.Count == fields.Length, "Campos desconhecidos no manifesto.");
        foreach (string each in fields) Need(d.ContainsKey(each), "Campo ausente: " + each);
    }

    /// <summary>
    /// Refuses symbolic links and junctions by the reparse-point attribute of the path itself.
    /// GetAttributes throws when the path does not exist, which PreflightUserData and
    /// PreflightRemoval depend on.
    /// </summary>
    static void Plain(string path) {
        FileAttributes attributes = File.GetAttributes(path);
        Need((attributes & FileAttributes.ReparsePoint) == 0, "Link/junction não permitido: " + path);
    }

    /// <summary>
    /// Validates a manifest-style relative path written with forward slashes. Rules: length 1 to
    /// 240, no leading or trailing slash. Each component must be non-empty, neither . nor .., free
    /// of trailing spaces or dots, and made only of letters, digits and the characters _ space . (
    /// ) @ + -. Its part before the first dot must not be a device name. Example: docs/aux.txt
    /// fails on aux, a/b./c on b., and a//b on the empty component. The input is returned
    /// unchanged.
    /// </summary>
    static string Portable(string path) {
        Need(path.Length > 0 && path.Length <= 240 && !path.StartsWith("/") &&
            !path.EndsWith("/"), "Caminho inválido.");
        foreach (string component in path.Split('/')) {
            Need(component.Length > 0 && component != "." && component != ".." &&
                component.TrimEnd(' ', '.') == component, "Caminho ambíguo.");
            Need(Regex.IsMatch(component, "^[A-Za-z0-9_ .()@+\\-]+$"), "Caminho não portátil.");
            string stem = component.Split('.')[0].TrimEnd(' ');
            Need(!Regex.IsMatch(stem, "^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])$",
                RegexOptions.IgnoreCase), "Nome reservado.");
        }
        return path;
    }

    /// <summary>
    /// Resolves a validated relative path under root. The full result must start with root plus a
    /// separator, compared case-insensitively, so it can neither leave root nor equal root itself.
    /// </summary>
    static string Child(string root, string relative) {
        Portable(relative);
        string candidate = Path.GetFullPath(Path.Combine(
            root, relative.Replace('/', Path.DirectorySeparatorChar)));
        Need(candidate.StartsWith(Path.GetFullPath(root) + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase), "Caminho fora da instalação.");
        return candidate;
    }

    /// <summary>
    /// Accepts two shapes, each checked for an exact key set. One is a bare release {payload,
    /// signature}. The other is a wrapper {release, freshness} whose release part has that bare
    /// shape, with the freshness object handed back through the out parameter. A document with only
    /// one of release or freshness fails the wrapper check rather than being read as bare. The 2
    /// MiB cap applies before decoding.
    /// </summary>
    static Dictionary<string, object> ReleaseEnvelope(
            byte[] envelope, out Dictionary<string, object> freshness) {
        Need(envelope.Length <= 2 * 1024 * 1024, "Manifesto excede o limite.");
        Dictionary<string, object> value = StrictObj(envelope);
        freshness = null;
        if (value.ContainsKey("release") || value.ContainsKey("freshness")) {
            Keys(value, "release", "freshness");
            freshness = Obj(value["freshness"]);
            value = Obj(value["release"]);
        }
        Keys(value, "payload", "signature");
        return value;
    }

    /// <summary>
    /// Returns the decoded signed payload bytes without verifying the signature. Callers compare
    /// hashes of these bytes after Manifest has verified the same envelope.
    /// </summary>
    static byte[] ReleasePayload(byte[] envelope) {
        Dictionary<string, object> freshness;
        Dictionary<string, object> value = ReleaseEnvelope(envelope, out freshness);
        return Convert.FromBase64String(Text(value, "payload"));
    }

    static string HashBytes(byte[] bytes) {
        using (MemoryStream stream = new MemoryStream(bytes, false)) return Hash(stream);
    }

    /// <summary>
    /// Reads renewal_counter from the freshness statement without checking its signature; callers
    /// run Manifest on the same bytes as well. A bare release yields 0, and Freshness requires at
    /// least 1, so any signed freshness ranks above none.
    /// </summary>
    static long RenewalCounter(byte[] envelope) {
        Dictionary<string, object> freshness;
        ReleaseEnvelope(envelope, out freshness);
        if (freshness == null) return 0;
        Dictionary<string, object> statement = StrictObj(
            Convert.FromBase64String(Text(freshness, "payload")));
        return Number(statement, "renewal_counter");
    }

    /// <summary>
    /// SHA-256 of the decoded freshness payload, or null for a bare release. InstalledCounter uses
    /// it to tell apart two statements that carry the same renewal counter.
    /// </summary>
    static string FreshnessDigest(byte[] envelope) {
        Dictionary<string, object> freshness;
        ReleaseEnvelope(envelope, out freshness);
        return freshness == null ? null : HashBytes(
            Convert.FromBase64String(Text(freshness, "payload")));
    }

    /// <summary>
    /// Only second-precision UTC with a literal Z is accepted, with no offsets or fractions. The
    /// regex runs first, so ParseExact never sees another shape, and the styles yield a UTC value
    /// that compares directly with DateTime.UtcNow.
    /// </summary>
    static DateTime Stamp(Dictionary<string, object> value, string field) {
        string raw = Text(value, field);
        Need(Regex.IsMatch(raw, @"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}Z$"), "Data UTC inválida.");
        return DateTime.ParseExact(raw, "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
    }

    /// <summary>
    /// Loads a delegated RSA key only after proving it is a bare public key. The XML may have no
    /// DTD and no external resolution, and its root RSAKeyValue may carry no attributes. It must
    /// have exactly Modulus then Exponent as element children, each holding a single text node.
    /// Private-key elements would make more than two children and fail. The modulus must be 384
    /// bytes with its top bit set, so a full 3072-bit value, and the exponent must be AQAB, which
    /// is 65537.
    /// </summary>
    static void RenewalRsa(RSACryptoServiceProvider rsa, string xml) {
        Need(xml.Length > 0 && xml.Length <= 4096 && !xml.Contains("<!"),
            "Chave RSA de renovação inválida.");
        XmlDocument document = new XmlDocument();
        document.XmlResolver = null;
        XmlReaderSettings settings = new XmlReaderSettings {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null
        };
        using (StringReader text = new StringReader(xml))
        using (XmlReader reader = XmlReader.Create(text, settings)) document.Load(reader);
        XmlElement root = document.DocumentElement;
        Need(root != null && root.Name == "RSAKeyValue" && root.Attributes.Count == 0,
            "Chave RSA de renovação inválida.");
        List<XmlElement> children = new List<XmlElement>();
        foreach (XmlNode node in root.ChildNodes) {
            XmlElement child = node as XmlElement;
            if (child != null) children.Add(child);
            else Need(string.IsNullOrWhiteSpace(node.InnerText), "Chave RSA de renovação inválida.");
        }
        Need(children.Count == 2 && children[0].Name == "Modulus" &&
            children[1].Name == "Exponent", "Somente chave RSA pública é permitida.");
        foreach (XmlElement element in children)
            Need(element.Attributes.Count == 0 && element.ChildNodes.Count == 1 &&
                element.FirstChild.NodeType == XmlNodeType.Text,
                "Chave RSA de renovação inválida.");
        byte[] modulus = Convert.FromBase64String(children[0].InnerText);
        byte[] exponent = Convert.FromBase64String(children[1].InnerText);
        Need(modulus.Length == 384 && (modulus[0] & 0x80) != 0 &&
            Convert.ToBase64String(exponent) == "AQAB", "Use RSA-3072 com expoente 65537.");
        rsa.FromXmlString(xml);
        Need(rsa.PublicOnly && rsa.KeySize == 3072,
            "Somente chave RSA pública de 3072 bits é permitida.");
        // The roots are loaded into a separate throwaway provider, because calling FromXmlString
        // on rsa would replace the delegated key it is compared against.
        RSACryptoServiceProvider root3072 = new RSACryptoServiceProvider();
        try {
            root3072.PersistKeyInCsp = false;
            root3072.FromXmlString(PublicKey);
            Need(Convert.ToBase64String(rsa.ExportParameters(false).Modulus) !=
                Convert.ToBase64String(root3072.ExportParameters(false).Modulus),
                "A chave de renovação deve ser diferente da raiz offline.");
            root3072.FromXmlString(LegacyPublicKey);
            Need(Convert.ToBase64String(rsa.ExportParameters(false).Modulus) !=
                Convert.ToBase64String(root3072.ExportParameters(false).Modulus),
                "A chave de renovação deve ser diferente da raiz offline anterior.");
        } finally {
            root3072.Dispose();
        }
    }

    /// <summary>
    /// Checks the freshness envelope of a schema-2 release. The envelope must have exact keys and
    /// serialize within 16 KiB, with a payload of 1 to 4096 bytes, a 384-byte RSA signature and a
    /// 64-byte Ed25519 signature. The release's renewal object names the delegated keys and a
    /// lifetime cap between 1 second and 30 days. The RSA signature over the payload must verify
    /// with the delegated key. The statement is then bound to this release by product, channel,
    /// counter and the SHA-256 of the exact signed release payload bytes.
    /// </summary>
    static void Freshness(Dictionary<string, object> envelope, byte[] releaseRaw,
            Dictionary<string, object> release, bool dates) {
        Need(envelope != null, "Referência de validade ausente.");
        Keys(envelope, "payload", "ed25519_signature", "rsa_signature");
        Need(Encoding.UTF8.GetByteCount(Json.Serialize(envelope)) <= 16384,
            "Envelope de validade excede limite.");
        byte[] payload = Convert.FromBase64String(Text(envelope, "payload"));
        byte[] rsaSignature = Convert.FromBase64String(Text(envelope, "rsa_signature"));
        byte[] ed25519Signature = Convert.FromBase64String(Text(envelope, "ed25519_signature"));
        Need(payload.Length > 0 && payload.Length <= 4096 && rsaSignature.Length == 384 &&
            ed25519Signature.Length == 64, "Assinatura de validade inválida.");

        // Manifest has already required a renewal key for schema 2, so this lookup cannot miss.
        // Keys then fixes its contents to exactly three fields.
        Dictionary<string, object> renewal = Obj(release["renewal"]);
        Keys(renewal, "ed25519_public_key", "rsa_public_xml", "max_lifetime_seconds");
        Need(Regex.IsMatch(Text(renewal, "ed25519_public_key"), "^[a-f0-9]{64}$") &&
            Text(renewal, "rsa_public_xml").Length <= 4096, "Delegação inválida.");
        long maximumSeconds = Number(renewal, "max_lifetime_seconds");
        Need(maximumSeconds >= 1 && maximumSeconds <= 30 * 24 * 60 * 60,
            "Validade delegada excede 30 dias.");
        RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
        try {
            rsa.PersistKeyInCsp = false;
            RenewalRsa(rsa, Text(renewal, "rsa_public_xml"));
            Need(rsa.KeySize == 3072 && rsa.VerifyData(
                payload, CryptoConfig.MapNameToOID("SHA256"), rsaSignature),
                "Assinatura de validade recusada.");
        } finally {
            rsa.Dispose();
        }

        Dictionary<string, object> statement = StrictObj(payload);
        Keys(statement, "schema", "product", "channel", "release_counter",
            "release_payload_sha256", "renewal_counter", "not_before", "expires");
        // renewal_counter must be at least 1, which keeps any signed statement above the 0 that
        // RenewalCounter reports for a bare release.
        Need(Number(statement, "schema") == 1 &&
            Text(statement, "product") == Text(release, "product") &&
            Text(statement, "channel") == Text(release, "channel") &&
            Number(statement, "release_counter") == Number(release, "release_counter") &&
            Number(statement, "renewal_counter") >= 1 &&
            Text(statement, "release_payload_sha256") == HashBytes(releaseRaw),
            "Validade não corresponde à versão autorizada.");
        DateTime renewalNotBefore = Stamp(statement, "not_before");
        DateTime renewalExpires = Stamp(statement, "expires");
        // Window rules: start before end, a span no longer than max_lifetime_seconds, and fully
        // inside the release's own window. Example: with a cap of 604800 (7 days), an 8-day
        // statement is refused even when the release window is much longer.
        Need(renewalNotBefore < renewalExpires &&
            (renewalExpires - renewalNotBefore).TotalSeconds <= maximumSeconds &&
            renewalNotBefore >= Stamp(release, "not_before") &&
            renewalExpires <= Stamp(release, "expires"), "Prazo de validade fora da delegação.");
        // dates false skips only this clock comparison. Every signature, binding and window rule
        // above still applies to stored receipts.
        Need(!dates || (renewalNotBefore <= DateTime.UtcNow &&
            DateTime.UtcNow < renewalExpires), "Referência de validade expirada ou ainda não válida.");
    }

    /// <summary>
    /// Limits what the previous root may still authenticate. The version must parse and print back
    /// identically, so 0.08.1 fails. It must be at or below 0.8.120, compared numerically (0.8.5 is
    /// below 0.8.120), and release_counter must lie between MinimumCounter and 920 inclusive.
    /// </summary>
    static bool LegacyInstalledRelease(Dictionary<string, object> manifest) {
        Version version;
        string text = Text(manifest, "version");
        return Version.TryParse(text, out version) && version.ToString() == text &&
            version.CompareTo(new Version("0.8.120")) <= 0 &&
            Number(manifest, "release_counter") >= MinimumCounter &&
            Number(manifest, "release_counter") <= 920;
    }

    // O relógio local só é comparado com not_before/expires quando dates é
    // verdadeiro; recibos já instalados são lidos sem essa verificação.
    static Dictionary<string, object> Manifest(byte[] envelope, bool dates) {
        // Verification order: envelope shape, a payload of at most 1 MiB and a 384-byte signature,
        // then RSA-SHA256 against the current root. New installs and --verify pass dates true, so
        // only stored receipts reach the retry with the previous root. The payload is then
        // strictly parsed and checked field by field, and Records at the end validates the file
        // list, so callers only read from the returned manifest.
        Dictionary<string, object> freshness;
        Dictionary<string, object> value = ReleaseEnvelope(envelope, out freshness);
        byte[] payload = Convert.FromBase64String(Text(value, "payload"));
        byte[] signature = Convert.FromBase64String(Text(value, "signature"));
        Need(payload.Length <= 1024 * 1024 && signature.Length == 384, "Assinatura inválida.");
        bool verified = false;
        bool legacyVerified = false;
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) {
            rsa.PersistKeyInCsp = false;
            rsa.FromXmlString(PublicKey);
            verified = rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature);
            if (!verified && !dates) {
                rsa.FromXmlString(LegacyPublicKey);
                legacyVerified = rsa.VerifyData(
                    payload, CryptoConfig.MapNameToOID("SHA256"), signature);
            }
        }
        Need(verified || legacyVerified, "Assinatura do instalador recusada.");
        Dictionary<string, object> m = StrictObj(payload);
        // A raiz anterior só assina a última versão já instalada. Não pode emitir
        // uma atualização nova: somente reparar/desinstalar esse mesmo recibo.
        Need(!legacyVerified || LegacyInstalledRelease(m),
            "A raiz anterior só autentica recibos instalados até 0.8.120 / contador 920.");
        // Schema 2 must list the extra renewal field and is checked against freshness below. Any
        // other value must list exactly the nine schema-1 fields, equal 1 and come without
        // freshness. A schema-2 payload without freshness reaches Freshness with null and fails
        // there.
        long schemaVersion = Number(m, "schema");
        if (schemaVersion == 2) {
            Keys(m, "schema", "product", "channel", "version", "release_counter",
                "not_before", "expires", "archive", "files", "renewal");
        } else {
            Keys(m, "schema", "product", "channel", "version", "release_counter",
                "not_before", "expires", "archive", "files");
            Need(schemaVersion == 1 && freshness == null, "Schema/validade incompatível.");
        }
        Need(Text(m, "product") == "Imperio.AION" && Text(m, "channel") == "pilot",
            "Produto/canal inválido.");
        // The version must be 0.x.y with one to three digits per part. That also makes it a single
        // plain path component for the versions and receipts folders.
        Need(Regex.IsMatch(Text(m, "version"), "^0\\.[0-9]{1,3}\\.[0-9]{1,3}$") &&
            Number(m, "release_counter") >= MinimumCounter, "Versão inválida ou antiga.");
        DateTime notBefore = Stamp(m, "not_before");
        DateTime expires = Stamp(m, "expires");
        // The ordering check runs even when dates is false, so an inverted window is refused for
        // stored receipts too.
        Need(notBefore < expires && (!dates || (notBefore <= DateTime.UtcNow &&
            DateTime.UtcNow < expires)), "Referência expirada ou ainda não válida.");
        // 365*24*60*60 is 31536000 seconds, the longest window a schema-2 root authorization may
        // span.
        if (schemaVersion == 2) {
            TimeSpan lifetime = expires - notBefore;
            Need(lifetime.TotalSeconds <= 365 * 24 * 60 * 60,
                "Autorização raiz excede 365 dias.");
            Freshness(freshness, payload, m, dates);
        }
        // The archive name must be one portable component, since a slash is refused. The size must
        // be 1 to MaxZip bytes. The prefix must end with a slash and have a portable body, so a
        // bare slash fails, because trimming leaves an empty path. Extract strips this prefix from
        // entry names to get relative paths.
        Dictionary<string, object> archive = Obj(m["archive"]);
        Keys(archive, "name", "size", "sha256", "prefix");
        Portable(Text(archive, "name"));
        Need(!Text(archive, "name").Contains("/"), "Nome ZIP inválido.");
        Need(Number(archive, "size") > 0 && Number(archive, "size") <= MaxZip &&
            Regex.IsMatch(Text(archive, "sha256"), "^[a-f0-9]{64}$"), "ZIP inválido.");
        string prefix = Text(archive, "prefix");
        Need(prefix.EndsWith("/"), "Raiz ZIP inválida.");
        Portable(prefix.TrimEnd('/'));
        Records(m);
        return m;
    }

    /// <summary>
    /// Builds the path-to-record map that every inventory check uses. Keys are compared
    /// case-insensitively, so two paths differing only in case count as duplicates. Limits: 2000
    /// entries, MaxFile per file and MaxTotal in sum. The main executable must be present at the
    /// top level. No path may also be a parent folder of another; records for both a and a/b would
    /// need a to be both a file and a directory.
    /// </summary>
    static Dictionary<string, Dictionary<string, object>> Records(Dictionary<string, object> m) {
        object[] files = m["files"] as object[];
        Need(files != null && files.Length > 0 && files.Length <= 2000, "Inventário inválido.");
        Dictionary<string, Dictionary<string, object>> records =
            new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        foreach (object item in files) {
            Dictionary<string, object> f = Obj(item);
            Keys(f, "path", "size", "sha256");
            string path = Portable(Text(f, "path"));
            long size = Number(f, "size");
            Need(size >= 0 && size <= MaxFile &&
                Regex.IsMatch(Text(f, "sha256"), "^[a-f0-9]{64}$") && !records.ContainsKey(path),
                "Registro inválido/duplicado.");
            records.Add(path, f);
            total += size;
        }
        Need(total <= MaxTotal && records.ContainsKey("imperioaion.exe"), "Inventário incompleto/excessivo.");
        foreach (string path in records.Keys) {
            string parent = path;
            while (parent.Contains("/")) {
                parent = parent.Substring(0, parent.LastIndexOf('/'));
                Need(!records.ContainsKey(parent), "Alias arquivo/pasta.");
            }
        }
        return records;
    }

    /// <summary>
    /// Checks one existing path against the protected policy. The path may not be a reparse point,
    /// and its owner must be in Writers. The DACL must be non-null and hold only plain allow or
    /// deny ACEs; other ACE kinds are refused, since the rule loop below reasons only about plain
    /// entries. Every allow rule that applies to the object itself and grants any write-like right
    /// must go to a Writers SID.
    /// </summary>
    static void Acl(string path) {
        Plain(path);
        FileSystemSecurity security = Directory.Exists(path)
            ? (FileSystemSecurity)Directory.GetAccessControl(path)
            : File.GetAccessControl(path);
        SecurityIdentifier owner = (SecurityIdentifier)security.GetOwner(typeof(SecurityIdentifier));
        Need(Array.IndexOf(Writers, owner.Value) >= 0, "Proprietário não protegido: " + path);
        RawSecurityDescriptor descriptor = new RawSecurityDescriptor(
            security.GetSecurityDescriptorBinaryForm(), 0);
        Need(descriptor.DiscretionaryAcl != null, "DACL nula.");
        foreach (GenericAce ace in descriptor.DiscretionaryAcl) {
            Need(ace is CommonAce && (ace.AceType == AceType.AccessAllowed ||
                ace.AceType == AceType.AccessDenied),
                "ACE avançada não validada.");
        }
        AuthorizationRuleCollection rules = security.GetAccessRules(
            true, true, typeof(SecurityIdentifier));
        // A DACL with no rules is refused, as is a null one.
        Need(rules.Count > 0, "DACL vazia/nula.");
        foreach (FileSystemAccessRule rule in rules) {
            // Deny rules can only narrow access and need no check. Inherit-only rules do not apply
            // to this object, though they are still met when the child that inherits them is
            // checked.
            if (rule.AccessControlType != AccessControlType.Allow || (
                    rule.PropagationFlags & PropagationFlags.InheritOnly) != 0) continue;
            // Any of data, append, attribute, delete, permission or ownership changes, or a
            // generic write or all bit, counts as writing. Example: an allow of Modify for Users
            // includes WriteData and fails unless Users is in Writers; ReadAndExecute alone
            // passes.
            bool writes = (rule.FileSystemRights & (FileSystemRights.WriteData
                | FileSystemRights.AppendData | FileSystemRights.WriteExtendedAttributes
                | FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.WriteAttributes
                | FileSystemRights.Delete | FileSystemRights.ChangePermissions
                | FileSystemRights.TakeOwnership)) != 0 ||
                (rule.FileSystemRights & (GenericWrite | GenericAll)) != 0;
            if (!writes) continue;
            Need(Array.IndexOf(Writers,
                ((SecurityIdentifier)rule.IdentityReference).Value) >= 0,
                "Permissão de escrita não protegida: " + path);
        }
    }

    /// <summary>
    /// Applies Acl to a directory and everything below it. Acl and Plain refuse a junction before
    /// Directory.Exists could treat it as a folder, so the walk never follows a link out of the
    /// tree.
    /// </summary>
    static void TreeAcl(string path) {
        Acl(path);
        foreach (string child in Directory.GetFileSystemEntries(path)) {
            Plain(child);
            if (Directory.Exists(child)) TreeAcl(child); else Acl(child);
        }
    }

    /// <summary>
    /// Builds a directory descriptor that turns on protection and copies no inherited entries.
    /// Administrators is the owner, LocalSystem and Administrators get full control, and Users gets
    /// read-and-execute, all inheriting to subfolders and files. Each SID granted write here is in
    /// Writers, so a tree built this way passes Acl.
    /// </summary>
    static DirectorySecurity ProtectedAcl() {
        DirectorySecurity security = new DirectorySecurity();
        security.SetAccessRuleProtection(true, false);
        security.SetOwner(new SecurityIdentifier("S-1-5-32-544"));
        foreach (string writer in new[] { "S-1-5-18", "S-1-5-32-544" }) {
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(writer),
                FileSystemRights.FullControl, InheritanceFlags.ContainerInherit |
                    InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        }
        security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier("S-1-5-32-545"),
            FileSystemRights.ReadAndExecute, InheritanceFlags.ContainerInherit |
                InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        return security;
    }

    /// <summary>
    /// Replaces the descriptor of one path with the protected policy. A directory gets
    /// ProtectedAcl; a file gets the same grants without inheritance flags, which apply only to
    /// containers. Plain runs first, so a link is refused rather than having its target resealed.
    /// </summary>
    static void Seal(string path) {
        Plain(path);
        if (Directory.Exists(path)) { Directory.SetAccessControl(path, ProtectedAcl()); return; }
        FileSecurity security = new FileSecurity();
        security.SetAccessRuleProtection(true, false);
        security.SetOwner(new SecurityIdentifier("S-1-5-32-544"));
        foreach (string writer in new[] { "S-1-5-18", "S-1-5-32-544" }) {
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(writer),
                FileSystemRights.FullControl, AccessControlType.Allow));
        }
        security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier("S-1-5-32-545"),
            FileSystemRights.ReadAndExecute, AccessControlType.Allow));
        File.SetAccessControl(path, security);
    }

    /// <summary>
    /// Seals a path and then each entry below it, parent before children.
    /// </summary>
    static void SealTree(string path) {
        Seal(path);
        if (Directory.Exists(path)) {
            foreach (string child in Directory.GetFileSystemEntries(path)) SealTree(child);
        }
    }

    /// <summary>
    /// The known-folder GUID is the Program Files folder. The string is copied to managed memory
    /// before the shell allocation is freed in finally.
    /// </summary>
    static string ProgramFiles() {
        IntPtr value;
        int result = SHGetKnownFolderPath(
            new Guid("6D809377-6AF0-444B-8957-A3773F02200E"), 0, IntPtr.Zero, out value);
        Need(result == 0, "Program Files indisponível.");
        try { return Marshal.PtrToStringUni(value); }
        finally { Marshal.FreeCoTaskMem(value); }
    }

    /// <summary>
    /// Reads a whole file of at most 2 MiB after refusing links on the path and each ancestor. The
    /// share mode lets other readers in but no writers while the file is open. Read is called in a
    /// loop because one call may return fewer bytes than requested. A file that shrinks mid-read
    /// ends with a short count and is refused.
    /// </summary>
    static byte[] ReadSmall(string path) {
        PlainAncestors(path);
        using (FileStream stream = new FileStream(
                   path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
            Need(stream.Length <= 2 * 1024 * 1024, "Arquivo excede limite.");
            byte[] result = new byte[stream.Length];
            int offset = 0, count;
            while (offset < result.Length && (count = stream.Read(
                       result, offset, result.Length - offset)) > 0) offset += count;
            Need(offset == result.Length, "Leitura incompleta.");
            return result;
        }
    }

    /// <summary>
    /// Walks from the full path up to the drive root, calling Plain at each level. Example: C:\a\b
    /// checks C:\a\b, then C:\a, then C:\, where GetParent returns null. Every level must exist,
    /// since Plain throws on a missing path.
    /// </summary>
    static void PlainAncestors(string path) {
        string check = Path.GetFullPath(path);
        // O próprio caminho também não pode ser link/junction: CreateFile seguiria
        // o ponto de nova análise se a validação ocorresse apenas nos ancestrais.
        while (!string.IsNullOrEmpty(check)) {
            Plain(check);
            DirectoryInfo parent = Directory.GetParent(check);
            if (parent == null) break;
            check = parent.FullName;
        }
    }

    /// <summary>
    /// protect true switches the per-entry check from Plain to the full Acl policy. Launch uses it,
    /// and so do Inspect and LauncherInfo outside test mode; extraction, reinstall and rollback
    /// check content with Plain only.
    /// </summary>
    static void Inventory(string root, Dictionary<string, object> manifest, bool protect = false) {
        InventoryCore(root, manifest, protect ? (Action<string>)Acl : Plain);
    }

    /// <summary>
    /// Proves a folder holds exactly the manifest's files. Each directory on disk must be an
    /// ancestor of some recorded file. Each file must be recorded with a matching size and SHA-256.
    /// The matched count must equal the record count, so missing files fail too. Example: a/b/c.dll
    /// admits folders a/b and a, so an empty extra folder or stray file anywhere is refused. Size
    /// is compared before hashing, so a wrong-sized file is refused without being read.
    /// </summary>
    static void InventoryCore(string root, Dictionary<string, object> manifest, Action<string> validate) {
        validate(root);
        Dictionary<string, Dictionary<string, object>> records = Records(manifest);
        HashSet<string> directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        HashSet<string> matched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string path in records.Keys) {
            string parent = path;
            while (parent.Contains("/")) {
                parent = parent.Substring(0, parent.LastIndexOf('/'));
                directories.Add(parent);
            }
        }
        Stack<string> pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count > 0) {
            string current = pending.Pop();
            foreach (string entry in Directory.GetFileSystemEntries(current)) {
                validate(entry);
                // Removing root.Length + 1 characters drops the root and its separator, so root
                // must be passed without a trailing separator. The result is converted to the
                // manifest's forward-slash form.
                string relative = entry.Substring(root.Length + 1).Replace('\\', '/');
                if (Directory.Exists(entry)) {
                    Need(directories.Contains(relative), "Diretório extra não autenticado: " + relative);
                    pending.Push(entry);
                    continue;
                }
                Need(records.ContainsKey(relative), "Arquivo extra não autenticado: " + relative);
                Dictionary<string, object> expected = records[relative];
                Need(new FileInfo(entry).Length == Number(expected, "size") &&
                    HashFile(entry) == Text(expected, "sha256"), "Arquivo alterado: " + relative);
                matched.Add(relative);
            }
        }
        Need(matched.Count == records.Count, "Arquivos autenticados ausentes.");
    }

    /// <summary>
    /// Checks what decides which version runs: no links from the drive root down to the install
    /// root, and Acl on the root, versions, receipts and installed.json. Each of these must exist,
    /// since Acl reads its attributes.
    /// </summary>
    static void ActiveHeaderAcl(string root) {
        PlainAncestors(root);
        Acl(root);
        foreach (string name in new[] { "versions", "receipts", "installed.json" })
            Acl(Path.Combine(root, name));
    }

    /// <summary>
    /// Extracts a verified ZIP into a new staging folder. The whole file must first match the
    /// manifest's size and hash, and then Preflight checks the end record. Each entry must be a
    /// regular file under the prefix, recorded, seen once, of the recorded size and at most 100
    /// times its compressed size. Outputs use CreateNew, so nothing existing is overwritten. Writes
    /// are bounded by the bytes actually read, and each file is re-hashed. Inventory then checks
    /// the finished tree.
    /// </summary>
    static void Extract(FileStream input, string target, Dictionary<string, object> m) {
        Dictionary<string, object> archive = Obj(m["archive"]);
        Need(input.Length == Number(archive, "size"), "Tamanho ZIP divergente.");
        Need(Hash(input) == Text(archive, "sha256"), "SHA256 ZIP divergente.");
        // Hash read the stream to its end and Preflight seeks near the end, so the position is
        // reset before each later reader.
        input.Position = 0;
        Preflight(input);
        input.Position = 0;
        Dictionary<string, Dictionary<string, object>> records = Records(m);
        HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        // leaveOpen is true, so disposing the archive leaves the caller's FileStream open.
        using (ZipArchive zip = new ZipArchive(input, ZipArchiveMode.Read, true)) {
            Need(zip.Entries.Count <= 4000, "ZIP contém entradas em excesso.");
            foreach (ZipArchiveEntry entry in zip.Entries) {
                // Directory entries are refused, so every folder is implied by a file path, the
                // same way InventoryCore derives folders.
                Need(!entry.FullName.EndsWith("/"), "Use ZIP sem entradas de diretórios explícitas.");
                Need(entry.FullName.StartsWith(Text(archive, "prefix"),
                    StringComparison.Ordinal), "ZIP fora da raiz.");
                string relative = Portable(entry.FullName.Substring(Text(archive, "prefix").Length));
                Need(seen.Add(relative) && records.ContainsKey(relative), "ZIP extra/duplicado.");
                // The high 16 bits of the external attributes carry a Unix mode for archives made
                // on Unix. The file-type part must be 0 (none recorded) or 0x8000 (regular file),
                // which excludes symlinks. Bit 0x400 is the Windows reparse-point attribute.
                int mode = (entry.ExternalAttributes >> 16) & 0xf000;
                Need((mode == 0 || mode == 0x8000) && (entry.ExternalAttributes & 0x400) == 0,
                    "ZIP especial/link.");
                Dictionary<string, object> record = records[relative];
                // Example: a 1,000,000-byte entry needs at least 10,000 compressed bytes. Max(1,
                // ...) keeps a zero compressed length from making the bound zero, so an empty file
                // still passes.
                Need(entry.Length == Number(record, "size") && !(entry.Length >
                    Math.Max(1, entry.CompressedLength) * 100L), "Expansão ZIP inválida.");
                string destination = Child(target, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                using (Stream source = entry.Open())
                using (FileStream output = new FileStream(
                           destination, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    byte[] buffer = new byte[65536];
                    long written = 0;
                    int count;
                    while ((count = source.Read(buffer, 0, buffer.Length)) > 0) {
                        written += count;
                        total += count;
                        // Both limits count bytes actually read, so a stream yielding more than
                        // its declared length stops here whatever the header claims.
                        Need(written <= entry.Length && total <= MaxTotal,
                            "Expansão ZIP excedeu limite.");
                        output.Write(buffer, 0, count);
                    }
                    // Fewer bytes than declared means the entry stream ended early. Flush(true)
                    // pushes the data to disk before the file is re-hashed.
                    Need(written == entry.Length, "ZIP truncado.");
                    output.Flush(true);
                }
                Need(HashFile(destination) == Text(record, "sha256"),
                    "Conteúdo extraído divergente.");
            }
            Need(seen.Count == records.Count, "ZIP incompleto.");
        }
        Inventory(target, m, false);
    }

    /// <summary>
    /// Finds the ZIP end record by scanning backward through the last 65,557 bytes, which is the
    /// 22-byte record plus the largest 65,535-byte comment. It looks for signature 0x06054b50 with
    /// a comment length that reaches exactly to the end of file. The archive must then be
    /// single-disk with agreeing entry counts, 1 to 2000 entries, and a central directory of at
    /// most 2 MiB ending exactly where the record starts.
    /// </summary>
    static void Preflight(FileStream input) {
        int tail = (int)Math.Min(input.Length, 65557L);
        byte[] buffer = new byte[tail];
        input.Position = input.Length - tail;
        int read = 0, count;
        while (read < tail && (count = input.Read(buffer, read, tail - read)) > 0) read += count;
        Need(read == tail, "Índice ZIP truncado.");
        int endOffset = -1;
        for (int i = tail - 22; i >= 0; i--) {
            if (BitConverter.ToUInt32(buffer, i) != 0x06054b50) continue;
            int length = BitConverter.ToUInt16(buffer, i + 20);
            // For a file without a comment, the record is the last 22 bytes: i = tail - 22 and
            // length 0 give i + 22 + 0 == tail.
            if (i + 22 + length == tail) { endOffset = i; break; }
        }
        Need(endOffset >= 0, "Índice ZIP ausente.");
        int entries = BitConverter.ToUInt16(buffer, endOffset + 10);
        uint directorySize = BitConverter.ToUInt32(buffer, endOffset + 12);
        uint directoryOffset = BitConverter.ToUInt32(buffer, endOffset + 16);
        Need(BitConverter.ToUInt16(buffer, endOffset + 4) == 0 &&
            BitConverter.ToUInt16(buffer, endOffset + 6) == 0 &&
            BitConverter.ToUInt16(buffer, endOffset + 8) == entries &&
            entries > 0 && entries <= 2000,
            "ZIP multidisco/ZIP64/excessivo.");
        // Example: a 1,000-byte ZIP with no comment has its record at offset 978, so a 200-byte
        // central directory must start at offset 778.
        Need(directorySize <= 2 * 1024 * 1024 &&
            (long)directoryOffset + directorySize == input.Length - tail + endOffset,
            "Índice ZIP fora do limite.");
    }

    /// <summary>
    /// Returns the highest release_counter among stored receipts, and never less than
    /// MinimumCounter, after re-verifying each receipt with dates off. A receipt carrying the
    /// candidate's counter must hold the same signed payload bytes, and the candidate's renewal
    /// counter may not be lower. An equal renewal counter needs identical freshness bytes. Example:
    /// receipts at 900 and 910 give 910, so a candidate at 905 is refused, and 910 passes only as
    /// that same release.
    /// </summary>
    static long InstalledCounter(string root, Dictionary<string, object> candidate,
            byte[] candidateEnvelope) {
        string folder = Path.Combine(root, "receipts");
        if (!Directory.Exists(folder)) return MinimumCounter;
        long max = MinimumCounter;
        foreach (string file in Directory.GetFiles(folder, "*.install")) {
            byte[] raw = ReadSmall(file);
            Dictionary<string, object> previous = Manifest(raw, false);
            if (Number(previous, "release_counter") == Number(candidate, "release_counter")) {
                Need(HashBytes(ReleasePayload(raw)) ==
                    HashBytes(ReleasePayload(candidateEnvelope)),
                    "Contador reutilizado com outro conteúdo.");
                long oldRenewal = RenewalCounter(raw);
                long newRenewal = RenewalCounter(candidateEnvelope);
                Need(newRenewal >= oldRenewal, "Regressão de validade recusada.");
                if (newRenewal == oldRenewal) Need(FreshnessDigest(raw) ==
                    FreshnessDigest(candidateEnvelope),
                    "Contador de validade reutilizado com outro conteúdo.");
            }
            max = Math.Max(max, Number(previous, "release_counter"));
        }
        return max;
    }

    /// <summary>
    /// Writes to a uniquely named temp file beside the target, flushes it to disk, then swaps it
    /// in: File.Replace when the target exists, File.Move otherwise. A failure while writing leaves
    /// the target untouched, since only the temp file has been written so far.
    /// </summary>
    static void Atomic(string path, byte[] bytes) {
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        using (FileStream file = new FileStream(
                   temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
            file.Write(bytes, 0, bytes.Length);
            file.Flush(true);
        }
        if (File.Exists(path)) File.Replace(temp, path, null);
        else File.Move(temp, path);
    }

    /// <summary>
    /// A using statement over null is legal C# and disposes nothing, so test runs skip the HUD
    /// mutex while real runs hold it for the whole install.
    /// </summary>
    static void Install(string zip, string metadata, string root, bool test) {
        using (test ? null : ClaimClosedMonitor()) InstallCore(zip, metadata, root, test);
    }

    /// <summary>
    /// Installs one verified release. The manifest is checked with dates before the file system is
    /// touched. A real install then verifies ACLs on Program Files and the install tree; a test
    /// install needs a marker file. The lock file stays open exclusively for the rest. A new
    /// version is extracted into staging and moved into versions only after its receipt is written.
    /// An existing version is re-inventoried, and only its receipt may be upgraded. installed.json
    /// is written last.
    /// </summary>
    static void InstallCore(string zip, string metadata, string root, bool test) {
        // Test mode refuses elevation, so a test folder is written with ordinary rights. The real
        // branch below demands elevation.
        Need(!test || !Administrator(), "O teste isolado não deve ser executado como administrador.");
        byte[] envelope = ReadSmall(metadata);
        Dictionary<string, object> m = Manifest(envelope, true);
        string programRoot;
        if (!test) {
            Need(Administrator(), "A instalação protegida exige administrador.");
            programRoot = ProgramFiles();
            Acl(programRoot);
            root = Path.Combine(programRoot, "ImperioAION");
            // An existing root must already satisfy the policy before anything is added. A new
            // root is created with ProtectedAcl, and both cases are checked again on the next
            // line.
            if (Directory.Exists(root)) TreeAcl(root);
            else Directory.CreateDirectory(root, ProtectedAcl());
            TreeAcl(root);
        } else {
            root = Path.GetFullPath(root);
            PlainAncestors(root);
            Need(File.Exists(Path.Combine(root, ".imperio-local-test")),
                "Pasta de teste sem marcador explícito.");
        }
        string version = Text(m, "version");
        string versions = Path.Combine(root, "versions");
        string receipts = Path.Combine(root, "receipts");
        string staging = Path.Combine(root, "staging");
        Directory.CreateDirectory(versions);
        Directory.CreateDirectory(receipts);
        Directory.CreateDirectory(staging);
        // The three subfolders are resealed right after creation, so they carry the protected
        // descriptor regardless of what they inherited.
        if (!test) { Seal(versions); Seal(receipts); Seal(staging); }
        // Manter o handle evita instalações paralelas.
        using (FileStream installLock = new FileStream(Path.Combine(root, "install.lock"),
                   FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) {
            // The lock file itself is sealed so it gets the same descriptor as the rest of the
            // tree.
            if (!test) Seal(Path.Combine(root, "install.lock"));
            // The counter check runs under the lock, so the set of receipts cannot change between
            // this check and the writes below.
            Need(Number(m, "release_counter") >= InstalledCounter(root, m, envelope),
                "Regressão de versão recusada.");
            string target = Path.Combine(versions, version);
            string receipt = Path.Combine(receipts, version + ".install");
            if (Directory.Exists(target)) {
                Inventory(target, m, false);
                // Um lote pode ser instalado por um ZIP de migração e, depois,
                // atualizar somente validade/catálogo. Ambos provam o mesmo
                // conteúdo; apenas a assinatura mais nova pode ser promovida.
                if (File.Exists(receipt)) {
                    byte[] oldRaw = ReadSmall(receipt);
                    // Re-verifies the stored receipt before comparing its payload hash, so only a
                    // receipt that still verifies can vouch for the folder.
                    Manifest(oldRaw, false);
                    Need(HashBytes(ReleasePayload(oldRaw)) ==
                        HashBytes(ReleasePayload(envelope)),
                        "Versão existente não corresponde à referência.");
                    // A receipt is replaced only by a strictly higher renewal counter; an equal
                    // counter keeps the stored file.
                    if (RenewalCounter(envelope) > RenewalCounter(oldRaw)) {
                        Atomic(receipt, envelope);
                        if (!test) Seal(receipt);
                    }
                } else {
                    // The version folder exists without a receipt; the inventory above has just
                    // proved its content matches, so this receipt is written.
                    Atomic(receipt, envelope);
                    if (!test) Seal(receipt);
                }
            } else {
                // A random staging subfolder keeps a failed extraction out of versions. The later
                // move stays inside the same root and volume, so it is a rename.
                string temp = Path.Combine(staging, Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(temp);
                PlainAncestors(zip);
                using (FileStream input = new FileStream(
                           zip, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                    Extract(input, temp, m);
                }
                // The staged tree is sealed and checked before the move, so it already carries the
                // protected descriptor when it enters versions.
                if (!test) { SealTree(temp); TreeAcl(temp); }
                // The receipt is written before the folder is moved, so once the version folder
                // exists, its signed receipt exists too.
                Atomic(receipt, envelope);
                if (!test) Seal(receipt);
                Directory.Move(temp, target);
            }
            string state = Path.Combine(root, "installed.json");
            string previous = null;
            // Reinstalling the active version keeps its stored previous, while switching versions
            // records the old active one. Example: active 0.8.5 with previous 0.8.4; installing
            // 0.8.6 stores previous 0.8.5, and reinstalling 0.8.5 keeps 0.8.4.
            if (File.Exists(state)) {
                Dictionary<string, object> old = Obj(Json.DeserializeObject(
                    Encoding.UTF8.GetString(ReadSmall(state))));
                string oldVersion = Text(old, "version");
                previous = oldVersion == version
                    ? (old.ContainsKey("previous") ? old["previous"] as string : null)
                    : oldVersion;
            }
            Dictionary<string, object> installed = new Dictionary<string, object> {
                { "schema", 1 },
                { "version", version },
                { "release_counter", Number(m, "release_counter") },
                { "previous", previous },
                { "accepted_at", DateTime.UtcNow.ToString("o") }
            };
            // The product registration and maintenance copy are refreshed before the state file
            // changes, on real installs only.
            if (!test) RegisterProduct(root, version);
            Atomic(state, Encoding.UTF8.GetBytes(Json.Serialize(installed)));
            // A last TreeAcl over the whole root checks everything written during this run.
            if (!test) { Seal(state); TreeAcl(root); }
            Console.WriteLine("PASS · instalação autenticada · " + version + " · " +
                Records(m).Count + " arquivos · " + root);
        }
    }

    static void Rollback(string root, bool test) {
        using (test ? null : ClaimClosedMonitor()) RollbackCore(root, test);
    }

    /// <summary>
    /// Swaps the active version with the recorded previous one, under the same lock file as
    /// install. previous must match the version pattern and have a receipt that still verifies with
    /// dates off and names it, and its folder must pass Inventory. Then the two values trade
    /// places. Example: active 0.8.6 with previous 0.8.5 becomes active 0.8.5 with previous 0.8.6,
    /// so a second rollback returns.
    /// </summary>
    static void RollbackCore(string root, bool test) {
        Need(!test || !Administrator(), "Teste isolado exige usuário comum.");
        if (!test) {
            Need(Administrator(), "Recuperação protegida exige administrador.");
            root = Path.Combine(ProgramFiles(), "ImperioAION");
            TreeAcl(root);
        } else {
            root = Path.GetFullPath(root);
            PlainAncestors(root);
            Need(File.Exists(Path.Combine(root, ".imperio-local-test")), "Marcador de teste ausente.");
        }
        using (FileStream installLock = new FileStream(Path.Combine(root, "install.lock"),
                   FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) {
        string state = Path.Combine(root, "installed.json");
        Dictionary<string, object> current = Obj(Json.DeserializeObject(
            Encoding.UTF8.GetString(ReadSmall(state))));
        string version = Text(current, "version");
        // Text refuses a null or missing previous, so a state without one stops here with a
        // refusal.
        string previous = Text(current, "previous");
        Need(Regex.IsMatch(previous, "^0\\.[0-9]{1,3}\\.[0-9]{1,3}$"), "Sem versão anterior recuperável.");
        Dictionary<string, object> manifest = Manifest(ReadSmall(Path.Combine(
            root, "receipts", previous + ".install")), false);
        Need(Text(manifest, "version") == previous, "Recibo de recuperação divergente.");
        Inventory(Path.Combine(root, "versions", previous), manifest, false);
        current["version"] = previous;
        current["release_counter"] = Number(manifest, "release_counter");
        current["previous"] = version;
        Atomic(state, Encoding.UTF8.GetBytes(Json.Serialize(current)));
        if (!test) Seal(state);
        Console.WriteLine("PASS · recuperação autenticada · " + previous);
        }
    }

    /// <summary>
    /// Accepts only an absolute drive-letter path to a .json file of 1 to 16384 bytes. It may not
    /// contain control characters, the characters &lt;&gt;"|?*, a colon after the drive (which
    /// excludes alternate data streams) or . and .. components, and no link may lie along it.
    /// Double quotes are excluded because the result is later wrapped in quotes on the child's
    /// command line.
    /// </summary>
    static string CityRecoveryPath(string value) {
        Need(value != null && value.Length > 0 && value.Length <= 1024 &&
            Regex.IsMatch(value, @"^[A-Za-z]:[\\/].*\.json$", RegexOptions.IgnoreCase),
            "Use um arquivo JSON local com caminho absoluto.");
        foreach (char c in value) Need(c >= 32 && "<>\"|?*".IndexOf(c) < 0,
            "Caminho de recuperação inválido.");
        Need(value.Substring(2).IndexOf(':') < 0 &&
            !Regex.IsMatch(value, @"(^|[\\/])\.\.?([\\/]|$)"), "Caminho de recuperação inválido.");
        string full = Path.GetFullPath(value);
        PlainAncestors(full);
        FileInfo info = new FileInfo(full);
        Need(info.Exists && info.Length > 0 && info.Length <= 16384,
            "Arquivo de recuperação ausente ou excede o limite.");
        return full;
    }

    /// <summary>
    /// Checks the active install before running it. ACLs on root, versions, receipts and
    /// installed.json are verified. The state's version and counter must match its signed receipt,
    /// and the version folder is inventoried under the full Acl policy. Without execute it stops
    /// there, which serves --verify-installed. With execute it refuses elevation, requires counter
    /// 858 or later, and starts the checked executable with the current user's SID as
    /// --expected-user-sid.
    /// </summary>
    static void Launch(bool execute, bool background = false, bool capture = false,
            string cityRecovery = null) {
        string root = Path.Combine(ProgramFiles(), "ImperioAION");
        ActiveHeaderAcl(root);
        Dictionary<string, object> state = Obj(Json.DeserializeObject(
            Encoding.UTF8.GetString(ReadSmall(Path.Combine(root, "installed.json")))));
        string version = Text(state, "version");
        Need(Regex.IsMatch(version, "^0\\.[0-9]{1,3}\\.[0-9]{1,3}$"), "Estado inválido.");
        // The receipt's ACL is checked before its bytes are read, so its content is only
        // considered once its protection is confirmed.
        Acl(Path.Combine(root, "receipts", version + ".install"));
        Dictionary<string, object> manifest = Manifest(ReadSmall(Path.Combine(
            root, "receipts", version + ".install")), false);
        Need(Text(manifest, "version") == version && Number(manifest, "release_counter") ==
            Number(state, "release_counter"), "Estado e assinatura divergem.");
        string target = Path.Combine(root, "versions", version);
        Inventory(target, manifest, true);
        if (execute) {
            Need(!Administrator(), "Abra o atualizador normalmente para manter a identidade da sua conta.");
            Need(Number(manifest, "release_counter") >= 858,
                "Atualize para 0.8.58 para continuar com este atualizador.");
            if (cityRecovery != null) {
                // Version compares part by part numerically, so 0.8.99 is below 0.8.107, unlike a
                // string comparison.
                Need(!background && !capture && new Version(version) >= new Version("0.8.107"),
                    "Instale a versão 0.8.107 ou mais recente antes de recuperar as ordens.");
                cityRecovery = CityRecoveryPath(cityRecovery);
            }
            // Espera o mutex da HUD sair de cena antes de decidir se pode ou não
            // abrir a nova execução.
            if (capture) {
                // At most 50 polls 100 ms apart, about 5 seconds; the loop ends early once
                // MonitorRunning returns false.
                string captureState;
                for (int wait = 0; wait < 50 && MonitorRunning(out captureState); wait++)
                    Thread.Sleep(100);
            }
            string monitorState;
            // A background launch stays silent when the HUD is already running, while a foreground
            // launch is refused with a message.
            if (background && MonitorRunning(out monitorState)) return;
            Need(!MonitorRunning(out monitorState), "O Império AION já está aberto. Feche-o pela HUD antes de abrir outra versão.");
            string sid = WindowsIdentity.GetCurrent().User.Value;
            ProcessStartInfo start = new ProcessStartInfo(Path.Combine(target, "imperioaion.exe"),
                "--expected-user-sid " + sid + (capture ? " --auto-capture" : "") +
                    (cityRecovery == null ? "" : " --recuperar-ordens-continente " +
                    Quote(cityRecovery))) {
                UseShellExecute = !background, CreateNoWindow = background, WorkingDirectory = target
            };
            // The runas verb asks Windows for elevation and is honored only with shell execute,
            // which is enabled exactly when not in background mode.
            if (!background) start.Verb = "runas";
            using (Process child = Process.Start(start)) {
                // Only the recovery run waits for the child and checks its exit code; ordinary
                // launches return once the process starts.
                if (cityRecovery != null) {
                    Need(child != null, "Não foi possível iniciar a recuperação.");
                    child.WaitForExit();
                    Need(child.ExitCode == 0,
                        "A recuperação de ordens foi recusada. Consulte a mensagem ou o " +
                        "diagnóstico do aplicativo.");
                }
            }
        }
        Console.WriteLine("PASS · versão instalada autenticada · " + version);
    }

    /// <summary>
    /// Prints one JSON status object. A failure inside the try becomes status corrupted, with the
    /// exception message as reason. A missing root prints status missing. A checked install prints
    /// installed with version and counter, and launch_supported when the counter is at least 858.
    /// The HUD probe runs outside the try and is skipped in test mode.
    /// </summary>
    static void Inspect(string root, bool test) {
        string monitorState = "test-isolated";
        bool running = !test && MonitorRunning(out monitorState);
        Dictionary<string, object> result = new Dictionary<string, object> {
            { "status", "missing" },
            { "version", null },
            { "counter", null },
            { "running", running },
            { "running_state", monitorState },
            { "authenticated", false },
            { "launch_supported", false },
            { "reason", null }
        };
        try {
            if (!test) root = Path.Combine(ProgramFiles(), "ImperioAION");
            else root = Path.GetFullPath(root);
            // Only a path that is neither folder nor file counts as missing; a file at this path
            // goes on and is reported as corrupted.
            if (!Directory.Exists(root) && !File.Exists(root)) {
                Console.WriteLine(Json.Serialize(result));
                return;
            }
            if (test) {
                PlainAncestors(root);
                Need(File.Exists(Path.Combine(root, ".imperio-local-test")),
                    "Pasta de teste sem marcador explícito.");
            } else {
                ActiveHeaderAcl(root);
            }
            Dictionary<string, object> state = Obj(Json.DeserializeObject(
                Encoding.UTF8.GetString(ReadSmall(Path.Combine(root, "installed.json")))));
            Keys(state, "schema", "version", "release_counter", "previous", "accepted_at");
            Need(Number(state, "schema") == 1, "Estado instalado inválido.");
            string version = Text(state, "version");
            Need(Regex.IsMatch(version, "^0\\.[0-9]{1,3}\\.[0-9]{1,3}$"),
                "Versão instalada inválida.");
            if (!test) Acl(Path.Combine(root, "receipts", version + ".install"));
            Dictionary<string, object> manifest = Manifest(ReadSmall(Path.Combine(
                root, "receipts", version + ".install")), false);
            Need(Text(manifest, "version") == version &&
                Number(manifest, "release_counter") == Number(state, "release_counter"),
                "Estado e recibo assinado divergem.");
            Inventory(Path.Combine(root, "versions", version), manifest, !test);
            result["status"] = "installed";
            result["version"] = version;
            result["counter"] = Number(manifest, "release_counter");
            result["authenticated"] = true;
            result["launch_supported"] = Number(manifest, "release_counter") >= 858;
        } catch (Exception exception) {
            result["status"] = "corrupted";
            result["reason"] = exception.Message;
        }
        Console.WriteLine(Json.Serialize(result));
    }

    /// <summary>
    /// Runs the same state, receipt and inventory checks as Launch, with installed.json parsed
    /// strictly. It then requires the update executable to be among the manifest records and prints
    /// its path, resolved through Child so it stays inside the version folder.
    /// </summary>
    static void LauncherInfo(string root, bool test) {
        if (!test) {
            root = Path.Combine(ProgramFiles(), "ImperioAION");
            ActiveHeaderAcl(root);
        } else {
            root = Path.GetFullPath(root);
            PlainAncestors(root);
            Need(File.Exists(Path.Combine(root, ".imperio-local-test")),
                "Pasta de teste sem marcador explícito.");
        }
        Dictionary<string, object> state = StrictObj(ReadSmall(Path.Combine(root, "installed.json")));
        Keys(state, "schema", "version", "release_counter", "previous", "accepted_at");
        Need(Number(state, "schema") == 1, "Estado instalado inválido.");
        string version = Text(state, "version");
        Need(Regex.IsMatch(version, "^0\\.[0-9]{1,3}\\.[0-9]{1,3}$"),
            "Versão instalada inválida.");
        if (!test) Acl(Path.Combine(root, "receipts", version + ".install"));
        Dictionary<string, object> manifest = Manifest(ReadSmall(Path.Combine(
            root, "receipts", version + ".install")), false);
        Need(Text(manifest, "version") == version &&
            Number(manifest, "release_counter") == Number(state, "release_counter"),
            "Estado e recibo assinado divergem.");
        string target = Path.Combine(root, "versions", version);
        Inventory(target, manifest, !test);
        Need(Records(manifest).ContainsKey("imperioaion-update.exe"),
            "Esta versão ainda não contém o iniciador autenticado.");
        Console.WriteLine(Json.Serialize(new Dictionary<string, object> {
            { "status", "VERIFIED_LAUNCHER" }, { "version", version },
            { "path", Child(target, "imperioaion-update.exe") }
        }));
    }

    /// <summary>
    /// Embedding the current user's SID gives each account its own watcher mutex and stop event in
    /// the session namespace.
    /// </summary>
    static string WatchName(string suffix) {
        return @"Local\ImperioAionGameWatch-" +
            WindowsIdentity.GetCurrent().User.Value + "-" + suffix;
    }

    /// <summary>
    /// Any size, parse, key or type problem yields false, so the watcher stays off unless the file
    /// has exactly three boolean keys and the game-launch key is true.
    /// </summary>
    static bool GameWatchPreference(byte[] raw) {
        try {
            Need(raw.Length <= 4096, "Preferência excede limite.");
            Dictionary<string, object> value = StrictObj(raw);
            Keys(value, "start_windows", "start_menu", "open_with_aion2");
            foreach (object item in value.Values) Need(item is bool, "Preferência inválida.");
            return (bool)value["open_with_aion2"];
        } catch { return false; }
    }

    /// <summary>
    /// Reads the preference from the current user's local application data; a missing or unreadable
    /// file yields false.
    /// </summary>
    static bool GameWatchEnabled() {
        try { return GameWatchPreference(ReadSmall(Path.Combine(CurrentLocalData(),
            "ImperioBDO-Atualizador", "install-preferences.json"))); }
        catch { return false; }
    }

    /// <summary>
    /// Three-state probe: true when a process with either image name exists, false when none does,
    /// and null when enumeration throws. Each returned Process object is disposed.
    /// </summary>
    static bool? Aion2Running() {
        try {
            bool present = false;
            foreach (string name in new[] { "aion2", "aion2-win64-shipping" }) {
                Process[] processes = Process.GetProcessesByName(name);
                try { if (processes.Length > 0) present = true; }
                finally { foreach (Process process in processes) process.Dispose(); }
            }
            return present;
        } catch (Win32Exception) { return null; }
        catch (InvalidOperationException) { return null; }
    }

    /// <summary>
    /// Edge detector that fires once per game session. Observe returns true on the first sighting
    /// after an absence of at least 4 seconds of the caller's clock. An unknown reading resets the
    /// absence timer without firing. Example: present at 0 s fires, and present at 2 s does not.
    /// Absent at 10 s and 14 s re-arms it, so present at 16 s fires again. Absent at 10 s then
    /// present at 12 s does not re-arm.
    /// </summary>
    sealed class GameWatchPolicy {
        /// <summary>
        /// absentSince is -1 while no absence is being timed; handled stays true from one firing
        /// until a long enough absence.
        /// </summary>
        bool handled; double absentSince = -1;
        public bool Observe(bool? present, double seconds) {
            if (present == null) { absentSince = -1; return false; }
            if (present.Value) {
                absentSince = -1;
                if (handled) return false;
                handled = true;
                return true;
            }
            if (absentSince < 0) absentSince = seconds;
            if (seconds - absentSince >= 4) handled = false;
            return false;
        }
    }

    /// <summary>
    /// Accepts only versions\&lt;x.y.z&gt;\game-watch\ followed by the watcher executable name
    /// under root, compared case-insensitively after normalizing. Raw input containing .. or
    /// forward slashes is refused, and any exception yields false.
    /// </summary>
    static bool WatcherPath(string path, string root) {
        try {
            string full = Path.GetFullPath(path);
            string versions = Path.Combine(Path.GetFullPath(root), "versions") + Path.DirectorySeparatorChar;
            if (!full.StartsWith(versions, StringComparison.OrdinalIgnoreCase)) return false;
            string[] parts = full.Substring(versions.Length).Split(Path.DirectorySeparatorChar);
            return parts.Length == 3 && Regex.IsMatch(parts[0], "^0\\.[0-9]{1,3}\\.[0-9]{1,3}$") &&
                parts[1].Equals("game-watch", StringComparison.OrdinalIgnoreCase) &&
                parts[2].Equals("imperio-game-watch.exe", StringComparison.OrdinalIgnoreCase) &&
                !path.Contains("..") && !path.Contains("/");
        } catch { return false; }
    }

    /// <summary>
    /// Resolves and proves the watcher executable of the active version. State and receipt are
    /// checked as in Launch. Acl covers the version folder, its game-watch folder and both watcher
    /// files, which must also match the manifest by size and hash. The path is returned only when
    /// WatcherPath accepts it as well.
    /// </summary>
    static string AuthenticatedWatchTarget() {
        string root = Path.Combine(ProgramFiles(), "ImperioAION");
        ActiveHeaderAcl(root);
        Dictionary<string, object> state = StrictObj(ReadSmall(
            Path.Combine(root, "installed.json")));
        Keys(state, "schema", "version", "release_counter", "previous", "accepted_at");
        Need(Number(state, "schema") == 1, "Estado inválido.");
        string version = Text(state, "version");
        Need(Regex.IsMatch(version, "^0\\.[0-9]{1,3}\\.[0-9]{1,3}$"), "Versão inválida.");
        string receipt = Path.Combine(root, "receipts", version + ".install");
        Acl(receipt);
        Dictionary<string, object> manifest = Manifest(ReadSmall(receipt), false);
        Need(Text(manifest, "version") == version && Number(manifest, "release_counter") ==
            Number(state, "release_counter"), "Estado e recibo divergem.");
        string target = Path.Combine(root, "versions", version);
        Acl(target);
        Acl(Path.Combine(target, "game-watch"));
        Dictionary<string, Dictionary<string, object>> records = Records(manifest);
        foreach (string name in new[] { "game-watch/imperio-game-watch.exe",
                "game-watch/imperio-game-watch.exe.config" }) {
            Need(records.ContainsKey(name), "Atualize o aplicativo antes de ativar Abrir junto do AION 2.");
            string file = Child(target, name);
            Acl(file);
            Dictionary<string, object> record = records[name];
            Need(new FileInfo(file).Length == Number(record, "size") &&
                HashFile(file) == Text(record, "sha256"), "Monitor do jogo alterado.");
        }
        string path = Path.Combine(target, "game-watch", "imperio-game-watch.exe");
        Need(WatcherPath(path, root), "Caminho do monitor inválido.");
        return path;
    }

    /// <summary>
    /// Refuses elevation so the per-user names built by WatchName match those the user's own
    /// watcher created.
    /// </summary>
    static void StopGameWatch() {
        Need(!Administrator(), "O monitor deve ser gerenciado pela sua conta sem elevação.");
        WaitForWatcherStop(WatchName("instance"), WatchName("stop"));
    }

    /// <summary>
    /// Each round sets the stop event if it exists, then probes the instance mutex, for at most 50
    /// rounds 100 ms apart, about 5 seconds. Not found (error 2) means the watcher has exited; any
    /// other open failure is refused. A mutex still present after the last round throws
    /// IOException.
    /// </summary>
    static void WaitForWatcherStop(string instanceName, string stopName) {
        for (int attempt = 0; attempt < 50; attempt++) {
            EventWaitHandle exitEvent;
            if (EventWaitHandle.TryOpenExisting(stopName, out exitEvent)) {
                using (exitEvent) exitEvent.Set();
            }

            IntPtr instance = OpenMutex(0x00100000, false, instanceName);
            if (instance == IntPtr.Zero) {
                Need(Marshal.GetLastWin32Error() == 2,
                    "Não foi possível consultar o monitor do jogo.");
                return;
            }
            CloseHandle(instance);
            Thread.Sleep(100);
        }
        throw new IOException("O monitor do jogo ainda está encerrando. Aguarde e tente novamente.");
    }

    /// <summary>
    /// Starts the checked watcher with no shell or window, and does nothing when the preference is
    /// off. Inherited variables that configure the .NET runtime or Python are removed first, so the
    /// child starts without them.
    /// </summary>
    static void StartGameWatch() {
        Need(!Administrator(), "O monitor do jogo não executa com elevação.");
        if (!GameWatchEnabled()) return;
        string target = AuthenticatedWatchTarget();
        ProcessStartInfo start = new ProcessStartInfo(target, "--watch-aion2") {
            UseShellExecute = false, CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(target)
        };
        List<string> runtimeSettings = new List<string>();
        foreach (string key in start.EnvironmentVariables.Keys) {
            string upper = key.ToUpperInvariant();
            if (upper.StartsWith("COR_") || upper.StartsWith("CORECLR_") ||
                    upper.StartsWith("COMPLUS_") || upper.StartsWith("DOTNET_") ||
                    upper.StartsWith("PYTHON") || upper == "DEVPATH" ||
                    upper == "APPDOMAIN_MANAGER_ASM" ||
                    upper == "APPDOMAIN_MANAGER_TYPE") runtimeSettings.Add(key);
        }
        // Keys are collected first and removed afterwards, because removing entries while
        // enumerating the collection would throw.
        foreach (string key in runtimeSettings) start.EnvironmentVariables.Remove(key);
        using (Process child = Process.Start(start))
            Need(child != null, "Não foi possível iniciar o monitor do jogo.");
    }

    /// <summary>
    /// Enabling needs a saved preference and a checked target. It stops any running watcher, writes
    /// the Run value as a quoted path plus the switch (260 characters at most), and starts the
    /// watcher. Disabling stops the watcher and deletes the value; the false flag tolerates a value
    /// that is already absent.
    /// </summary>
    static void ConfigureGameWatch(bool enabled) {
        Need(!Administrator(), "Salve esta opção normalmente pela sua conta.");
        if (enabled) {
            Need(GameWatchEnabled(), "Salve a opção antes de ativar o monitor.");
            string target = AuthenticatedWatchTarget();
            StopGameWatch();
            string command = Quote(target) + " --watch-aion2";
            // Mantém o vínculo ao SID atual: se outro usuário executar o binário,
            // o mutex dele é diferente e não impede a HUD desta instalação.
            Need(command.Length <= 260, "Caminho de inicialização muito longo.");
            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey)) {
                key.SetValue(GameWatchValue, command, Microsoft.Win32.RegistryValueKind.String);
            }
            StartGameWatch();
        } else {
            StopGameWatch();
            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey, true)) {
                if (key != null) key.DeleteValue(GameWatchValue, false);
            }
        }
        Console.WriteLine("PASS · monitor do AION 2 " + (enabled ? "ativado" : "desativado"));
    }

    /// <summary>
    /// Watcher loop started from the Run key. The running image must be the checked copy, and only
    /// the first instance per user continues. Every 2 seconds it ends if the preference is off,
    /// installed.json no longer names the version it runs from, or the stop event is set.
    /// Otherwise, when the game newly appears and the HUD is not running, it calls Launch and logs
    /// any refusal.
    /// </summary>
    static void WatchAion2() {
        Need(!Administrator(), "O monitor do jogo não deve executar elevado.");
        if (!GameWatchEnabled()) return;
        string process = Process.GetCurrentProcess().MainModule.FileName;
        string authenticated = AuthenticatedWatchTarget();
        Need(process.Equals(authenticated, StringComparison.OrdinalIgnoreCase),
            "Abra o monitor instalado e autenticado.");
        bool created;
        using (Mutex instance = new Mutex(false, WatchName("instance"), out created)) {
            if (!created) return;
            using (EventWaitHandle stop = new EventWaitHandle(
                       false, EventResetMode.ManualReset, WatchName("stop"))) {
                // Reset clears a signal left on an event that already existed, which would
                // otherwise end the loop at once.
                stop.Reset();
                GameWatchPolicy policy = new GameWatchPolicy();
                Stopwatch clock = Stopwatch.StartNew();
                while (!stop.WaitOne(0)) {
                    if (!GameWatchEnabled()) break;
                    try {
                        Dictionary<string, object> state = StrictObj(ReadSmall(Path.Combine(
                            ProgramFiles(), "ImperioAION", "installed.json")));
                        // Two GetDirectoryName steps turn ...\versions\V\game-watch\exe into
                        // ...\versions\V, whose name must still be the active version.
                        if (Text(state, "version") != new DirectoryInfo(
                            Path.GetDirectoryName(Path.GetDirectoryName(process))).Name) break;
                    } catch { break; }
                    string hudState;
                    if (policy.Observe(Aion2Running(), clock.Elapsed.TotalSeconds) &&
                        !MonitorRunning(out hudState)) {
                        try { Launch(true, false); }
                        catch (Exception exception) {
                            Console.Error.WriteLine("Abertura automática recusada: " +
                                exception.Message);
                        }
                    }
                    if (stop.WaitOne(2000)) break;
                }
            }
        }
    }

    /// <summary>
    /// Refuses embedded quotes, so the quoted value stays a single command-line argument.
    /// </summary>
    static string Quote(string value) {
        Need(!value.Contains("\""), "Caminho inválido.");
        return "\"" + value + "\"";
    }

    /// <summary>
    /// Values for the uninstall entry. UninstallString runs the maintenance copy of this tool with
    /// --uninstall-total, and DisplayIcon points at icon index 0 of the active version's
    /// executable.
    /// </summary>
    static Dictionary<string, object> Registration(string root, string version) {
        return new Dictionary<string, object> {
            { "DisplayName", "Império AION" },
            { "DisplayVersion", version },
            { "Publisher", "Zalrarix" },
            { "InstallLocation", root },
            { "DisplayIcon", Path.Combine(root, "versions", version, "imperioaion.exe") + ",0" },
            { "UninstallString", Quote(Path.Combine(root, "maintenance", "imperio-install.exe")) +
                " --uninstall-total" },
            { "URLInfoAbout", "https://hud.example/aion2" },
            { "HelpLink", "mailto:support@hud.example" },
            { "NoModify", 1 },
            { "NoRepair", 1 }
        };
    }

    /// <summary>
    /// Copies the running tool and its .config into root\maintenance under the protected policy,
    /// then writes the uninstall registry entry. An existing copy must pass Acl before it is
    /// overwritten, and each new copy is sealed. Only a real install calls it, before
    /// installed.json changes.
    /// </summary>
    static void RegisterProduct(string root, string version) {
        string source = Process.GetCurrentProcess().MainModule.FileName;
        string maintenance = Path.Combine(root, "maintenance");
        Directory.CreateDirectory(maintenance); Seal(maintenance);
        foreach (string suffix in new[] { "", ".config" }) {
            string currentFile = source + suffix;
            string destination = Path.Combine(
                maintenance, "imperio-install.exe" + suffix);
            PlainAncestors(currentFile);
            if (File.Exists(destination)) Acl(destination);
            Atomic(destination, File.ReadAllBytes(currentFile)); Seal(destination);
        }
        using (Microsoft.Win32.RegistryKey key =
                   Microsoft.Win32.Registry.LocalMachine.CreateSubKey(UninstallKey)) {
            foreach (KeyValuePair<string, object> value in Registration(root, version)) {
                key.SetValue(value.Key, value.Value);
            }
        }
    }

    /// <summary>
    /// Only IO or access exceptions whose HResult low word is one of the codes below are deferred
    /// to reboot; any other failure, such as a missing path, is rethrown.
    /// </summary>
    static bool CanDeferRemoval(Exception error) {
        int code = error.HResult & 0xffff;
        if (!(error is IOException || error is UnauthorizedAccessException)) return false;
        // 5=Access Denied, 32=Sharing Violation, 33=Lock Violation.
        return code == 5 || code == 32 || code == 33;
    }

    static void ScheduleRemoval(string path) {
        // Destino nulo com MOVEFILE_DELAY_UNTIL_REBOOT remove o caminho na
        // próxima reinicialização do Windows.
        if (!MoveFileEx(path, null, 0x00000004)) {
            // The error code is read right after the failing MoveFileEx call, before another call
            // can replace it.
            int error = Marshal.GetLastWin32Error();
            throw new IOException(
                "Não foi possível agendar a remoção de um arquivo em uso. Reinicie o " +
                "Windows e tente desinstalar novamente.\n\n" + path + "\n" +
                new Win32Exception(error).Message);
        }
    }

    /// <summary>
    /// Returns false when the path was deleted now and true when it was scheduled. With a null
    /// schedule, as in test runs and user-data removal, every failure propagates.
    /// </summary>
    static bool DeleteOrSchedule(
            string path, Action<string> remove, Action<string> schedule) {
        try { remove(path); return false; }
        catch (IOException error) {
            if (schedule == null || !CanDeferRemoval(error)) throw;
        } catch (UnauthorizedAccessException error) {
            if (schedule == null || !CanDeferRemoval(error)) throw;
        }
        schedule(path);
        return true;
    }

    /// <summary>
    /// Deletes a path depth-first and returns how many items were scheduled rather than deleted. A
    /// folder still holding scheduled children cannot be deleted now, so it is scheduled as well.
    /// The running tool and its .config are scheduled rather than deleted. The recursive call
    /// passes the trimmed boundary as root, so each level checks against the same boundary.
    /// </summary>
    static int RemoveTree(
            string path, string root, string self, Action<string> schedule) {
        string target = Path.GetFullPath(path);
        string boundary = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        // The boundary check must happen before ACL changes or deletion. A
        // malformed enumeration result outside the product folder must never be
        // made writable and modified simply because control returned here.
        Need(target.StartsWith(boundary + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase),
            "Remoção fora da instalação recusada.");
        // A link is refused before Directory.Exists, so the recursion never enters a junction.
        Plain(target);
        int removed = 0;
        if (Directory.Exists(target)) {
            foreach (string child in Directory.GetFileSystemEntries(target))
                removed += RemoveTree(child, boundary, self, schedule);
            // Emptiness is checked again after the recursion, because children that were only
            // scheduled are still present.
            if (Directory.GetFileSystemEntries(target).Length == 0) {
                if (DeleteOrSchedule(target, Directory.Delete, schedule)) removed++;
            } else {
                Need(schedule != null, "A pasta de teste contém arquivos em uso.");
                schedule(target); removed++;
            }
        } else if (string.Equals(target, self, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(target, self + ".config", StringComparison.OrdinalIgnoreCase)) {
            // O executável em uso e seu runtime config não podem ser apagados
            // agora; sua remoção é agendada para a reinicialização.
            Need(schedule != null, "O teste não pode agendar a remoção do desinstalador.");
            schedule(target); removed++;
        } else {
            if (DeleteOrSchedule(target, File.Delete, schedule)) removed++;
        }
        return removed;
    }

    /// <summary>
    /// Walks the whole tree before anything is deleted, refusing a link anywhere and more than
    /// 100,000 entries, so such a tree is refused before any entry is touched.
    /// </summary>
    static void PreflightRemoval(string root) {
        PlainAncestors(root);
        Need(Directory.Exists(root), "A pasta de remoção não é um diretório.");
        Stack<string> directories = new Stack<string>();
        directories.Push(root);
        int entries = 0;
        while (directories.Count > 0) {
            foreach (string entry in Directory.GetFileSystemEntries(directories.Pop())) {
                Need(++entries <= 100000, "Instalação excessiva.");
                Plain(entry);
                if (Directory.Exists(entry)) directories.Push(entry);
            }
        }
    }

    /// <summary>
    /// Returns false only when the root is absent. A link, or a file at that path, throws instead,
    /// so a missing install is told apart from a wrong one.
    /// </summary>
    static bool RemovalRootExists(string root) {
        FileAttributes attributes;
        try { attributes = File.GetAttributes(root); }
        catch (FileNotFoundException) { return false; }
        catch (DirectoryNotFoundException) { return false; }
        Need((attributes & FileAttributes.ReparsePoint) == 0,
            "Link/junction na raiz de remoção recusado.");
        Need((attributes & FileAttributes.Directory) != 0,
            "A raiz da instalação não é uma pasta.");
        return true;
    }

    /// <summary>
    /// Accepts a kernel-driver service (type 1) only when its image points into this install. The
    /// path may be quoted and prefixed with \??\ or \\?\. It must then be an absolute drive path
    /// without quotes or dot components, and after normalizing it must be the capture driver file
    /// in the _internal vendor folder of a version directory under root.
    /// </summary>
    static bool DriverBelongsToInstall(string image, string root, uint type) {
        if (type != 1 || string.IsNullOrWhiteSpace(image)) return false;
        string candidate = image.Trim();
        if (candidate.StartsWith("\"")) {
            if (!candidate.EndsWith("\"") || candidate.Length < 3) return false;
            candidate = candidate.Substring(1, candidate.Length - 2);
        }
        if (candidate.StartsWith(@"\??\", StringComparison.Ordinal) ||
                candidate.StartsWith(@"\\?\", StringComparison.Ordinal))
            candidate = candidate.Substring(4);
        if (!Regex.IsMatch(candidate, @"^[A-Za-z]:[\\/]") || candidate.Contains("\"") ||
                Regex.IsMatch(candidate, @"(^|[\\/])\.\.?([\\/]|$)")) return false;
        try {
            candidate = Path.GetFullPath(candidate);
            string versions = Path.GetFullPath(root).TrimEnd('\\') + @"\versions\";
            return candidate.StartsWith(versions, StringComparison.OrdinalIgnoreCase) &&
                Regex.IsMatch(candidate.Substring(versions.Length),
                    @"^0\.[0-9]{1,3}\.[0-9]{1,3}\\_internal\\vendor\\windivert\\WinDivert64\.sys$",
                    RegexOptions.IgnoreCase);
        } catch (ArgumentException) { return false; }
        catch (NotSupportedException) { return false; }
        catch (PathTooLongException) { return false; }
    }

    /// <summary>
    /// Runs the delete callback only for a driver that belongs to this install and reports whether
    /// it did.
    /// </summary>
    static bool MarkOwnedDriver(string image, string root, uint type, Action remove) {
        if (!DriverBelongsToInstall(image, root, type)) return false;
        remove();
        return true;
    }

    static IOException DriverRemovalError() {
        return new IOException(
            "Não foi possível remover o registro do componente de captura.\n" +
            new Win32Exception(Marshal.GetLastWin32Error()).Message);
    }

    /// <summary>
    /// Opens the service with DELETE (0x10000) and SERVICE_QUERY_CONFIG (0x0001). Not found (1060)
    /// or already marked for deletion (1072) returns false. QueryServiceConfig runs twice: first
    /// with no buffer, which must fail with 122 (insufficient buffer) and report a size from the
    /// struct size up to 8192, then into a buffer of that size. Handles and the buffer are released
    /// in nested finally blocks, innermost first.
    /// </summary>
    static bool RemoveOwnedDriver(string root) {
        // A desinstalação nunca remove recursos que o produto não possua.
        IntPtr manager = OpenSCManager(null, null, 0x00000001);
        if (manager == IntPtr.Zero) throw DriverRemovalError();
        try {
            IntPtr service = OpenService(manager, "WinDivert", 0x10000 | 0x0001);
            if (service == IntPtr.Zero) {
                int lastError = Marshal.GetLastWin32Error();
                if (lastError == 1060 || lastError == 1072) return false;
                throw DriverRemovalError();
            }
            try {
                uint configSize;
                bool queried = QueryServiceConfig(service, IntPtr.Zero, 0, out configSize);
                Need(!queried && Marshal.GetLastWin32Error() == 122 &&
                    configSize >= Marshal.SizeOf(typeof(ServiceConfig)) &&
                    configSize <= 8192, "Configuração do driver inválida.");
                IntPtr buffer = Marshal.AllocHGlobal((int)configSize);
                try {
                    if (!QueryServiceConfig(service, buffer, configSize, out configSize))
                        throw DriverRemovalError();
                    ServiceConfig config = (ServiceConfig)Marshal.PtrToStructure(
                        buffer, typeof(ServiceConfig));
                    string image = Marshal.PtrToStringUni(config.binary);
                    // image is already a managed string at this point. The delete callback runs
                    // while the service handle is still open, and 1072 counts as success.
                    return MarkOwnedDriver(image, root, config.type, delegate {
                        if (!DeleteService(service) && Marshal.GetLastWin32Error() != 1072)
                            throw DriverRemovalError();
                    });
                } finally { Marshal.FreeHGlobal(buffer); }
            } finally { CloseServiceHandle(service); }
        } finally { CloseServiceHandle(manager); }
    }

    /// <summary>
    /// Removes the install folder and, when asked, the owned driver service, then the uninstall
    /// entry, and returns the number of items left for reboot. Real runs need elevation and check
    /// ACLs. Test runs need the marker and no elevation, and cannot schedule, so anything in use
    /// fails them. The tree is preflighted before the driver is touched. A removed driver adds one
    /// pending item, matching the restart message.
    /// </summary>
    static int UninstallCore(string root, bool test, bool removeOwnedDriver = false) {
        Need(!test || !Administrator(), "O teste de remoção exige usuário comum.");
        if (!test) {
            Need(Administrator(), "A remoção exige autorização do Windows.");
            root = Path.Combine(ProgramFiles(), "ImperioAION");
            if (RemovalRootExists(root)) TreeAcl(root);
        } else {
            root = Path.GetFullPath(root);
            PlainAncestors(root);
            Need(File.Exists(Path.Combine(root, ".imperio-local-test")),
                "Marcador de teste ausente.");
        }
        bool hasRoot = RemovalRootExists(root);
        if (hasRoot) PreflightRemoval(root);
        bool driver = !test && removeOwnedDriver && RemoveOwnedDriver(root);
        // Without a folder the registry entry is still removed on real runs, so a stale listing
        // can be cleared.
        if (!hasRoot) {
            if (!test) Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(
                UninstallKey, false);
            return driver ? 1 : 0;
        }
        // Full path of the running tool, which RemoveTree schedules instead of deleting; null in
        // tests, where nothing is scheduled.
        string self = test ? null : Path.GetFullPath(
            Process.GetCurrentProcess().MainModule.FileName);
        int pending = driver ? 1 : 0;
        Action<string> scheduled = test ? (Action<string>)null : ScheduleRemoval;
        foreach (string entry in Directory.GetFileSystemEntries(root))
            pending += RemoveTree(entry, root, self, scheduled);
        if (Directory.GetFileSystemEntries(root).Length == 0) {
            if (DeleteOrSchedule(root, Directory.Delete, scheduled)) pending++;
        } else {
            Need(scheduled != null, "A pasta de teste contém arquivos em uso.");
            scheduled(root); pending++;
        }
        if (!test) Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(
            UninstallKey, false);
        Console.WriteLine(removeOwnedDriver
            ? "PASS · etapa protegida processada · a conta original concluirá a limpeza dos dados"
            : "PASS · desinstalação processada · dados pessoais preservados");
        if (pending > 0) Console.WriteLine("REINICIAR · " + pending +
            " arquivos/pastas em uso com remoção agendada");
        return pending;
    }

    /// <summary>
    /// CSIDL 0x001c is the current user's local application data folder, written into a
    /// caller-supplied buffer.
    /// </summary>
    static string CurrentLocalData() {
        StringBuilder path = new StringBuilder(32768);
        Need(SHGetFolderPath(IntPtr.Zero, 0x001c, IntPtr.Zero, 0, path) == 0,
            "A pasta local da sua conta está indisponível.");
        return Path.GetFullPath(path.ToString());
    }

    /// <summary>
    /// Both folders are built with Child, so each sits directly under localData, and localData's
    /// ancestors are checked for links first.
    /// </summary>
    static string[] UserDataRoots(string localData) {
        PlainAncestors(localData);
        return new[] {
            Child(localData, "ImperioAION"),
            Child(localData, "ImperioBDO-Atualizador")
        };
    }

    /// <summary>
    /// Absent roots are skipped, since Plain throws not-found for them; a root that exists must
    /// pass the full link and size preflight.
    /// </summary>
    static void PreflightUserData(string localData) {
        foreach (string root in UserDataRoots(localData)) {
            try { Plain(root); }
            catch (FileNotFoundException) { continue; }
            catch (DirectoryNotFoundException) { continue; }
            PreflightRemoval(root);
        }
    }

    /// <summary>
    /// Deletes both user-data folders as the unelevated account that owns them. A first pass clears
    /// the read-only attribute on every entry, because File.Delete refuses read-only files.
    /// RemoveTree then deletes with no scheduling, so any file in use throws and stops the cleanup.
    /// </summary>
    static void RemoveCurrentUserData(string localData) {
        Need(!Administrator(), "A limpeza dos dados deve executar na conta original, sem elevação.");
        PreflightUserData(localData);
        foreach (string root in UserDataRoots(localData)) {
            if (!Directory.Exists(root)) continue;
            Stack<string> directories = new Stack<string>();
            directories.Push(root);
            while (directories.Count > 0) {
                string current = directories.Pop();
                PlainAncestors(current);
                FileAttributes attributes = File.GetAttributes(current);
                if ((attributes & FileAttributes.ReadOnly) != 0) {
                    File.SetAttributes(current, attributes & ~FileAttributes.ReadOnly);
                }
                if (Directory.Exists(current)) foreach (string child in Directory.GetFileSystemEntries(current)) {
                    directories.Push(child);
                }
            }
            foreach (string child in Directory.GetFileSystemEntries(root)) {
                RemoveTree(child, root, null, null);
            }
            Directory.Delete(root);
        }
    }

    /// <summary>
    /// Stops the watcher. The app's Run value is deleted only when its command starts with a quoted
    /// path inside the install folder, while the watcher's value is deleted in any case. Shortcuts
    /// pointing into the install are then removed.
    /// </summary>
    static void CleanupCurrentUserIntegration() {
        Need(!Administrator(), "A limpeza da conta original não deve executar com elevação.");
        StopGameWatch();
        using (Microsoft.Win32.RegistryKey run = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey, true)) {
            if (run != null) {
                string command = run.GetValue("ImperioAION") as string;
                string installRoot = Path.Combine(ProgramFiles(), "ImperioAION") + Path.DirectorySeparatorChar;
                if (command != null && command.StartsWith("\"" + installRoot,
                        StringComparison.OrdinalIgnoreCase)) {
                    run.DeleteValue("ImperioAION", false);
                }
                run.DeleteValue(GameWatchValue, false);
            }
        }
        CleanupLinks();
    }

    /// <summary>
    /// Refuses to run from inside either user-data folder that the total uninstall is about to
    /// delete.
    /// </summary>
    static bool TotalUninstallerLocationAllowed(string own, string localData) {
        string full = Path.GetFullPath(own);
        foreach (string root in UserDataRoots(localData)) {
            if (full.StartsWith(root + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase)) return false;
        }
        return true;
    }

    /// <summary>
    /// Unelevated first stage of total removal. It checks user data and the tool's own location,
    /// stops the watcher, relaunches itself elevated with --uninstall-total-confirmed and waits.
    /// Exit 0 (all removed) or 10 (some scheduled) goes on to the per-user cleanup this account
    /// alone can do. A start failure or any other code restarts the watcher. Returns 2 when user
    /// cleanup fails after the program was removed.
    /// </summary>
    static int UninstallTotal() {
        Need(!Administrator(),
            "Abra o desinstalador normalmente, sem Executar como administrador. " +
            "Ele solicitará a autorização do Windows e apagará os dados da conta que o iniciou.");
        string localData = CurrentLocalData();
        PreflightUserData(localData);
        string own = Process.GetCurrentProcess().MainModule.FileName;
        Need(TotalUninstallerLocationAllowed(own, localData),
            "Extraia este utilitário para Downloads ou outra pasta fora dos dados do Império AION antes de executá-lo.");
        ProcessStartInfo start = new ProcessStartInfo(
            own, "--uninstall-total-confirmed") {
            UseShellExecute = true, Verb = "runas",
            WorkingDirectory = Path.GetDirectoryName(own)
        };
        StopGameWatch();
        int result;
        try {
            using (Process child = Process.Start(start)) {
                child.WaitForExit(); result = child.ExitCode;
            }
        } catch {
            StartGameWatch();
            throw;
        }
        // Codes 0 and 10 mean the elevated stage removed or scheduled the program, so the watcher
        // is restarted only for other codes.
        switch (result) {
        case 0: break;
        case 10: break;
        default: StartGameWatch(); break;
        }
        switch (result) {
        case 0: case 10:
            try { CleanupCurrentUserIntegration(); RemoveCurrentUserData(localData); }
            catch (Exception error) {
                MessageBox.Show(
                    "O programa foi removido ou agendado, mas a limpeza dos dados locais ainda não terminou.\n\n" +
                    "Feche o launcher, reinicie o Windows e execute este utilitário novamente.\n\n" +
                    error.Message,
                    "Desinstalação total incompleta", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return 2;
            }
            MessageBox.Show(result == 10
                ? "Desinstalação total preparada.\n\nConfigurações, sessões, exportações da pasta do aplicativo, cache, atalhos e inicialização desta conta foram removidos. Reinicie o Windows para concluir a remoção dos arquivos em uso e do registro do driver pertencente ao aplicativo."
                : "Desinstalação total concluída.\n\nO programa e os dados locais desta conta foram removidos.",
                "Império AION", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 0;
        default:
            return result;
        }
    }

    /// <summary>
    /// Uses the shell COM object through late binding to read each candidate shortcut's target. A
    /// shortcut is deleted only when its target resolves inside the install folder, so a same-named
    /// shortcut to elsewhere is kept. COM references are released in finally blocks.
    /// </summary>
    static void CleanupLinks() {
        Type shellType = Type.GetTypeFromProgID("WScript.Shell");
        // Se o Windows não fornecer mais essa API, não declare limpeza completa:
        // um atalho potencialmente perigoso ficaria órfão em silêncio.
        Need(shellType != null, "O Windows não disponibilizou a verificação dos atalhos. " +
            "A limpeza da conta ainda não foi concluída.");
        object shell = Activator.CreateInstance(shellType);
        try {
            foreach (string folder in new[] {
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Environment.GetFolderPath(Environment.SpecialFolder.Programs)
            }) {
                foreach (string name in new[] { "Império AION.lnk", "Império AION · teste.lnk" }) {
                    string path = Path.Combine(folder, name);
                    if (!File.Exists(path)) continue;
                    Plain(path);
                    object shortcut = null;
                    try {
                        shortcut = shellType.InvokeMember("CreateShortcut",
                            System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { path });
                        string target = (string)shortcut.GetType().InvokeMember("TargetPath",
                            System.Reflection.BindingFlags.GetProperty, null, shortcut, null);
                        if (Path.GetFullPath(target).StartsWith(
                                Path.Combine(ProgramFiles(), "ImperioAION") + Path.DirectorySeparatorChar,
                                StringComparison.OrdinalIgnoreCase)) File.Delete(path);
                    } finally { if (shortcut != null) Marshal.ReleaseComObject(shortcut); }
                }
            }
        } finally { Marshal.ReleaseComObject(shell); }
    }

    /// <summary>
    /// Elevated second stage. It returns 2 while the HUD mutex exists and asks for confirmation
    /// with No as default, returning 3 on anything but Yes. Then it holds the HUD mutex, refuses
    /// while another process runs an image from under the install folder, and calls UninstallCore.
    /// Total mode returns 10 when items remain for reboot, so the parent can tell partial from full
    /// removal.
    /// </summary>
    static int UninstallConfirmed(bool total = false) {
        Need(Administrator(), "A remoção exige autorização do Windows.");
        string state;
        if (MonitorRunning(out state)) {
            MessageBox.Show("Feche o Império AION pelo X da HUD e tente novamente.",
                "Império AION", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 2;
        }
        string question = total
            ? "Remover totalmente o Império AION?\n\n" +
              "Serão removidos: todas as versões instaladas, configurações da HUD, personagens, " +
              "histórico de conclusões, sessões, diagnósticos, exportações da pasta do aplicativo, " +
              "cache do launcher, atalhos e inicialização da conta que abriu o desinstalador.\n\n" +
              "Esta exclusão dos dados é definitiva. Arquivos copiados para outras pastas e dados de outras contas não serão apagados."
            : "Remover o Império AION deste computador?\n\nSeus dados, configurações e exportações serão preservados.";
        if (MessageBox.Show(question, total ? "Desinstalação total do Império AION" : "Desinstalar Império AION",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return 3;
        int pending;
        using (ClaimClosedMonitor()) {
        string root = Path.Combine(ProgramFiles(), "ImperioAION") + Path.DirectorySeparatorChar;
        string own = Process.GetCurrentProcess().MainModule.FileName;
        foreach (Process process in Process.GetProcesses()) {
            using (process) {
                if (process.Id == Process.GetCurrentProcess().Id) continue;
                string path = null;
                // Processes whose main module cannot be read are skipped rather than refused.
                try { path = process.MainModule.FileName; }
                catch (Win32Exception) { continue; }
                catch (InvalidOperationException) { continue; }
                Need(!BlocksUninstall(root, own, path),
                    "Feche o aplicativo e o atualizador antes de desinstalar.");
            }
        }
        pending = UninstallCore(null, false, total);
        }
        if (total) return pending > 0 ? 10 : 0;
        MessageBox.Show(pending > 0
            ? "Desinstalação preparada.\n\nReinicie o Windows para concluir a remoção dos arquivos em uso, incluindo componentes de captura e do desinstalador. Seus dados foram preservados."
            : "Império AION removido.\n\nSeus dados foram preservados.",
            "Império AION", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return 0;
    }

    /// <summary>
    /// True when an image path lies under root and is not this tool itself. Example: with root
    /// C:\P\App, C:\P\App\v\x.exe blocks, while C:\P\AppX\a.exe does not, because of the added
    /// separator.
    /// </summary>
    static bool BlocksUninstall(string root, string self, string path) {
        return path != null && path.StartsWith(
            root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(path, self, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// STAThread gives the single-threaded apartment that message boxes and the shell COM object
    /// use. Main dispatches on exact argument count and switch and refuses everything else. Exit
    /// codes: 0 success, 2 refusal, 3 cancelled elevation or declined confirmation, and 10 from
    /// total removal when items remain for reboot.
    /// </summary>
    [STAThread]
    static int Main(string[] args) {
        // A failure to switch console output to UTF-8 is ignored, and output continues in the
        // default encoding.
        try { Console.OutputEncoding = new UTF8Encoding(false); }
        catch (IOException) { }
        try {
            if (args.Length == 1 && args[0] == "--watch-aion2") {
                WatchAion2(); return 0;
            }
            if (args.Length == 2 && args[0] == "--configure-game-watch" &&
                    (args[1] == "enable" || args[1] == "disable")) {
                ConfigureGameWatch(args[1] == "enable"); return 0;
            }
            if (args.Length == 4 && args[0] == "--test-uninstall-process") {
                Console.WriteLine(BlocksUninstall(Path.GetFullPath(args[1]),
                    Path.GetFullPath(args[2]), Path.GetFullPath(args[3])) ? "BLOCK" : "ALLOW");
                return 0;
            }
            if (args.Length == 1 && (args[0] == "--uninstall" || args[0] == "--uninstall-total"))
                return UninstallTotal();
            if (args.Length == 1 && args[0] == "--uninstall-total-confirmed") {
                Need(Administrator(), "Autorize a remoção no Windows.");
                return UninstallConfirmed(true);
            }
            if (args.Length == 1 && args[0] == "--uninstall-confirmed") {
                Need(Administrator(), "Autorize a remoção no Windows.");
                return UninstallConfirmed(false);
            }
            if (args.Length == 2 && args[0] == "--test-uninstall") {
                UninstallCore(args[1], true, false);
                return 0;
            }
            if (args.Length == 3 && args[0] == "--test-registration") {
                Need(Regex.IsMatch(args[2], "^0\\.[0-9]{1,3}\\.[0-9]{1,3}$"),
                    "Versão inválida.");
                Console.WriteLine(Json.Serialize(Registration(
                    Path.GetFullPath(args[1]), args[2])));
                return 0;
            }
            if (args.Length == 1 && args[0] == "--launch-background") {
                Launch(true, true, false);
                return 0;
            }
            if (args.Length == 1 && args[0] == "--launch-capture") {
                Launch(true, false, true);
                return 0;
            }
            if (args.Length == 2 && args[0] == "--launch-city-recovery") {
                Launch(true, false, false, args[1]);
                return 0;
            }
            if (args.Length == 1 && args[0] == "--inspect-installed") {
                Inspect(null, false);
                return 0;
            }
            if (args.Length == 2 && args[0] == "--test-inspect-installed") {
                Inspect(args[1], true);
                return 0;
            }
            if (args.Length == 1 && args[0] == "--launcher-info") {
                LauncherInfo(null, false);
                return 0;
            }
            if (args.Length == 2 && args[0] == "--test-launcher-info") {
                LauncherInfo(args[1], true);
                return 0;
            }
            if (args.Length == 1 && (args[0] == "--launch" || args[0] == "--verify-installed")) {
                Launch(args[0] == "--launch");
                return 0;
            }
            if (args.Length == 1 && args[0] == "--rollback") {
                Rollback(null, false);
                return 0;
            }
            if (args.Length == 2 && args[0] == "--test-rollback") {
                Rollback(args[1], true);
                return 0;
            }
            // Checks the manifest with dates and the ZIP's size and hash without installing or
            // extracting anything.
            if (args.Length == 3 && args[0] == "--verify") {
                Dictionary<string, object> manifest = Manifest(ReadSmall(args[2]), true);
                PlainAncestors(args[1]);
                using (FileStream input = new FileStream(
                           args[1], FileMode.Open, FileAccess.Read, FileShare.Read)) {
                    Need(input.Length == Number(Obj(manifest["archive"]), "size") &&
                        Hash(input) == Text(Obj(manifest["archive"]), "sha256"), "ZIP divergente.");
                }
                Console.WriteLine("PASS · assinatura RSA e ZIP · " + Text(manifest, "version"));
                return 0;
            }
            if (args.Length == 4 && args[0] == "--test-install") {
                Install(args[1], args[2], args[3], true);
                return 0;
            }
            if (args.Length == 3 && args[0] == "--install") {
                Install(args[1], args[2], null, false);
                return 0;
            }
            throw new InvalidDataException("Use o imperiobdo.exe para baixar e instalar a atualização.");
        } catch (Win32Exception elevation) {
            // 1223 is the Win32 cancelled code, reported when the user declines the elevation
            // prompt; it maps to exit code 3.
            if (elevation.NativeErrorCode == 1223) {
                Console.Error.WriteLine("PERMISSAO_CANCELADA");
                return 3;
            }
            Console.Error.WriteLine("RECUSADO · " + elevation.Message);
            return 2;
        } catch (Exception exception) {
            // Errors from uninstall switches are also shown in a message box, in addition to the
            // console line.
            if (args.Length > 0 && args[0].StartsWith("--uninstall", StringComparison.Ordinal)) {
                MessageBox.Show(
                    exception.Message,
                    "Não foi possível desinstalar",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning
                );
            }
            Console.Error.WriteLine("RECUSADO · " + exception.Message);
            return 2;
        }
    }
}
