/*
 * Exercises the installer assembly in two ways: command-line modes are run by launching its
 * executable and checking the exit code and combined output, and internal rules are called
 * directly through reflection on private static members. Helpers build temporary folders, manifest
 * dictionaries carrying SHA-256 digests, and ZIP archives, which feed the reflective calls. A
 * refusal is checked by expecting an InvalidDataException whose message starts with the given
 * text. Several tests place a marker file in a temporary folder, and the test-mode commands need
 * that marker before they change the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

// Os comandos rodam no imperio-install.exe como processo (o Main do Mono recria
// o console ao trocar a codificação); as regras são chamadas por reflexão.
public class InstallerTests {
    /// <summary>
    /// Passing true for throwOnError makes a missing installer assembly fail every test when the
    /// type is initialised, instead of producing a null later. The same type's Assembly.Location is
    /// the executable that Run launches.
    /// </summary>
    static readonly Type T = Type.GetType("Installer, imperio-install", true);
    const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static;
    // Manifesto feito aqui: não é assinado pela raiz e deve ser recusado.
    static readonly string Forged = "{\"payload\":\"" +
        Convert.ToBase64String(Encoding.UTF8.GetBytes("{}")) + "\",\"signature\":\"" +
        Convert.ToBase64String(new byte[384]) + "\"}";

    /// <summary>
    /// Each argument is wrapped in double quotes so paths with spaces stay one argument. Standard
    /// output and standard error are joined so assertions can search both. In these tests, exit
    /// code 0 means success and 2 means a refusal.
    /// </summary>
    static string Run(int code, params string[] args) {
        ProcessStartInfo start = new ProcessStartInfo(T.Assembly.Location,
            string.Join(" ", args.Select(a => "\"" + a + "\""))) {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
        };
        using (Process process = Process.Start(start)) {
            string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit();
            // Putting the whole output in the assertion message shows what the command printed
            // whenever the exit code is not the expected one.
            Assert.True(code == process.ExitCode, output);
            return output;
        }
    }

    /// <summary>
    /// Reflection wraps any exception from the target in TargetInvocationException. Rethrowing the
    /// inner exception through ExceptionDispatchInfo keeps its original type and stack trace, so
    /// Assert.Throws sees the installer's own exception.
    /// </summary>
    static object Call(string name, params object[] args) {
        try { return T.GetMethod(name, Private).Invoke(null, args); }
        catch (TargetInvocationException e) {
            ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            // This rethrow is never reached. It only lets the compiler accept that the catch block
            // cannot fall through without a return value.
            throw;
        }
    }

    /// <summary>
    /// Assert.Throws needs the exact type InvalidDataException. Matching only the start of the
    /// message allows the installer to append detail after the fixed text.
    /// </summary>
    static void Refused(string message, string name, params object[] args) {
        Assert.StartsWith(message, Assert.Throws<InvalidDataException>(() => Call(name, args)).Message);
    }

    /// <summary>
    /// A GUID in "N" format (32 hex digits) gives each call its own folder. The optional marker
    /// file is what the test-mode commands check before acting, as the uninstall test shows with a
    /// folder that has no marker.
    /// </summary>
    static string Dir(bool marked = false) {
        string dir = Path.Combine(Path.GetTempPath(), "imperio-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        if (marked) File.WriteAllText(Path.Combine(dir, ".imperio-local-test"), "");
        return dir;
    }

    static string Write(string dir, string relative, string content) {
        string path = Path.Combine(dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>
    /// Produces lowercase hex without separators, 64 characters for SHA-256, which is the digest
    /// form the manifests use.
    /// </summary>
    static string Sha(byte[] data) {
        using (SHA256 sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Arguments alternate key and value. An odd count fails when reading the missing value, and a
    /// repeated key makes Add throw.
    /// </summary>
    static Dictionary<string, object> D(params object[] pairs) {
        Dictionary<string, object> d = new Dictionary<string, object>();
        for (int i = 0; i < pairs.Length; i += 2) d.Add((string)pairs[i], pairs[i + 1]);
        return d;
    }

    /// <summary>
    /// The size defaults to the UTF-8 byte count of the content. An explicit size keeps the
    /// content's digest but declares a different length, which the size-limit tests use. The
    /// conditional expression is typed long, so the size is boxed as long in both cases.
    /// </summary>
    static Dictionary<string, object> F(string path, string content, long size = -1) {
        byte[] data = Encoding.UTF8.GetBytes(content);
        return D("path", path, "size", size < 0 ? data.Length : size, "sha256", Sha(data));
    }

    /// <summary>
    /// Files go in as an object array under "files", the same shape that JSON deserialization gives
    /// for an array.
    /// </summary>
    static Dictionary<string, object> M(params object[] files) {
        return D("files", files);
    }

    /// <summary>
    /// Builds installed.json text with a fixed version of 0.8.1 and a counter of 900. The previous
    /// field is either JSON null or a quoted string. Tests compare a file against this exact text
    /// to prove it was left unchanged.
    /// </summary>
    static string Installed(string previous) {
        return "{\"schema\":1,\"version\":\"0.8.1\",\"release_counter\":900,\"previous\":" +
            (previous == null ? "null" : "\"" + previous + "\"") + ",\"accepted_at\":\"x\"}";
    }

    /// <summary>
    /// Entries alternate name and content, and a name ending in "/" becomes a directory entry.
    /// StreamWriter writes UTF-8 without a byte-order mark, so the entry bytes match F's digests.
    /// The archive is disposed before the file is read so that its central directory has been
    /// written.
    /// </summary>
    static byte[] Zip(string path, params string[] entries) {
        using (ZipArchive archive = ZipFile.Open(path, ZipArchiveMode.Create))
            for (int i = 0; i < entries.Length; i += 2)
                using (StreamWriter w = new StreamWriter(archive.CreateEntry(entries[i]).Open()))
                    w.Write(entries[i + 1]);
        return File.ReadAllBytes(path);
    }

    // Cria um ZIP com as entradas (nome, conteúdo) e extrai para <dir>/out
    // conforme os registros; devolve a pasta extraída.
    static string Extract(string refusal, string[] entries, params object[] files) {
        // The archive block declares the ZIP's own size, digest and the "imperio/" prefix. Entry
        // names must start with that prefix, and the rest of each name is matched against the file
        // records.
        string dir = Dir(), zip = Path.Combine(dir, "r.zip"), target = Path.Combine(dir, "out");
        byte[] raw = Zip(zip, entries);
        Dictionary<string, object> m = M(files);
        m["archive"] = D("name", "r.zip", "size", (long)raw.Length, "sha256", Sha(raw),
            "prefix", "imperio/");
        // Extraction reads from the open stream, not from a path, so the stream stays open for the
        // whole call.
        using (FileStream input = File.OpenRead(zip)) {
            if (refusal == null) Call("Extract", input, target, m);
            else Refused(refusal, "Extract", input, target, m);
        }
        return target;
    }

    static void Preflight(string refusal, byte[] raw) {
        string path = Path.Combine(Dir(), "p.zip");
        File.WriteAllBytes(path, raw);
        using (FileStream input = File.OpenRead(path)) Refused(refusal, "Preflight", input);
    }

    [Fact]
    public void VerifyRefusesSelfMadeMetadata() {
        string dir = Dir();
        string meta = Write(dir, "meta.json", Forged), zip = Write(dir, "r.zip", "zip");
        // The metadata's signature is refused before the ZIP content matters, which is why a
        // three-byte text file can stand in for the archive.
        Assert.Contains("RECUSADO · Assinatura do instalador recusada.", Run(2, "--verify", zip, meta));
    }

    [Fact]
    public void TestInstallRefusesSelfMadeMetadataAndInstallsNothing() {
        string root = Dir(true), meta = Write(Dir(), "meta.json", Forged);
        Assert.Contains("Assinatura do instalador recusada.",
            Run(2, "--test-install", Write(Dir(), "r.zip", "zip"), meta, root));
        // After the refusal, only the marker file is left in the root, so nothing was installed.
        Assert.Equal(new[] { ".imperio-local-test" },
            Directory.GetFileSystemEntries(root).Select(Path.GetFileName));
    }

    [Fact]
    public void ExtractLeavesExactlyTheListedFiles() {
        // The prefix is removed, so "imperio/lib/a.txt" must land at lib/a.txt inside the target.
        string target = Extract(null,
            new[] { "imperio/imperioaion.exe", "hud", "imperio/lib/a.txt", "dados" },
            F("imperioaion.exe", "hud"), F("lib/a.txt", "dados"));
        string[] files = Directory.GetFiles(target, "*", SearchOption.AllDirectories);
        // Exactly two files means nothing outside the records was written, and the source ZIP sits
        // one level above the target.
        Assert.Equal(2, files.Length);
        Assert.Equal(Sha(Encoding.UTF8.GetBytes("hud")),
            Sha(File.ReadAllBytes(Path.Combine(target, "imperioaion.exe"))));
        Assert.Equal("dados", File.ReadAllText(Path.Combine(target, "lib", "a.txt")));
    }

    [Fact]
    public void TestRollbackRefusesWithoutPreviousVersion() {
        string root = Dir(true);
        Write(root, "installed.json", Installed(null));
        // A null previous version is refused as an invalid text field.
        Assert.Contains("Campo de texto inválido: previous", Run(2, "--test-rollback", root));
        Write(root, "installed.json", Installed("0.8.0"));
        Write(root, "receipts/0.8.0.install", Forged);
        // With a previous version set, its forged receipt is refused next. The check below proves
        // that installed.json survived both refusals byte for byte.
        Assert.Contains("Assinatura do instalador recusada.", Run(2, "--test-rollback", root));
        Assert.Equal(Installed("0.8.0"), File.ReadAllText(Path.Combine(root, "installed.json")));
    }

    [Fact]
    public void TestInspectInstalledReportsMissingAndCorrupted() {
        string root = Dir(true);
        // A missing install is reported as a status with exit code 0, not treated as an error.
        Assert.Contains("\"status\":\"missing\"",
            Run(0, "--test-inspect-installed", Path.Combine(root, "absent")));
        Write(root, "installed.json", Installed(null));
        // The receipt is named after the installed version 0.8.1, so the signature refusal is
        // reported as corruption together with the reason text.
        Write(root, "receipts/0.8.1.install", Forged);
        string output = Run(0, "--test-inspect-installed", root);
        Assert.Contains("\"status\":\"corrupted\"", output);
        Assert.Contains("\"reason\":\"Assinatura do instalador recusada.\"", output);
    }

    [Fact]
    public void TestLauncherInfoRefusesDuplicatedProperty() {
        string root = Dir(true);
        // The text contains a single brace, so the replacement adds one more "version" key ahead
        // of the existing one.
        Write(root, "installed.json", Installed(null).Replace("{", "{\"version\":\"0.8.2\","));
        Assert.Contains("Propriedade JSON duplicada.", Run(2, "--test-launcher-info", root));
    }

    [Fact]
    public void TestUninstallRemovesMarkedFolderOnly() {
        string root = Dir(true), other = Dir();
        Write(root, "versions/0.8.1/a.txt", "a");
        Write(other, "versions/0.8.1/a.txt", "a");
        // Only the marked folder is deleted in full. The unmarked one is refused and its file is
        // still there.
        Assert.Contains("PASS · desinstalação processada · dados pessoais preservados",
            Run(0, "--test-uninstall", root));
        Assert.False(Directory.Exists(root));
        Assert.Contains("Marcador de teste ausente.", Run(2, "--test-uninstall", other));
        Assert.True(File.Exists(Path.Combine(other, "versions", "0.8.1", "a.txt")));
    }

    [Fact]
    public void TestUninstallProcessBlocksProgramsInsideTheRoot() {
        string root = Dir(), self = Path.Combine(root, "maintenance", "imperio-install.exe");
        // The arguments are the root, the path of the running installer, and a candidate program.
        // A program under the root is blocked, the running installer is allowed, and root+"x" is
        // allowed because it only shares the root's leading characters and is not inside the root.
        Assert.Equal("BLOCK", Run(0, "--test-uninstall-process", root, self,
            Path.Combine(root, "versions", "0.8.1", "imperioaion.exe")).Trim());
        Assert.Equal("ALLOW", Run(0, "--test-uninstall-process", root, self, self).Trim());
        Assert.Equal("ALLOW", Run(0, "--test-uninstall-process", root, self, root + "x").Trim());
    }

    [Fact]
    public void TestRegistrationPrintsTheEntry() {
        string root = Dir();
        Dictionary<string, object> entry = new JavaScriptSerializer()
            .Deserialize<Dictionary<string, object>>(Run(0, "--test-registration", root, "0.8.130"));
        Assert.Equal("0.8.130", entry["DisplayVersion"]);
        Assert.Equal(root, entry["InstallLocation"]);
        Assert.EndsWith("imperio-install.exe\" --uninstall-total", (string)entry["UninstallString"]);
        // A two-part version such as "1.0" is refused.
        Assert.Contains("Versão inválida.", Run(2, "--test-registration", root, "1.0"));
    }

    [Fact]
    public void CityRecoveryPathRefusals() {
        // In order: a relative name, a path with a ".." segment, and a path containing '|', each
        // refused.
        Refused("Use um arquivo JSON local com caminho absoluto.", "CityRecoveryPath", "ordens.json");
        Refused("Caminho de recuperação inválido.", "CityRecoveryPath", @"C:\a\..\ordens.json");
        Refused("Caminho de recuperação inválido.", "CityRecoveryPath", @"C:\a|b\ordens.json");
    }

    [Fact]
    public void RemoveTreeSchedulesTheRunningUninstaller() {
        string root = Dir(), maintenance = Path.Combine(root, "maintenance");
        string self = Write(root, "maintenance/imperio-install.exe", "exe");
        Write(root, "maintenance/imperio-install.exe.config", "cfg");
        string old = Write(root, "maintenance/old.txt", "old");
        List<string> scheduled = new List<string>();
        Action<string> schedule = scheduled.Add;
        // The arguments are the directory to remove, the install root, the running installer and a
        // scheduling callback. The result 3 matches the three scheduled items: the folder itself,
        // the running executable and its .config file. Other files are deleted at once.
        Assert.Equal(3, Call("RemoveTree", maintenance, root, self, schedule));
        Assert.Equal(new[] { maintenance, self, self + ".config" }, scheduled.OrderBy(s => s));
        Assert.False(File.Exists(old));
        Assert.True(File.Exists(self));
        // A sibling path built as root+"x" is refused even though its text starts with the root.
        Refused("Remoção fora da instalação recusada.", "RemoveTree",
            Path.Combine(root + "x", "a"), root, self, schedule);
    }

    [Fact]
    public void CanDeferRemovalOnlyForInUseErrors() {
        // Each HResult is 0x80070000 combined with a Win32 code: 5 access denied, 32 sharing
        // violation, 33 lock violation and 2 file not found. Only the first three may be deferred.
        foreach (int code in new[] { 5, 32, 33, 2 })
            Assert.Equal(code != 2, Call("CanDeferRemoval",
                new IOException("x", unchecked((int)0x80070000) | code)));
        // The same sharing-violation HResult carried by a COMException is not deferred, so the
        // exception type matters as well as the code.
        Assert.Equal(false, Call("CanDeferRemoval", new COMException("x", unchecked((int)0x80070020))));
    }

    [Fact]
    public void DriverBelongsToInstall() {
        string root = @"C:\Program Files\ImperioAION";
        string driver = root + @"\versions\0.8.1\_internal\vendor\windivert\WinDivert64.sys";
        Assert.Equal(true, Call("DriverBelongsToInstall", driver, root, 1u));
        // The quoted form and the form with the \??\ prefix of the same driver path are both
        // accepted.
        Assert.Equal(true, Call("DriverBelongsToInstall", "\"" + driver + "\"", root, 1u));
        Assert.Equal(true, Call("DriverBelongsToInstall", @"\??\" + driver, root, 1u));
        // The last argument is 1 in the accepted cases; with 2 the same path is rejected.
        Assert.Equal(false, Call("DriverBelongsToInstall", driver, root, 2u));
        Assert.Equal(false, Call("DriverBelongsToInstall", driver.Replace("vendor", "outro"), root, 1u));
        // Adding "..\0.8.1\" points to the same file but is still rejected, so a path is not
        // accepted by normalising it.
        Assert.Equal(false, Call("DriverBelongsToInstall",
            driver.Replace(@"0.8.1\", @"0.8.1\..\0.8.1\"), root, 1u));
    }

    [Fact]
    public void TotalUninstallerLocationAllowed() {
        string local = Dir();
        // Only the exact folder names are refused. A folder whose name merely starts with one of
        // them is allowed.
        foreach (string folder in new[] { "ImperioAION", "imperiobdo-atualizador" })
            Assert.Equal(false, Call("TotalUninstallerLocationAllowed",
                Path.Combine(local, folder, "x.exe"), local));
        Assert.Equal(true, Call("TotalUninstallerLocationAllowed",
            Path.Combine(local, "ImperioAION-copia", "x.exe"), local));
    }

    [Fact]
    public void GameWatchPreference() {
        string valid = "{\"start_windows\":false,\"start_menu\":true,\"open_with_aion2\":true}";
        Assert.Equal(true, Call("GameWatchPreference", Encoding.UTF8.GetBytes(valid)));
        // An extra key, or a number in place of a boolean, makes the preference come out false.
        Assert.Equal(false, Call("GameWatchPreference",
            Encoding.UTF8.GetBytes(valid.Replace("}", ",\"x\":true}"))));
        Assert.Equal(false, Call("GameWatchPreference",
            Encoding.UTF8.GetBytes(valid.Replace("false", "0"))));
    }

    [Fact]
    public void GameWatchPolicyOpensOncePerGameStart() {
        // Observe takes a nullable presence reading and a time in seconds, and returns whether to
        // open. Trace: the first sighting at 0 opens. A return at 5 after an absence seen at 2
        // does not open. Absence seen at 6 and 10 followed by a sighting at 11 opens. The unknown
        // reading at 14 keeps the sighting at 19 from opening, although absence was first seen at
        // 12.
        object policy = Activator.CreateInstance(T.GetNestedType("GameWatchPolicy", BindingFlags.NonPublic));
        MethodInfo observe = policy.GetType().GetMethod("Observe");
        Func<bool?, double, object> at = (present, seconds) =>
            observe.Invoke(policy, new object[] { present, seconds });
        Assert.Equal(true, at(true, 0));
        Assert.Equal(false, at(true, 1));
        Assert.Equal(false, at(false, 2));
        Assert.Equal(false, at(true, 5));
        at(false, 6);
        at(false, 10);
        Assert.Equal(true, at(true, 11));
        at(false, 12);
        at(null, 14);
        at(false, 15);
        at(false, 18);
        Assert.Equal(false, at(true, 19));
    }

    [Fact]
    public void PortableAndChildRefuseAmbiguousPaths() {
        // A reserved device name is refused with an extension or with a trailing space.
        Refused("Nome reservado.", "Portable", "lib/COM1.dll");
        Refused("Nome reservado.", "Portable", "con .txt");
        // Ambiguous segments include both ".." and a name ending in a dot.
        Refused("Caminho ambíguo.", "Portable", "lib/../imperioaion.exe");
        Refused("Caminho ambíguo.", "Portable", "lib./a.txt");
        Refused("Caminho não portátil.", "Portable", "lib\\a.txt");
        Refused("Caminho inválido.", "Portable", "/etc/passwd");
        string root = Dir();
        // Child joins a portable relative path to the root and refuses one that climbs out of it.
        Assert.Equal(Path.Combine(root, "lib", "a.txt"), Call("Child", root, "lib/a.txt"));
        Refused("Caminho ambíguo.", "Child", root, "../x");
    }

    [Fact]
    public void StrictObjRefusals() {
        Refused("Propriedade JSON duplicada.", "StrictObj", Encoding.UTF8.GetBytes("{\"a\":1,\"a\":2}"));
        Refused("Conteúdo após JSON.", "StrictObj", Encoding.UTF8.GetBytes("{\"a\":1} {}"));
        // One object holding 13 nested arrays is 14 levels deep, and that depth is refused.
        string deep = "{\"a\":" + new string('[', 13) + new string(']', 13) + "}";
        Refused("JSON excede profundidade.", "StrictObj", Encoding.UTF8.GetBytes(deep));
    }

    [Fact]
    public void RecordsRefusals() {
        Dictionary<string, object> exe = F("imperioaion.exe", "x");
        // A.txt and a.txt collide, so names are compared without regard to case.
        Refused("Registro inválido/duplicado.", "Records", M(exe, F("A.txt", "a"), F("a.txt", "a")));
        Refused("Alias arquivo/pasta.", "Records", M(exe, F("lib", "a"), F("lib/a.txt", "a")));
        // The records must include imperioaion.exe, so leaving it out is refused as an incomplete
        // inventory.
        Refused("Inventário incompleto/excessivo.", "Records", M(F("a.txt", "a")));
        // 33554433 is one byte over 32 MiB for a single record.
        Refused("Registro inválido/duplicado.", "Records", M(exe, F("a.bin", "a", 33554433L)));
        // Ten records of exactly 32 MiB, 335544320 bytes in total, are refused as the whole
        // inventory and not as a single record.
        Refused("Inventário incompleto/excessivo.", "Records", M(Enumerable.Range(0, 10)
            .Select(i => (object)F(i + ".bin", "a", 33554432L)).Concat(new[] { exe }).ToArray()));
    }

    [Fact]
    public void PreflightRefusals() {
        byte[] raw = Zip(Path.Combine(Dir(), "r.zip"), "imperio/a", "a");
        // With no archive comment, the end-of-central-directory record is the last 22 bytes.
        // Offset 4 in it is the disk number, and offset 16 is where the central directory starts.
        int end = raw.Length - 22;
        // One hundred zero bytes have no end-of-directory signature.
        Preflight("Índice ZIP ausente.", new byte[100]);
        byte[] disk = (byte[])raw.Clone();
        disk[end + 4] = 1;
        Preflight("ZIP multidisco/ZIP64/excessivo.", disk);
        byte[] offset = (byte[])raw.Clone();
        offset[end + 16]++;
        Preflight("Índice ZIP fora do limite.", offset);
    }

    [Fact]
    public void ExtractRefusals() {
        object exe = F("imperioaion.exe", "hud");
        // In order: the wrong prefix, an entry with no record, content that is four bytes instead
        // of three, same-size content with a different digest, and an explicit directory entry.
        Extract("ZIP fora da raiz.", new[] { "outro/imperioaion.exe", "hud" }, exe);
        Extract("ZIP extra/duplicado.",
            new[] { "imperio/imperioaion.exe", "hud", "imperio/a.txt", "a" }, exe);
        Extract("Expansão ZIP inválida.", new[] { "imperio/imperioaion.exe", "hud!" }, exe);
        Extract("Conteúdo extraído divergente.", new[] { "imperio/imperioaion.exe", "hue" }, exe);
        Extract("Use ZIP sem entradas de diretórios explícitas.",
            new[] { "imperio/lib/", "", "imperio/imperioaion.exe", "hud" }, exe);
    }

    [Fact]
    public void InventoryRefusesAnyDifference() {
        string root = Dir();
        Write(root, "imperioaion.exe", "hud");
        string a = Write(root, "lib/a.txt", "a");
        Dictionary<string, object> m = M(F("imperioaion.exe", "hud"), F("lib/a.txt", "a"));
        // The matching tree passes first. Each change after that is undone before the next, so
        // every refusal has exactly one cause.
        Call("Inventory", root, m, false);
        string extra = Write(root, "lib/b.txt", "b");
        Refused("Arquivo extra não autenticado: lib/b.txt", "Inventory", root, m, false);
        File.Delete(extra);
        Directory.CreateDirectory(Path.Combine(root, "cache"));
        Refused("Diretório extra não autenticado: cache", "Inventory", root, m, false);
        Directory.Delete(Path.Combine(root, "cache"));
        File.WriteAllText(a, "b");
        Refused("Arquivo alterado: lib/a.txt", "Inventory", root, m, false);
        File.Delete(a);
        Refused("Arquivos autenticados ausentes.", "Inventory", root, m, false);
    }

    [Fact]
    public void RenewalRsaAcceptsOnlyAnotherPublic3072Key() {
        // The root key is the private static XML string, and each renewal candidate below is
        // checked against it.
        string root = (string)T.GetField("PublicKey", Private).GetValue(null);
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider { PersistKeyInCsp = false }) {
            // Adding a D element turns the key into private material, which is refused.
            Refused("Somente chave RSA pública é permitida.", "RenewalRsa", rsa,
                root.Replace("</RSAKeyValue>", "<D>AQAB</D></RSAKeyValue>"));
            // A 256-byte modulus is 2048 bits. AQAB is 65537 in base64.
            Refused("Use RSA-3072 com expoente 65537.", "RenewalRsa", rsa,
                "<RSAKeyValue><Modulus>" + Convert.ToBase64String(Enumerable.Repeat((byte)0xff, 256)
                    .ToArray()) + "</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>");
            Refused("A chave de renovação deve ser diferente da raiz offline.", "RenewalRsa", rsa, root);
        }
    }

    [Fact]
    public void LegacyInstalledReleaseBounds() {
        // Only this exact version and counter pair is treated as a legacy installed release.
        // Changing either value, up or down, gives false.
        Assert.Equal(true, Call("LegacyInstalledRelease", D("version", "0.8.120", "release_counter", 920)));
        Assert.Equal(false, Call("LegacyInstalledRelease", D("version", "0.8.121", "release_counter", 920)));
        Assert.Equal(false, Call("LegacyInstalledRelease", D("version", "0.8.120", "release_counter", 921)));
        Assert.Equal(false, Call("LegacyInstalledRelease", D("version", "0.8.120", "release_counter", 856)));
    }

    [Fact]
    public void StampReadsOnlyUtc() {
        // The Z suffix must give a time of Utc kind. The offset form below names a valid instant
        // but is refused.
        DateTime stamp = (DateTime)Call("Stamp", D("t", "2026-01-02T03:04:05Z"), "t");
        Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5), stamp);
        Assert.Equal(DateTimeKind.Utc, stamp.Kind);
        Refused("Data UTC inválida.", "Stamp", D("t", "2026-01-02T03:04:05+01:00"), "t");
    }
}
