/*
 * Exercises the update and startup services and the About window without a real installation. It
 * covers version comparison, rebuilding and containing the pending package path, and verification
 * of a hand-built package archive against fixed limits and stubbed signature and version checks.
 * It also checks the Run registry value, written into a per-test registry store, and the About
 * form's texts and legal links. Most tests create an AppHome so that settings and files land in a
 * temporary root.
 */
using System.Collections;
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using RalvoLio.Windows;
using RalvoLio.Windows.Services;
using RalvoLio.Windows.UI;
using static RalvoLio.Windows.Services.UpdateSignature;

namespace RalvoLio.Tests;

public class UpdateTests
{
    [Fact]
    public async Task CheckForUpdatesWhenNotInstalledShowsTheUnavailableText()
    {
        using var home = new AppHome();
        var settings = LocalSettings.Load(out var fromScratch);
        settings.MigrateDesktopDefaults(fromScratch);
        var updates = new UpdateService();
        // Run from a test process the app is not installed, so the check reports Unavailable
        // rather than trying the network.
        Assert.Equal(UpdateService.CheckResult.Unavailable, await updates.CheckNowAsync());

        // The pane's check, as the tray wires it.
        using var context = new TrayApplicationContext(settings, false, updates);
        var popup = AppHome.Field<PopupForm>(context, "_popup");
        // The popup's handler, wired by the tray context, turns that result into the unavailable
        // text.
        Assert.Equal(Strings.Update_Unavailable, await popup.CheckForUpdatesHandler!());
    }

    /// <summary>The current version's parts, then patch + 1, major + 1, major - 1.</summary>
    private static object[] Parts()
    {
        // Non-numeric parts become 0, and the version is padded and cut to three parts. For
        // example, "2.5" gives [2,5,0], and the result is [2,5,0,1,3,1] for string.Format's
        // placeholders.
        var v = UpdateService.CurrentVersion.Split('.').Select(p => int.TryParse(p, out var n) ? n : 0)
            .Concat([0, 0, 0]).Take(3).ToArray();
        return [v[0], v[1], v[2], v[2] + 1, v[0] + 1, v[0] - 1];
    }

    /// <summary>
    /// {3} is patch plus one, {4} is major plus one written alone, and {5} is major minus one with
    /// high minor and patch, which must still count as older.
    /// </summary>
    [Theory]
    [InlineData("{0}.{1}.{2}", false)]    // this build itself
    [InlineData("{0}.{1}.{2}.9", false)]  // a fourth part is not compared
    [InlineData("{0}.{1}.{3}", true)]
    [InlineData("{4}", true)]             // missing parts count as 0
    [InlineData("{5}.99.99", false)]
    [InlineData("{0}.{1}.x", false)]      // a non-numeric part counts as 0
    public void OnlyAStrictlyNewerVersionIsNewer(string pattern, bool newer) =>
        Assert.Equal(newer, UpdateService.IsNewerThanCurrent(string.Format(pattern, Parts())));

    private const string Id = ExpectedPackageId, Full = Id + "-1.2.3-full.nupkg";

    /// <summary>
    /// Each failing row changes one input from the valid first row, and reason is a substring
    /// expected in the failure text.
    /// </summary>
    [Theory]
    [InlineData("packages", Id, "1.2.3", "Full", Full, "win-x64", null)]
    [InlineData("packages", "com.other.app", "1.2.3", "Full", Full, "win-x64", "wrong package identity")]
    [InlineData("packages", Id, "1.2.3", "Delta", Full, "win-x64", "not a full package")]
    [InlineData("packages", Id, "1.2.3", "Full", "../" + Full, "win-x64", "noncanonical package filename")]
    [InlineData("packages", Id, "1.02.3", "Full", Id + "-1.02.3-full.nupkg", "win-x64", "canonical three-part version")]
    [InlineData("packages", Id, "1.2.3", "Full", Full, "linux-x64", "runtime is unsupported")]
    [InlineData(null, Id, "1.2.3", "Full", Full, "win-x64", "packages directory is unavailable")]
    public void PendingPackagePathIsRebuiltFromTheValidatedIdentity(
        string? dirName, string packageId, string version, string type, string fileName, string runtime, string? reason)
    {
        var dir = dirName == null ? null : Path.Combine(Path.GetTempPath(), dirName);
        var result = ResolvePendingPackagePath(dir, packageId, version, type, fileName, runtime, out var path);
        Assert.Equal(reason == null, result.Ok);
        // On success the path is built from the canonical filename, not from the supplied name. On
        // failure the out path is the empty string.
        if (reason == null) Assert.Equal(Path.Combine(dir!, Full), path);
        else { Assert.Contains(reason, result.Reason); Assert.Equal("", path); }
    }

    [Fact]
    public void PackagePathMustStayInsideThePackagesDirectory()
    {
        using var home = new AppHome();
        var root = Directory.CreateDirectory(Path.Combine(home.Root, "packages")).FullName;
        var outside = Path.Combine(home.Root, "outside.nupkg");
        File.WriteAllText(outside, "x");
        File.WriteAllText(Path.Combine(root, "a.nupkg"), "x");
        // ln creates one symlink that points outside the packages directory and one that stays
        // inside, so the containment check is tested on resolved targets.
        Process.Start("ln", $"-s \"{outside}\" \"{Path.Combine(root, "out.nupkg")}\"")!.WaitForExit();
        Process.Start("ln", $"-s \"{Path.Combine(root, "a.nupkg")}\" \"{Path.Combine(root, "in.nupkg")}\"")!.WaitForExit();

        // A file that does not exist yet counts as inside, and ".." segments and a trailing
        // separator are normalised. The directory itself, a sibling whose name starts with the
        // same prefix, and a link that resolves outside are all rejected.
        Assert.True(IsContainedPackagePath(root, Path.Combine(root, "new.nupkg")));
        Assert.True(IsContainedPackagePath(root + "/", Path.Combine(root, "sub/../a.nupkg")));
        Assert.True(IsContainedPackagePath(root, Path.Combine(root, "in.nupkg")));
        Assert.False(IsContainedPackagePath(root, root));
        Assert.False(IsContainedPackagePath(root, Path.Combine(root, "../outside.nupkg")));
        Assert.False(IsContainedPackagePath(root, root + "-evil/a.nupkg"));
        Assert.False(IsContainedPackagePath(root, Path.Combine(root, "out.nupkg")));
    }

    [Theory]
    [InlineData("good", null)]
    [InlineData("identity", "does not match the pending release metadata")]
    [InlineData("extra", "too many archive entries")]
    [InlineData("oversized", "entry exceeds the size limit: lib/app/Squirrel.exe")]
    [InlineData("traversal", "aliased archive name: lib/app/../../Squirrel.exe")]
    public void PackageVerificationAcceptsOnlyTheExactLayout(string variant, string? reason)
    {
        using var home = new AppHome();
        // The "identity" variant writes another package id into the nuspec while the file name and
        // expected id stay the same.
        var entries = Package(variant == "identity" ? "com.other.app" : Id);
        if (variant == "extra") entries["lib/app/extra.dll"] = [1];
        if (variant == "oversized") entries["lib/app/Squirrel.exe"] = Exe(0x014C, 5000);
        if (variant == "traversal")
        {
            // The entry is renamed rather than copied, so the entry count stays unchanged and only
            // the aliased name can fail.
            entries["lib/app/../../Squirrel.exe"] = entries["lib/app/Squirrel.exe"];
            entries.Remove("lib/app/Squirrel.exe");
        }
        var path = Path.Combine(home.Root, Full);
        using (var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
            foreach (var entry in entries)
                using (var stream = zip.CreateEntry(entry.Key).Open()) stream.Write(entry.Value, 0, entry.Value.Length);

        // The signature callback records each file name and always reports Good, and the version
        // callback always reports 1.2.3. The last two arguments are the real hashes of the icon
        // and splash entries.
        var signed = new List<string>();
        var limits = new PackageLimits(1 << 20, 9, 4096, 1 << 20, 160, 64 * 1024);
        var result = VerifyPackageForTesting(path, "1.2.3", "win-x64", home.Root,
            file => { signed.Add(Path.GetFileName(file)); return Result.Good; },
            _ => new EmbeddedFileVersion("1.2.3", "1.2.3.0", "1.2.3.0", "1.2.3.0"),
            limits, Sha256(entries["setup.ico"]), Sha256(entries["splashimage.png"]));

        // == groups from the left, so this reads (reason == null) == result.Ok.
        Assert.True(reason == null == result.Ok, result.Reason);
        if (reason == null)
            Assert.Equal(["RalvoLio.exe", "RalvoLio_ExecutionStub.exe", "Squirrel.exe"], signed.OrderBy(n => n, StringComparer.Ordinal));
        else
        {
            Assert.Contains(reason, result.Reason);
            Assert.Empty(signed);
        }
        // The extracted copies are removed either way.
        Assert.Empty(Directory.GetDirectories(home.Root, "rmx-verify-*"));
    }

    /// <summary>
    /// Uppercase hex with no separators.
    /// </summary>
    private static string Sha256(byte[] bytes) => BitConverter.ToString(SHA256.Create().ComputeHash(bytes)).Replace("-", "");

    /// <summary>A minimal PE image: DOS header, PE signature at 64 and the machine type.</summary>
    private static byte[] Exe(ushort machine, int size = 70)
    {
        // Byte 60 holds the offset of the PE header, 64. The machine field follows the four-byte
        // "PE\0\0" signature at 68.
        var exe = new byte[size];
        exe[0] = (byte)'M'; exe[1] = (byte)'Z'; exe[60] = 64;
        exe[64] = (byte)'P'; exe[65] = (byte)'E';
        BitConverter.GetBytes(machine).CopyTo(exe, 68);
        return exe;
    }

    /// <summary>The nine entries of a Velopack full package for 1.2.3 on win-x64, as the verifier expects them.</summary>
    private static Dictionary<string, byte[]> Package(string packageId)
    {
        byte[] Utf8(string text) => Encoding.UTF8.GetBytes(text);
        // Nuspec metadata for version 1.2.3 on win-x64. The same bytes are reused as
        // lib/app/sq.version.
        var fields = new[] { ("id", packageId), ("title", "RalvoLio"), ("description", "RalvoLio"), ("authors", "MelteVan LLC"),
            ("version", "1.2.3"), ("channel", "win"), ("mainExe", "RalvoLio.exe"), ("os", "win"), ("rid", "win-x64"),
            ("shortcutLocations", "StartMenuRoot"), ("shortcutAumid", "velopack.com.ralvolio.windows"),
            ("splashProgressColor", "#FFE14D"), ("machineArchitecture", "x64") };
        var nuspec = Utf8("<package xmlns=\"http://schemas.microsoft.com/packaging/2010/07/nuspec.xsd\"><metadata>"
            + string.Concat(fields.Select(f => $"<{f.Item1}>{f.Item2}</{f.Item1}>")) + "</metadata></package>");
        // A Default content type for each entry extension, plus the relationships type for
        // _rels/.rels.
        var types = new[] { "nuspec", "ico", "png", "exe", "version" }.Select(e => (e, "application/octet"))
            .Prepend(("rels", "application/vnd.openxmlformats-package.relationships+xml"));
        return new(StringComparer.Ordinal)
        {
            ["[Content_Types].xml"] = Utf8("<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                + string.Concat(types.Select(t => $"<Default Extension=\"{t.Item1}\" ContentType=\"{t.Item2}\" />")) + "</Types>"),
            [Id + ".nuspec"] = nuspec,
            ["setup.ico"] = [0, 0, 1, 0, 7],
            ["splashimage.png"] = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 7],
            ["_rels/.rels"] = Utf8("<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                + $"<Relationship Type=\"http://schemas.microsoft.com/packaging/2010/07/manifest\" Target=\"/{Id}.nuspec\" Id=\"R1\" /></Relationships>"),
            ["lib/app/RalvoLio_ExecutionStub.exe"] = Exe(0x014C),
            ["lib/app/RalvoLio.exe"] = Exe(0x8664),
            ["lib/app/sq.version"] = nuspec,
            ["lib/app/Squirrel.exe"] = Exe(0x014C),
        };
    }

    [Fact]
    public void StartWithWindowsWritesAndRemovesTheRunValue()
    {
        using var home = new AppHome();
        // Mono keeps HKCU under $HOME/.mono/registry but reads HOME once per process, so its user
        // store is pointed into this test's folder (and back after), away from the user's registry.
        var handlers = typeof(Registry).Assembly.GetType("Microsoft.Win32.KeyHandler", true)!;
        // Reads a private static field of the registry key handler type by name.
        FieldInfo Static(string name) => handlers.GetField(name, BindingFlags.Static | BindingFlags.NonPublic)!;
        // The handler caches are cleared along with the store path, so that keys opened afterwards
        // are created under the new store.
        void PointStoreAt(object? dir)
        {
            Static("user_store").SetValue(null, dir);
            ((Hashtable)Static("key_to_handler").GetValue(null)!).Clear();
            ((Hashtable)Static("dir_to_handler").GetValue(null)!).Clear();
        }
        // The original store is kept so that finally can point the process back at it.
        var userStore = Static("user_store").GetValue(null);
        var store = Path.Combine(home.Root, ".mono", "registry");
        PointStoreAt(store);
        try
        {
            // The store starts empty, so the Run value is absent.
            Assert.False(StartupService.IsEnabled());

            Assert.True(StartupService.SetEnabled(true));
            Assert.True(StartupService.IsEnabled());
            using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")!)
            {
                // The value is the current process's executable path in double quotes. Flush
                // writes it to values.xml before the file is read below.
                Assert.Equal($"\"{Process.GetCurrentProcess().MainModule!.FileName}\"", run.GetValue("RalvoLio"));
                run.Flush();
            }
            // The store keeps key paths lowercased on disk, one folder per key.
            Assert.Contains("RalvoLio", File.ReadAllText(Path.Combine(store, @"CurrentUser/software/microsoft/windows/currentversion/run/values.xml")));

            Assert.True(StartupService.SetEnabled(false));
            Assert.False(StartupService.IsEnabled());
            // Turning it off again still reports success.
            Assert.True(StartupService.SetEnabled(false)); // already off
        }
        finally
        {
            PointStoreAt(userStore);
        }
    }

    [Fact]
    public void AboutShowsTheVersionTheOfficeTheRoleAndTheLegalLinks()
    {
        var state = new AppState { Pairing = new PairingConfig { Role = "room", OfficeName = "Bright Smile Dental", RoomName = "Operatory 1" } };
        using var about = new AboutForm(state);
        // The window's texts must include at least the version, the office label and name, the
        // room-computer label and the room name.
        Assert.Superset(new HashSet<string> { Strings.About_Version(UpdateService.CurrentVersion), Strings.Label_Office, "Bright Smile Dental",
            Strings.Label_RoomComputer, "Operatory 1" }, AppHome.Texts(about).ToHashSet());

        var legal = about.Controls.OfType<LinkLabel>().Single();
        var links = legal.Links.Cast<LinkLabel.Link>().ToList();
        // The form's single LinkLabel carries three links in order, with each link's LinkData
        // being its target.
        Assert.Equal(["https://app.example/terms", "https://app.example/privacy", "https://app.example/eula"], links.Select(l => (string)l.LinkData));
        // Each link's Start and Length select exactly its label within the LinkLabel text.
        Assert.Equal([Strings.Legal_TermsOfService, Strings.Legal_PrivacyPolicy, Strings.Legal_Eula],
            links.Select(l => legal.Text.Substring(l.Start, l.Length)));
    }
}
