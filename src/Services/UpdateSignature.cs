/*
 * Decides whether a staged update package may be installed, reporting the verdict as a Result with
 * an Ok flag and a Reason rather than by throwing. ResolvePendingPackagePath maps a pending
 * release's version, runtime and file name to a contained path under the packages directory;
 * VerifyPackage then checks that file's identity, name, sizes, ZIP trailer, entry names, exact
 * layout, XML manifests and pinned brand assets. Each executable is then extracted to a scratch
 * directory and its PE machine checked. The main executable's version resource is parsed from raw
 * bytes, and each executable's Authenticode signer is compared through wintrust.dll with a pinned
 * subject. The first failing check's Reason is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Security.Cryptography.X509Certificates;

namespace RalvoLio.Windows.Services
{
    /// Authenticode gate for the staged update package.
    /// WinVerifyTrust performs revocation checking and chain validation.
    /// Every executable in the package must verify.
    public static class UpdateSignature
    {

        #region pinvokes
        /// <summary>
        /// Values for WINTRUST_DATA fields: no UI, revocation checked across the whole chain, a
        /// file subject, and the verify and close state actions that open and then release the
        /// state handle in WinVerifyTrustFile.
        /// </summary>
        private const uint WTD_UI_NONE = 2;
        private const uint WTD_REVOKE_WHOLECHAIN = 1;
        private const uint WTD_CHOICE_FILE = 1;
        private const uint WTD_STATEACTION_VERIFY = 1;
        private const uint WTD_STATEACTION_CLOSE = 2;
        private const uint WTD_SAFER_FLAG = 0x0000_0100;

        /// <summary>
        /// Returns 0 when the subject passes the given action's policy, otherwise a non-zero error
        /// code; the struct is passed by reference so the state handle written by a verify call can
        /// be read back and later closed with the same struct.
        /// </summary>
        [DllImport("wintrust.dll", SetLastError = false, ExactSpelling = true)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid actionId, ref WinTrustData data);

        /// <summary>
        /// Turns the state handle left by a successful verify call into the provider data pointer
        /// that ReadSignerSubject walks.
        /// </summary>
        [DllImport("wintrust.dll", SetLastError = false, ExactSpelling = true)]
        private static extern IntPtr WTHelperProvDataFromStateData(IntPtr stateData);

        /// <summary>
        /// Returns a pointer to the signer record at signerIndex; ReadSignerSubject asks for index
        /// 0 with counterSigner false, the primary signer.
        /// </summary>
        [DllImport("wintrust.dll", SetLastError = false, ExactSpelling = true)]
        private static extern IntPtr WTHelperGetProvSignerFromChain(
            IntPtr providerData,
            uint signerIndex,
            [MarshalAs(UnmanagedType.Bool)] bool counterSigner,
            uint counterSignerIndex);

        // WINTRUST_DATA - we zero the actions we don't use, see WinVerifyTrustFile.
        [StructLayout(LayoutKind.Sequential)]
        private struct WinTrustData
        {
            /// <summary>
            /// Field order and widths must match the native layout because the struct is marshalled
            /// sequentially by reference; cbStruct carries its marshalled size.
            /// </summary>
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            /// <summary>
            /// Points to an unmanaged WinTrustFileInfo, because dwUnionChoice selects the file
            /// member of the native union.
            /// </summary>
            public IntPtr pFile;
            public uint dwStateAction;
            /// <summary>
            /// Written by the verify call; it must be passed back with the close action so the
            /// native state is released.
            /// </summary>
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
        }

        /// <summary>
        /// Describes the file to verify by path alone; hFile and pgKnownSubject stay zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WinTrustFileInfo
        {
            public uint cbStruct;
            public IntPtr pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// Present as part of CryptProviderSigner's layout; its value is never read here.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NativeFileTime
        {
            public uint dwLowDateTime;
            public uint dwHighDateTime;
        }

        /// <summary>
        /// Leading part of the native provider signer record; ReadSignerSubject reads only
        /// csCertChain and pasCertChain, and the fields declared before them fix their offsets.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct CryptProviderSigner
        {
            public uint cbStruct;
            public NativeFileTime sftVerifyAsOf;
            /// <summary>
            /// Number of certificates in the array at pasCertChain; zero is treated as no readable
            /// signer.
            /// </summary>
            public uint csCertChain;
            public IntPtr pasCertChain;
            public uint dwSignerType;
            public IntPtr psSigner;
            public uint dwError;
            public uint csCounterSigners;
            public IntPtr pasCounterSigners;
            public IntPtr pChainContext;
        }

        /// <summary>
        /// Only the first two members are declared; pCert is all ReadSignerSubject needs from the
        /// first chain element.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct CryptProviderCertificate
        {
            public uint cbStruct;
            public IntPtr pCert;
        }

        /// <summary>
        /// pbCertEncoded and cbCertEncoded locate the encoded certificate bytes that
        /// ReadSignerSubject copies out and loads as an X509 certificate.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct CertificateContext
        {
            public uint dwCertEncodingType;
            public IntPtr pbCertEncoded;
            public uint cbCertEncoded;
            public IntPtr pCertInfo;
            public IntPtr hCertStore;
        }
        #endregion
        /// <summary>
        /// Outcome of every check; Reason explains a failure and is empty for Good.
        /// </summary>
        public sealed record Result(bool Ok, string Reason)
        {
            /// <summary>
            /// Shared success instance with an empty Reason.
            /// </summary>
            public static readonly Result Good = new(true, "");
        }

        /// <summary>
        /// Action identifier for WinVerifyTrust's generic verify policy, passed to both the verify
        /// and the close call.
        /// </summary>
        private static readonly Guid GenericVerifyV2 =
            new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        // pinned publisher certificate subject
        public const string ExpectedSubject =
            "CN=Example Publisher, O=Example Publisher, L=Exampleville, S=ST, C=US";

        // Package identity, metadata and pinned installer assets expected in the
        // pending Velopack package.
        public const string ExpectedPackageId = "com.ralvolio.windows";
        /// <summary>
        /// Expected value of both the channel and os metadata fields.
        /// </summary>
        public const string ExpectedChannel = "win";
        /// <summary>
        /// Expected mainExe metadata value; the entry itself is looked up as lib/app/RalvoLio.exe.
        /// </summary>
        public const string ExpectedMainExecutable = "RalvoLio.exe";
        // Refresh both pinned hashes whenever the built installer brand assets change.
        public const string ExpectedIconSha256 =
            "f4ad0a6ef53595f78f52e57ece87a3c8e326fbd731d75579f1d7b7e56246a5d9";
        public const string ExpectedSplashSha256 =
            "70aa6da9c034acdc34ac87cf70ad0e5bf182384f27bbbdaf0b1d891188844b25";
        /// <summary>
        /// Exact set of nine entry names, compared ordinally and case-sensitively; the unexpected,
        /// missing and count checks in VerifyPackageCore require each name once and nothing else,
        /// and ValidateZipDirectoryBounds rejects a directory declaring more entries than this
        /// array holds.
        /// </summary>
        private static readonly string[] ExpectedArchivePaths =
        [
            "[Content_Types].xml",
            ExpectedPackageId + ".nuspec",
            "setup.ico",
            "splashimage.png",
            "_rels/.rels",
            "lib/app/RalvoLio_ExecutionStub.exe",
            "lib/app/RalvoLio.exe",
            "lib/app/sq.version",
            "lib/app/Squirrel.exe"
        ];

        /// <summary>
        /// Compares subjects after Normalize, so "CN=A,  O=B" and "cn=a, o=b" match, while a
        /// different component order or an extra component does not.
        /// </summary>
        public static bool SubjectMatches(string actual)
        => Normalize(actual) == Normalize(ExpectedSubject);

        /// Signed by the pinned RalvoLio publisher under an enforced WinVerifyTrust
        /// chain policy.
        public static Result VerifyFile(string path)
        {
            // Any non-Windows platform fails here before the native calls are attempted.
            if (!OperatingSystem.IsWindows())
                return new Result(false, "signature checks require Windows");
            // Only the file name, not the full path, appears in failure reasons.
            var name = Path.GetFileName(path);

            // Windows verifies the chain; the signer subject must match the pinned one.
            var verification = VerifyWithWindows(path);
            return EvaluateTrustResult(name, verification.HResult, verification.SignerSubject);
        }

        /// <summary>
        /// Turns the native outcome into a Result, checking in order a non-zero code, a missing
        /// signer subject, then a subject mismatch; for example code 0 with subject "CN=Other"
        /// yields "X is signed by CN=Other".
        /// </summary>
        internal static Result EvaluateTrustResult(string name, int hresult, string signerSubject)
        {
            // The code is printed as eight hex digits, for example -1 prints as 0xFFFFFFFF.
            if (hresult != 0)
                return new Result(false, $"Windows refused {name}'s signature (0x{hresult:X8})");
            // A success code with no readable subject still fails, because ReadSignerSubject
            // returns null whenever a pointer along the signer chain is missing or loading throws.
            if (string.IsNullOrWhiteSpace(signerSubject))
                return new Result(false, "Windows did not expose " + name + "'s signer certificate");
            if (!SubjectMatches(signerSubject))
                return new Result(false, name + " is signed by " + signerSubject);
            return Result.Good;
        }

        /// <summary>
        /// HResult is WinVerifyTrust's return value; SignerSubject is set only when that value is 0
        /// and the leaf certificate could be read.
        /// </summary>
        private sealed record NativeVerification(int HResult, string? SignerSubject);

        /// <summary>
        /// Always requests revocation checking for the whole chain.
        /// </summary>
        private static NativeVerification VerifyWithWindows(string path)
            => WinVerifyTrustFile(path, WTD_REVOKE_WHOLECHAIN);

        /// verifies with wintrust.dll
        private static NativeVerification WinVerifyTrustFile(string path, uint revocationChecks)
        {
            // The path string and the struct that points to it both live in unmanaged COM memory
            // so WinVerifyTrust can reach them through pFile; both are freed in the finally block.
            var fileInfo = new WinTrustFileInfo
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
                pcwszFilePath = Marshal.StringToCoTaskMemUni(path),
                hFile = IntPtr.Zero,
                pgKnownSubject = IntPtr.Zero,
            };
            var fileInfoPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf<WinTrustFileInfo>());
            // fDeleteOld is false because the freshly allocated block holds no earlier structure
            // to free.
            Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);

            // Fields not set here stay zero, including hWVTStateData, which the verify call fills
            // in.
            var data = new WinTrustData
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
                dwUIChoice = WTD_UI_NONE,
                fdwRevocationChecks = revocationChecks,
                dwUnionChoice = WTD_CHOICE_FILE,
                pFile = fileInfoPtr,
                dwStateAction = WTD_STATEACTION_VERIFY,
                dwProvFlags = WTD_SAFER_FLAG
            };

            try
            {
                var result = WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, ref data);
                // The subject is read only on success, and before the finally block closes the
                // state, since the provider data it walks comes from that state handle.
                var signerSubject = result == 0
                    ? ReadSignerSubject(data.hWVTStateData)
                    : null;
                return new NativeVerification(result, signerSubject);
            }
            catch (Exception)
            {
                // Any managed exception from marshalling or the native call becomes a fixed
                // non-zero code, which EvaluateTrustResult rejects.
                return new NativeVerification(unchecked((int)0x80004005), null);
            }
            finally
            {
                // Closing is needed only when the verify call produced state; the same struct is
                // reused with the close action so that handle is released.
                if (data.hWVTStateData != IntPtr.Zero)
                {
                    data.dwStateAction = WTD_STATEACTION_CLOSE;
                    _ = WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, ref data);
                }
                // Freed last, after the close call has used the same data struct that points at
                // this memory.
                Marshal.FreeCoTaskMem(fileInfo.pcwszFilePath);
                Marshal.FreeCoTaskMem(fileInfoPtr);
            }
        }

        /// <summary>
        /// Walks state, provider data, first signer, first element of its certificate chain, then
        /// the certificate context, copies the encoded certificate into managed memory and returns
        /// the loaded certificate's Subject. Returns null at the first zero pointer or empty count,
        /// and on any exception.
        /// </summary>
        private static string? ReadSignerSubject(IntPtr stateData)
        {
            try
            {
                var providerData = WTHelperProvDataFromStateData(stateData);
                if (providerData == IntPtr.Zero) return null;

                // Index 0 with counterSigner false selects the primary signer rather than a
                // countersignature.
                var signerData = WTHelperGetProvSignerFromChain(providerData, 0, false, 0);
                if (signerData == IntPtr.Zero) return null;

                var signer = Marshal.PtrToStructure<CryptProviderSigner>(signerData);
                if (signer.csCertChain == 0 || signer.pasCertChain == IntPtr.Zero)
                    return null;

                // The first element of pasCertChain is taken as the signer's leaf certificate,
                // whose subject is the one compared with the pinned value.
                var certificate = Marshal.PtrToStructure<CryptProviderCertificate>(signer.pasCertChain);
                if (certificate.pCert == IntPtr.Zero) return null;

                var context = Marshal.PtrToStructure<CertificateContext>(certificate.pCert);
                if (context.pbCertEncoded == IntPtr.Zero || context.cbCertEncoded == 0)
                    return null;

                // checked makes a length above int.MaxValue throw, which the catch turns into
                // null.
                var encoded = new byte[checked((int)context.cbCertEncoded)];
                Marshal.Copy(context.pbCertEncoded, encoded, 0, encoded.Length);
                // The certificate is disposed once its Subject string has been read.
                using var leaf = X509CertificateLoader.LoadCertificate(encoded);
                return leaf.Subject;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Validates the pending release before building any path: version and runtime must form a
        /// PackageIdentity, packageId must equal ExpectedPackageId, assetType must be exactly
        /// "Full", and fileName must equal the canonical name. Only then is that name joined to the
        /// packages directory and its containment checked. packagePath stays the empty string on
        /// every failure.
        /// </summary>
        public static Result ResolvePendingPackagePath(
            string? packagesDirectory,
            string packageId,
            string? version,
            string assetType,
            string fileName,
            string? runtime,
            out string packagePath)
        {
            // Assigned first so the out parameter holds a value on every early return.
            packagePath = "";
            var identityCheck = TryCreatePackageIdentity(version, runtime, out var pending);
            if (!identityCheck.Ok || pending is null) return identityCheck;
            if (!string.Equals(packageId, ExpectedPackageId, StringComparison.Ordinal))
                return new Result(false, "the pending update has the wrong package identity");
            if (!string.Equals(assetType, "Full", StringComparison.Ordinal))
                return new Result(false, "the pending update is not a full package");
            // For version 1.2.3 the only accepted name is com.ralvolio.windows-1.2.3-full.nupkg.
            var canonical = CanonicalFullPackageFileName(pending.Version);
            if (!string.Equals(fileName, canonical, StringComparison.Ordinal))
                return new Result(false, "the pending update has a noncanonical package filename");
            if (string.IsNullOrWhiteSpace(packagesDirectory))
                return new Result(false, "the update packages directory is unavailable");
            try
            {
                var root = Path.GetFullPath(packagesDirectory);
                // GetFullPath collapses relative segments, so containment is judged on the
                // resolved path.
                var candidate = Path.GetFullPath(Path.Combine(root, canonical));
                if (!IsContainedPackagePath(root, candidate))
                    return new Result(false, "the pending update resolves outside the packages directory");
                packagePath = candidate;
                return Result.Good;
            }
            catch
            {
                // Any exception while resolving the path is reported as an invalid path instead of
                // propagating.
                return new Result(false, "the pending update path is invalid");
            }
        }

        /// <summary>
        /// True when candidatePath resolves inside packagesDirectory; a path that does not exist
        /// yet or is not a reparse point passes on the lexical check alone, while an existing
        /// reparse point must also have its final link target inside. Any exception yields false.
        /// </summary>
        internal static bool IsContainedPackagePath(string packagesDirectory, string candidatePath)
        {
            try
            {
                // The trailing separator is trimmed so C:\pk\ and C:\pk give the same relative
                // paths.
                var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(packagesDirectory));
                var candidate = Path.GetFullPath(candidatePath);
                if (!IsLexicallyInside(root, candidate))
                    return false;

                var info = new FileInfo(candidate);
                // Without the ReparsePoint attribute there is no link to follow, so the lexical
                // result stands.
                if (!info.Exists || (info.Attributes & FileAttributes.ReparsePoint) == 0)
                    return true;

                // returnFinalTarget follows a chain of links to its end; a null target is
                // rejected.
                var target = info.ResolveLinkTarget(returnFinalTarget: true);
                return target is not null && IsLexicallyInside(root, Path.GetFullPath(target.FullName));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Decides containment from the relative path alone: it must be non-empty, not "." (the
        /// root itself), not rooted, and must not start with a ".." segment. For root C:\pk,
        /// C:\pk\a.nupkg gives a.nupkg (inside), while C:\pkx\a gives ..\pkx\a (outside).
        /// </summary>
        private static bool IsLexicallyInside(string root, string candidate)
        {
            var relative = Path.GetRelativePath(root, candidate);
            return relative.Length > 0
                && relative != "."
                && !Path.IsPathRooted(relative)
                && !string.Equals(relative, "..", StringComparison.Ordinal)
                && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
                && !relative.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal);
        }

        /// <summary>
        /// Shared by ResolvePendingPackagePath and VerifyPackageCore, so both accept exactly the
        /// same file name.
        /// </summary>
        private static string CanonicalFullPackageFileName(string version)
            => ExpectedPackageId + "-" + version + "-full.nupkg";

        /// <summary>
        /// Production entry point: supplies the real signature check, the real version-resource
        /// reader, the production limits and the pinned asset digests to VerifyPackageCore;
        /// extractRoot defaults to the system temp directory.
        /// </summary>
        public static Result VerifyPackage(
            string nupkgPath,
            string? expectedVersion,
            string? expectedRuntime,
            string? extractRoot = null)
            => VerifyPackageCore(
                nupkgPath, expectedVersion, expectedRuntime, extractRoot,
                VerifyFile, ReadEmbeddedFileVersion,
                ProductionPackageLimits, ExpectedIconSha256, ExpectedSplashSha256);

        /// <summary>
        /// Compressed archive and total expanded size are each capped at 256 MiB and any single
        /// entry at 128 MiB; metadata XML is limited to 64 KiB and entry names to 160 characters,
        /// and MaxEntryCount equals the number of expected paths.
        /// </summary>
        private static readonly PackageLimits ProductionPackageLimits = new(
            MaxArchiveBytes: 256L * 1024 * 1024,
            MaxEntryCount: 9,
            MaxEntryBytes: 128L * 1024 * 1024,
            MaxExpandedBytes: 256L * 1024 * 1024,
            MaxNameLength: 160,
            MaxMetadataBytes: 64L * 1024);

        /// <summary>
        /// Bounds applied across the archive, entry, name and XML checks; the test entry point may
        /// pass different ones.
        /// </summary>
        internal sealed record PackageLimits(
            long MaxArchiveBytes,
            int MaxEntryCount,
            long MaxEntryBytes,
            long MaxExpandedBytes,
            int MaxNameLength,
            long MaxMetadataBytes);

        /// <summary>
        /// Same pipeline as VerifyPackage with the signature check supplied by the caller; each
        /// null optional argument falls back to the production reader, limits or pinned digest.
        /// </summary>
        internal static Result VerifyPackageForTesting(
            string nupkgPath,
            string? expectedVersion,
            string? expectedRuntime,
            string? extractRoot,
            Func<string, Result> verifyFile,
            Func<string, EmbeddedFileVersion> readMainVersion = null,
            PackageLimits limits = null,
            string expectedIconSha256 = null,
            string expectedSplashSha256 = null)
            => VerifyPackageCore(
                nupkgPath, expectedVersion, expectedRuntime, extractRoot,
                verifyFile, readMainVersion ?? ReadEmbeddedFileVersion,
                limits ?? ProductionPackageLimits,
                expectedIconSha256 ?? ExpectedIconSha256,
                expectedSplashSha256 ?? ExpectedSplashSha256);

        /// <summary>
        /// Runs the checks in a fixed order: identity, existence, canonical name, compressed size
        /// and ZIP trailer before ZipFile opens the archive; then names and sizes of each entry;
        /// then the exact layout, manifests and assets; and only then extracts the three
        /// executables. Returns at the first failure. Exceptions inside the archive phase become a
        /// Result naming the exception type, and deleting the scratch directory is attempted on
        /// every exit from that phase.
        /// </summary>
        private static Result VerifyPackageCore(
            string nupkgPath,
            string? expectedVersion,
            string? expectedRuntime,
            string? extractRoot,
            Func<string, Result> verifyFile,
            Func<string, EmbeddedFileVersion> readMainVersion,
            PackageLimits limits,
            string expectedIconSha256,
            string expectedSplashSha256)
        {
            var identityCheck = TryCreatePackageIdentity(expectedVersion, expectedRuntime, out var expected);
            if (!identityCheck.Ok || expected is null) return identityCheck;
            // Existence is checked before the name so a missing file is reported as missing.
            if (!File.Exists(nupkgPath)) return new Result(false, "the update package is missing");
            if (!string.Equals(Path.GetFileName(nupkgPath), CanonicalFullPackageFileName(expected.Version), StringComparison.Ordinal))
                return new Result(false, "the update package filename is noncanonical");
            // cap the compressed size before opening the archive (zip bomb guard)
            long length;
            try
            {
                length = new FileInfo(nupkgPath).Length;
                // Read from the file system before ZipFile touches the archive, so an oversized
                // file is never parsed as a ZIP.
                if (length > limits.MaxArchiveBytes)
                    return new Result(false, "the update package exceeds the compressed-size limit");
            }
            catch
            {
                return new Result(false, "the update package could not be inspected");
            }
            // Checks the raw end record independently of ZipFile, using the length just measured.
            var directory = ValidateZipDirectoryBounds(nupkgPath, length, limits);
            if (!directory.Ok) return directory;

            // The scratch name derives from the package name, for example
            // rmx-verify-com.ralvolio.windows-1.2.3-full; any directory already there is deleted
            // first so ExtractExecutableBounded's CreateNew never meets a leftover file.
            var extractDir = Path.Combine(extractRoot ?? Path.GetTempPath(),
                "rmx-verify-" + Path.GetFileNameWithoutExtension(nupkgPath));
            try
            {
                if (Directory.Exists(extractDir)) Directory.Delete(extractDir, true);
                Directory.CreateDirectory(extractDir);

                using var zip = ZipFile.OpenRead(nupkgPath);
                // Checked again against the entries ZipFile actually parsed, in addition to the
                // count declared in the end record.
                if (zip.Entries.Count > limits.MaxEntryCount)
                    return new Result(false, "the update package contains too many archive entries");
                // entries is case-sensitive while canonicalNames ignores case, so lib/app/a.exe
                // and LIB/app/a.exe are rejected as aliases even though the dictionary alone would
                // accept both.
                var entries = new Dictionary<string, ZipArchiveEntry>(StringComparer.Ordinal);
                var canonicalNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                long expanded = 0;
                foreach (var entry in zip.Entries)
                {
                    var normalized = NormalizeArchivePath(entry.FullName, limits.MaxNameLength, out var name);
                    if (!normalized.Ok) return normalized;
                    if (!canonicalNames.Add(name) || !entries.TryAdd(name, entry))
                        return new Result(false, "the update package contains duplicate or aliased archive names");
                    // The upper 16 bits of the external attributes carry Unix mode bits; file-type
                    // bits 0xA000 mark a symbolic link.
                    var fileType = entry.ExternalAttributes >> 16 & 0xF000;
                    if (fileType == 0xA000)
                        return new Result(false, "the update package contains a symbolic-link entry: " + name);
                    // Declared uncompressed length; zero-length entries are rejected, so no
                    // expected file may be empty.
                    if (entry.Length <= 0)
                        return new Result(false, "the update package contains an empty entry: " + name);
                    if (entry.Length > limits.MaxEntryBytes)
                        return new Result(false, "the update package entry exceeds the size limit: " + name);
                    // Written as a subtraction so the running total cannot overflow; with a 256
                    // MiB cap, 200 MiB so far and a 60 MiB entry, 200 > 196 fails.
                    if (expanded > limits.MaxExpandedBytes - entry.Length)
                        return new Result(false, "the update package exceeds the expanded-size limit");
                    expanded += entry.Length;
                }

                // After the duplicate and alias checks, the unexpected, missing and count checks
                // leave exactly the nine expected names.
                var unexpected = entries.Keys.Except(ExpectedArchivePaths, StringComparer.Ordinal).ToList();
                if (unexpected.Count > 0)
                    return new Result(false, "the update package contains unexpected archive entry(s): " + string.Join(", ", unexpected));
                var missing = ExpectedArchivePaths.Except(entries.Keys, StringComparer.Ordinal).ToList();
                if (missing.Count > 0)
                    return new Result(false, "the update package is missing required archive entry(s): " + string.Join(", ", missing));
                if (entries.Count != ExpectedArchivePaths.Length)
                    return new Result(false, "the update package does not have the exact nine-entry layout");

                // Manifests are parsed straight from the archive stream without extraction, each
                // size-capped by LoadXml.
                var contentTypes = ValidateContentTypes(entries["[Content_Types].xml"], limits);
                if (!contentTypes.Ok) return contentTypes;
                var relationships = ValidateRelationships(entries["_rels/.rels"], limits);
                if (!relationships.Ok) return relationships;
                var nuspec = ValidatePackageMetadata(entries[ExpectedPackageId + ".nuspec"], expected, limits);
                if (!nuspec.Ok) return nuspec;
                // sq.version is held to the same package schema and field values as the nuspec.
                var version = ValidatePackageMetadata(entries["lib/app/sq.version"], expected, limits);
                if (!version.Ok) return version;
                // Each asset must begin with the given leading bytes and hash to its pinned
                // digest.
                var icon = ValidatePinnedAsset(
                    entries["setup.ico"], [0x00, 0x00, 0x01, 0x00],
                    expectedIconSha256, "installer icon");
                if (!icon.Ok) return icon;
                var splash = ValidatePinnedAsset(
                    entries["splashimage.png"], [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A],
                    expectedSplashSha256, "installer splash image");
                if (!splash.Ok) return splash;

                // Machine value each PE header must carry: the main executable follows the runtime
                // (0x8664 for win-x64, 0xAA64 for win-arm64), while the stub and Squirrel.exe must
                // carry 0x014C regardless of runtime.
                var executables = new Dictionary<string, ushort>(StringComparer.Ordinal)
                {
                    ["lib/app/RalvoLio.exe"] = expected.MainExecutableMachine,
                    ["lib/app/RalvoLio_ExecutionStub.exe"] = 0x014C,
                    ["lib/app/Squirrel.exe"] = 0x014C
                };
                foreach (var (entryName, machine) in executables)
                {
                    // Extracted under its bare file name; the three names differ, so targets in
                    // the scratch directory never collide.
                    var target = Path.Combine(extractDir, Path.GetFileName(entryName));
                    // Per executable the order is bounded extraction, PE header check, embedded
                    // version for the main executable, then the signature, so WinVerifyTrust sees
                    // only files whose PE signature and machine already passed.
                    var extracted = ExtractExecutableBounded(entries[entryName], target, limits.MaxEntryBytes);
                    if (!extracted.Ok) return extracted;
                    var pe = ValidatePortableExecutable(target, machine);
                    if (!pe.Ok) return pe;
                    if (string.Equals(entryName, "lib/app/RalvoLio.exe", StringComparison.Ordinal))
                    {
                        var binaryVersion = ValidateEmbeddedMainVersion(
                            target, expected.Version, readMainVersion);
                        if (!binaryVersion.Ok) return binaryVersion;
                    }
                    var signature = verifyFile(target);
                    if (!signature.Ok) return signature;
                }

                return Result.Good;
            }
            catch (Exception ex)
            {
                // Only the exception type name is reported, for example "the update package could
                // not be read (InvalidDataException)".
                return new Result(false, "the update package could not be read (" + ex.GetType().Name + ")");
            }
            finally
            {
                // A failed delete is swallowed so it cannot replace the verdict already being
                // returned.
                try { if (Directory.Exists(extractDir)) Directory.Delete(extractDir, true); }
                catch { /* leftover temp dir; not fatal */ }
            }
        }

        private static Result TryCreatePackageIdentity(
            string? version,
            string? runtime,
            out PackageIdentity? identity)
        {
            identity = null;
            var components = version?.Split('.') ?? [];
            if (components.Length != 3 || components.Any(component =>
                !uint.TryParse(component, out var value) ||
                !string.Equals(component, value.ToString(), StringComparison.Ordinal)))
                return new Result(false, "the update version is not a canonical three-part version");
            identity = runtime switch
            {
                "win-x64" => new PackageIdentity(version!, runtime, "x64", 0x8664),
                "win-arm64" => new PackageIdentity(version!, runtime, "arm64", 0xAA64),
                _ => null
            };
            return identity is not null
                ? Result.Good
                : new Result(false, "the update runtime is unsupported");
        }

        /// <summary>
        /// Rejects names that are empty, longer than maxLength, not already in Unicode form C,
        /// starting with "/", containing a backslash, colon or control character, or having an
        /// empty, ".", ".." or dot- or space-terminated segment. "lib/app/a.exe" passes; "lib//a",
        /// "lib/./a", "a.exe." and "C:x" fail. normalizedPath equals rawPath whenever the result is
        /// Ok.
        /// </summary>
        private static Result NormalizeArchivePath(
            string rawPath, int maxLength, out string normalizedPath)
        {
            // Comparing with the NFC form rejects names that differ from their composed form only
            // in how characters are encoded.
            normalizedPath = rawPath.Normalize(NormalizationForm.FormC);
            if (rawPath.Length == 0 || rawPath.Length > maxLength || rawPath != normalizedPath)
                return new Result(false, "the update package contains a malformed archive name");
            if (rawPath[0] == '/' || rawPath.Contains('\\') || rawPath.Contains(':') ||
                rawPath.Any(char.IsControl))
                return new Result(false, "the update package contains an unsafe archive name: " + rawPath);
            // Trailing dots and spaces are refused per segment because Windows path handling trims
            // them, which would let two different names reach the same file.
            if (rawPath.Split('/').Any(segment =>
                    segment.Length == 0 || segment is "." or ".." ||
                    segment.EndsWith(' ') || segment.EndsWith('.')))
                return new Result(false, "the update package contains an aliased archive name: " + rawPath);
            return Result.Good;
        }

        /// <summary>
        /// Reads up to the last 65,557 bytes (a 22-byte end record plus the largest comment) and
        /// scans backward for the end-record signature. The record must have an empty comment, end
        /// exactly at end of file, describe one disk with at most nine entries and no ZIP64
        /// markers, and its directory must end exactly where the record begins. For a 1,000-byte
        /// file the whole file is read, and a record at offset 978 requires directoryOffset +
        /// directorySize == 978.
        /// </summary>
        private static Result ValidateZipDirectoryBounds(string path, long archiveLength, PackageLimits limits)
        {
            if (archiveLength < 22)
                return new Result(false, "the update package has no ZIP directory");
            // For archives shorter than this window the whole file is read.
            var tailLength = checked((int)Math.Min(archiveLength, 22L + 65_535));
            var tail = new byte[tailLength];
            using (var stream = File.OpenRead(path))
            {
                stream.Position = archiveLength - tailLength;
                stream.ReadExactly(tail);
            }

            var eocd = -1;
            // Scanning from the end finds the last signature, which must then also be the record
            // that ends the file.
            for (var offset = tail.Length - 22; offset >= 0; offset--)
            {
                if (System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(
                        tail.AsSpan(offset, 4)) == 0x06054B50)
                {
                    eocd = offset;
                    break;
                }
            }
            if (eocd < 0)
                return new Result(false, "the update package has no ZIP end record");
            var record = tail.AsSpan(eocd);
            // Offset 20 holds the comment length; requiring zero together with eocd + 22 ==
            // tail.Length means no byte may follow the record.
            if (System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(record.Slice(20, 2)) != 0 ||
                eocd + 22 != tail.Length)
                return new Result(false, "the update package has a noncanonical ZIP trailer");
            var diskNumber = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(record.Slice(4, 2));
            var directoryDisk = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(record.Slice(6, 2));
            var diskEntries = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(record.Slice(8, 2));
            var totalEntries = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(record.Slice(10, 2));
            var directorySize = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(record.Slice(12, 4));
            var directoryOffset = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(record.Slice(16, 4));
            if (diskNumber != 0 || directoryDisk != 0 || diskEntries != totalEntries)
                return new Result(false, "the update package uses an unsupported split ZIP layout");
            if (totalEntries > limits.MaxEntryCount)
                return new Result(false, "the update package contains too many archive entries");
            if (totalEntries > ExpectedArchivePaths.Length)
                return new Result(false, "the update package has more than the exact nine-entry ZIP directory");
            // All-ones counts or offsets signal values held in ZIP64 records, which are rejected
            // rather than followed.
            if (totalEntries == ushort.MaxValue || directorySize == uint.MaxValue ||
                directoryOffset == uint.MaxValue)
                return new Result(false, "the update package uses an unsupported ZIP64 layout");
            if (directorySize > 1024 * 1024)
                return new Result(false, "the update package ZIP directory is too large");
            // Converts the record's position within tail back into a file offset.
            var actualEocdOffset = archiveLength - tailLength + eocd;
            // Widened to long so offset plus size cannot wrap; any bytes between the directory's
            // end and the end record make this fail.
            if ((long)directoryOffset + directorySize != actualEocdOffset)
                return new Result(false, "the update package ZIP directory bounds are inconsistent");
            return Result.Good;
        }

        /// <summary>
        /// Requires a package root in the nuspec namespace with only namespace-declaration
        /// attributes, a single metadata child and nothing else, and exactly the thirteen fields in
        /// expected, each once, in that namespace, with no attributes or child elements and text
        /// equal after trimming. Field order is free.
        /// </summary>
        private static Result ValidatePackageMetadata(
            ZipArchiveEntry entry, PackageIdentity identity, PackageLimits limits)
        {
            var xml = LoadXml(entry, limits, out var document);
            if (!xml.Ok || document?.Root is null) return xml;
            XNamespace ns = "http://schemas.microsoft.com/packaging/2010/07/nuspec.xsd";
            if (document.Root.Name != ns + "package" ||
                document.Root.Attributes().Any(attribute => !attribute.IsNamespaceDeclaration))
                return new Result(false, entry.FullName + " has invalid package metadata root");
            var metadataElements = document.Root.Elements(ns + "metadata").ToList();
            if (metadataElements.Count != 1 ||
                document.Root.Elements().Count() != 1 ||
                metadataElements[0].Attributes().Any(attribute => !attribute.IsNamespaceDeclaration))
                return new Result(false, entry.FullName + " has invalid package metadata structure");
            var expected = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["id"] = ExpectedPackageId,
                ["title"] = "RalvoLio",
                ["description"] = "RalvoLio",
                ["authors"] = "MelteVan LLC",
                ["version"] = identity.Version,
                ["channel"] = ExpectedChannel,
                ["mainExe"] = ExpectedMainExecutable,
                ["os"] = ExpectedChannel,
                ["rid"] = identity.Runtime,
                ["shortcutLocations"] = "StartMenuRoot",
                ["shortcutAumid"] = "velopack.com.ralvolio.windows",
                ["splashProgressColor"] = "#FFE14D",
                ["machineArchitecture"] = identity.Architecture
            };
            var fields = metadataElements[0].Elements().ToList();
            // The count check plus the distinct-name check stop a repeated field standing in for a
            // missing one; two version fields and no rid give 13 fields but only 12 distinct
            // names.
            if (fields.Count != expected.Count ||
                fields.Any(field => field.Name.Namespace != ns ||
                    field.HasElements || field.Attributes().Any() ||
                    !expected.TryGetValue(field.Name.LocalName, out var value) ||
                    !string.Equals(field.Value.Trim(), value, StringComparison.Ordinal)) ||
                fields.Select(field => field.Name.LocalName).Distinct(StringComparer.Ordinal).Count() != expected.Count)
                return new Result(false, entry.FullName + " does not match the pending release metadata");
            return Result.Good;
        }

        /// <summary>
        /// Requires a Types root in the content-types namespace holding exactly six Default
        /// elements and nothing else, each with exactly two attributes whose Extension and
        /// ContentType pair appears in expected, and no extension repeated.
        /// </summary>
        private static Result ValidateContentTypes(ZipArchiveEntry entry, PackageLimits limits)
        {
            var xml = LoadXml(entry, limits, out var document);
            if (!xml.Ok || document?.Root is null) return xml;
            XNamespace ns = "http://schemas.openxmlformats.org/package/2006/content-types";
            var expected = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["rels"] = "application/vnd.openxmlformats-package.relationships+xml",
                ["nuspec"] = "application/octet",
                ["ico"] = "application/octet",
                ["png"] = "application/octet",
                ["exe"] = "application/octet",
                ["version"] = "application/octet"
            };
            var defaults = document.Root.Elements(ns + "Default").ToList();
            if (document.Root.Name != ns + "Types" ||
                document.Root.Attributes().Any(attribute => !attribute.IsNamespaceDeclaration) ||
                defaults.Count != expected.Count ||
                document.Root.Elements().Count() != expected.Count ||
                defaults.Any(element => element.Attributes().Count() != 2 ||
                    !expected.TryGetValue((string)element.Attribute("Extension") ?? "", out var contentType) ||
                    !string.Equals((string)element.Attribute("ContentType"), contentType, StringComparison.Ordinal)) ||
                defaults.Select(element => (string)element.Attribute("Extension"))
                        .Distinct(StringComparer.Ordinal).Count() != expected.Count)
                return new Result(false, "the update package content-type manifest is invalid");
            return Result.Good;
        }

        /// <summary>
        /// Requires a single Relationship with exactly three attributes, Type, Target and Id,
        /// pointing at the package's nuspec with Id R1.
        /// </summary>
        private static Result ValidateRelationships(ZipArchiveEntry entry, PackageLimits limits)
        {
            var xml = LoadXml(entry, limits, out var document);
            if (!xml.Ok || document?.Root is null) return xml;
            XNamespace ns = "http://schemas.openxmlformats.org/package/2006/relationships";
            var relationships = document.Root.Elements(ns + "Relationship").ToList();
            if (document.Root.Name != ns + "Relationships" ||
                document.Root.Attributes().Any(attribute => !attribute.IsNamespaceDeclaration) ||
                relationships.Count != 1 ||
                document.Root.Elements().Count() != 1)
                return new Result(false, "the update package relationship manifest is invalid");
            var relationship = relationships[0];
            if (relationship.Attributes().Count() != 3 ||
                (string)relationship.Attribute("Type") != "http://schemas.microsoft.com/packaging/2010/07/manifest" ||
                (string)relationship.Attribute("Target") != "/" + ExpectedPackageId + ".nuspec" ||
                (string)relationship.Attribute("Id") != "R1")
                return new Result(false, "the update package relationship target is invalid");
            return Result.Good;
        }

        /// <summary>
        /// The size cap is applied to the declared entry length and again through
        /// MaxCharactersInDocument while parsing; DTDs are prohibited, no resolver is set and
        /// entity expansion is capped at zero characters. Parse errors are thrown, not returned,
        /// and reach VerifyPackageCore's catch.
        /// </summary>
        private static Result LoadXml(ZipArchiveEntry entry, PackageLimits limits, out XDocument document)
        {
            document = null;
            if (entry.Length > limits.MaxMetadataBytes)
                return new Result(false, "the update package metadata is too large: " + entry.FullName);
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = limits.MaxMetadataBytes,
                MaxCharactersFromEntities = 0
            };
            using var stream = entry.Open();
            using var reader = XmlReader.Create(stream, settings);
            document = XDocument.Load(reader, LoadOptions.None);
            return Result.Good;
        }

        /// <summary>
        /// Reads the whole entry, at most 8 MiB, into memory, requires the stream to end exactly at
        /// the declared length, checks the leading bytes, then compares the SHA-256 of the bytes
        /// with the pinned hex digest.
        /// </summary>
        private static Result ValidatePinnedAsset(
            ZipArchiveEntry entry, byte[] expectedMagic, string expectedSha256, string label)
        {
            if (entry.Length < expectedMagic.Length)
                return new Result(false, "the update package " + label + " is truncated");
            if (entry.Length > 8 * 1024 * 1024)
                return new Result(false, "the update package " + label + " exceeds the asset-size limit");
            var bytes = new byte[checked((int)entry.Length)];
            using var stream = entry.Open();
            stream.ReadExactly(bytes);
            // Another byte after ReadExactly means the data is longer than the central directory
            // declared.
            if (stream.ReadByte() != -1)
                return new Result(false, "the update package " + label + " exceeds its declared size");
            if (!bytes.AsSpan(0, expectedMagic.Length).SequenceEqual(expectedMagic))
                return new Result(false, "the update package " + label + " has the wrong file type");
            // FromHexString accepts upper- or lower-case hex; FixedTimeEquals returns false when
            // the lengths differ.
            var expected = Convert.FromHexString(expectedSha256);
            return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                System.Security.Cryptography.SHA256.HashData(bytes), expected)
                ? Result.Good
                : new Result(false, "the update package " + label + " does not match the pinned brand asset");
        }

        /// <summary>
        /// Copies in 64 KiB chunks into a file that must not already exist, stopping once the next
        /// chunk would pass maxBytes, then requires the copied total to equal the declared entry
        /// length. A partial file left on failure is removed with the scratch directory.
        /// </summary>
        private static Result ExtractExecutableBounded(
            ZipArchiveEntry entry, string target, long maxBytes)
        {
            using var input = entry.Open();
            using var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            var buffer = new byte[64 * 1024];
            long total = 0;
            while (true)
            {
                var read = input.Read(buffer, 0, buffer.Length);
                if (read == 0) break;
                // Subtraction form keeps the check overflow-free; with maxBytes 100 and 90 already
                // written, a 20-byte read fails since 90 > 80.
                if (total > maxBytes - read)
                    return new Result(false, "the update package entry expands past its limit: " + entry.FullName);
                output.Write(buffer, 0, read);
                total += read;
            }
            return total == entry.Length
                ? Result.Good
                : new Result(false, "the update package entry size is inconsistent: " + entry.FullName);
        }

        /// <summary>
        /// Reads the 64-byte DOS header, requires "MZ", follows the 32-bit PE offset stored at byte
        /// 60, and requires "PE\0\0" followed by a machine field equal to expectedMachine.
        /// </summary>
        private static Result ValidatePortableExecutable(string path, ushort expectedMachine)
        {
            using var stream = File.OpenRead(path);
            // 0x40 + 6 is the DOS header plus the signature and machine field at the smallest
            // offset the check below allows.
            if (stream.Length < 0x40 + 6)
                return new Result(false, Path.GetFileName(path) + " is not a valid executable");
            Span<byte> header = stackalloc byte[64];
            stream.ReadExactly(header);
            if (header[0] != (byte)'M' || header[1] != (byte)'Z')
                return new Result(false, Path.GetFileName(path) + " is not a Windows executable");
            var peOffset = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(header.Slice(60, 4));
            // The offset must land past the DOS header with room for the six bytes read; in a
            // 1,000-byte file any offset from 64 to 994 is accepted.
            if (peOffset < 64 || peOffset > stream.Length - 6)
                return new Result(false, Path.GetFileName(path) + " has an invalid executable header");
            stream.Position = peOffset;
            Span<byte> peHeader = stackalloc byte[6];
            stream.ReadExactly(peHeader);
            if (!peHeader.Slice(0, 4).SequenceEqual(new byte[] { (byte)'P', (byte)'E', 0, 0 }))
                return new Result(false, Path.GetFileName(path) + " has an invalid PE signature");
            var machine = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(peHeader.Slice(4, 2));
            return machine == expectedMachine
                ? Result.Good
                : new Result(false, Path.GetFileName(path) + " has the wrong machine architecture");
        }

        /// <summary>
        /// Two string-table versions and two fixed-block versions formatted as four dotted numbers;
        /// ValidateEmbeddedMainVersion compares all four.
        /// </summary>
        internal sealed record EmbeddedFileVersion(
            string ProductVersion,
            string FileVersion,
            string FixedProductVersion,
            string FixedFileVersion);

        /// <summary>
        /// Name is the ID field and Offset the data-or-subdirectory field of a resource directory
        /// entry; the high bit of Offset marks a subdirectory.
        /// </summary>
        private sealed record ResourceEntry(uint Name, uint Offset);

        /// <summary>
        /// Locates the resource directory through the PE optional header, copies at most 32 MiB of
        /// it, and passes the copy with its RVA so data-entry RVAs can be turned into offsets
        /// within that copy. Throws InvalidDataException on structural problems.
        /// </summary>
        private static EmbeddedFileVersion ReadEmbeddedFileVersion(string path)
        {
            using var stream = File.OpenRead(path);
            using var reader = new System.Reflection.PortableExecutable.PEReader(
                stream, System.Reflection.PortableExecutable.PEStreamOptions.LeaveOpen);
            var resources = reader.PEHeaders.PEHeader?.ResourceTableDirectory
                ?? throw new InvalidDataException("the executable has no PE optional header");
            if (resources.RelativeVirtualAddress <= 0 || resources.Size <= 0 || resources.Size > 32 * 1024 * 1024)
                throw new InvalidDataException("the executable has no bounded resource directory");
            // Reads from the section containing the RVA; GetContent throws if the directory runs
            // past that block.
            var block = reader.GetSectionData(resources.RelativeVirtualAddress);
            return ParseEmbeddedVersionResource(
                block.GetContent(0, resources.Size).ToArray(), resources.RelativeVirtualAddress);
        }

        /// <summary>
        /// Walks the three-level resource tree: type 16 must appear once and point to a name
        /// directory, each name must point to a language directory, and each language must point to
        /// a data entry. Up to 16 names, 16 languages per name and 16 versions in total are
        /// accepted.
        /// </summary>
        private static EmbeddedFileVersion ParseEmbeddedVersionResource(byte[] resource, int resourceRva)
        {
            var types = ReadResourceDirectory(resource, 0)
                .Where(entry => entry.Name == 16)
                .ToList();
            if (types.Count != 1 || (types[0].Offset & 0x8000_0000) == 0)
                throw new InvalidDataException("the executable has no unique VERSIONINFO resource type");
            var versions = new List<EmbeddedFileVersion>();
            var names = ReadResourceDirectory(resource, types[0].Offset & 0x7FFF_FFFF);
            if (names.Count == 0 || names.Count > 16)
                throw new InvalidDataException("the executable has an invalid VERSIONINFO name directory");
            foreach (var nameEntry in names)
            {
                if ((nameEntry.Offset & 0x8000_0000) == 0)
                    throw new InvalidDataException("the VERSIONINFO name does not point to a language directory");
                var languages = ReadResourceDirectory(resource, nameEntry.Offset & 0x7FFF_FFFF);
                if (languages.Count == 0 || languages.Count > 16)
                    throw new InvalidDataException("the executable has an invalid VERSIONINFO language directory");
                foreach (var languageEntry in languages)
                {
                    if ((languageEntry.Offset & 0x8000_0000) != 0)
                        throw new InvalidDataException("the VERSIONINFO language does not point to data");
                    versions.Add(ReadVersionDataEntry(resource, resourceRva, languageEntry.Offset));
                    if (versions.Count > 16)
                        throw new InvalidDataException("the executable has too many VERSIONINFO resources");
                }
            }
            // Record equality compares all four version strings, so two languages with different
            // FileVersion values are rejected.
            if (versions.Count == 0 || versions.Any(version => version != versions[0]))
                throw new InvalidDataException("the executable has missing or conflicting VERSIONINFO resources");
            return versions[0];
        }

        /// <summary>
        /// Reads a 16-byte directory header, takes the named and ID entry counts from bytes 12 and
        /// 14, and returns the 8-byte entries that follow; for 1 named and 2 ID entries at offset
        /// 0, 24 bytes from offset 16 are read.
        /// </summary>
        private static List<ResourceEntry> ReadResourceDirectory(byte[] resource, uint relativeOffset)
        {
            if (relativeOffset > int.MaxValue)
                throw new InvalidDataException("the resource directory offset is out of range");
            var offset = (int)relativeOffset;
            EnsureRange(resource, offset, 16);
            var named = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(resource.AsSpan(offset + 12, 2));
            var ids = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(resource.AsSpan(offset + 14, 2));
            // Two 16-bit counts sum to at most 131,070; the 1,024 cap keeps the eight-byte
            // multiplication small.
            var count = checked(named + ids);
            if (count > 1024) throw new InvalidDataException("the resource directory has too many entries");
            var bytes = checked(count * 8);
            EnsureRange(resource, offset + 16, bytes);
            var entries = new List<ResourceEntry>(count);
            for (var i = 0; i < count; i++)
            {
                var entryOffset = offset + 16 + i * 8;
                entries.Add(new ResourceEntry(
                    System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(resource.AsSpan(entryOffset, 4)),
                    System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(resource.AsSpan(entryOffset + 4, 4))));
            }
            return entries;
        }

        /// <summary>
        /// A data entry holds the data RVA, size, codepage and a reserved field; the RVA is made
        /// relative to the resource directory's RVA to index the copied block, so with the
        /// directory at 0x5000 and data at 0x5120, bytes from offset 0x120 are read.
        /// </summary>
        private static EmbeddedFileVersion ReadVersionDataEntry(
            byte[] resource, int resourceRva, uint dataEntryOffset)
        {
            if (dataEntryOffset > int.MaxValue)
                throw new InvalidDataException("the VERSIONINFO data entry offset is out of range");
            var entryOffset = (int)dataEntryOffset;
            EnsureRange(resource, entryOffset, 16);
            var dataRva = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(resource.AsSpan(entryOffset, 4));
            var size = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(resource.AsSpan(entryOffset + 4, 4));
            var codepage = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(resource.AsSpan(entryOffset + 12, 4));
            var relative = (long)dataRva - resourceRva;
            // Codepage must be 0 and size at most 65,535, the most a 16-bit block length can
            // describe.
            if (size == 0 || size > 65_535 || codepage != 0 || relative < 0 || relative > int.MaxValue)
                throw new InvalidDataException("the VERSIONINFO data entry is invalid");
            EnsureRange(resource, (int)relative, checked((int)size));
            return ParseVersionInfo(resource.AsSpan((int)relative, (int)size).ToArray());
        }

        /// <summary>
        /// Parses the VS_VERSION_INFO root, whose 52-byte value is the fixed block with the file
        /// version at bytes 8 to 15 and the product version at 16 to 23. Each string table under
        /// each StringFileInfo must hold one ProductVersion and one FileVersion, and all tables
        /// must agree on both.
        /// </summary>
        private static EmbeddedFileVersion ParseVersionInfo(byte[] data)
        {
            var root = ReadVersionBlock(data, 0, data.Length);
            if (root.Type != 0 || root.Key != "VS_VERSION_INFO" || root.ValueByteLength != 52)
                throw new InvalidDataException("the VERSIONINFO root is invalid");
            var value = data.AsSpan(root.ValueOffset, root.ValueByteLength);
            // The fixed block must begin with this signature; any other value means the root value
            // is not a fixed version block.
            if (System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(value.Slice(0, 4)) != 0xFEEF04BD)
                throw new InvalidDataException("the VERSIONINFO fixed block is invalid");
            // For example high 0x00010002 and low 0x00030000 format as 1.2.3.0.
            var fixedFileVersion = FormatVersion(
                System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(value.Slice(8, 4)),
                System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(value.Slice(12, 4)));
            var fixedProductVersion = FormatVersion(
                System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(value.Slice(16, 4)),
                System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(value.Slice(20, 4)));
            var productVersions = new HashSet<string>(StringComparer.Ordinal);
            var fileVersions = new HashSet<string>(StringComparer.Ordinal);
            var fileInfoBlocks = ReadVersionChildren(data, root)
                .Where(child => child.Key == "StringFileInfo")
                .ToList();
            if (fileInfoBlocks.Count == 0)
                throw new InvalidDataException("the VERSIONINFO string table is missing");
            foreach (var fileInfo in fileInfoBlocks)
            {
                if (fileInfo.ValueByteLength != 0)
                    throw new InvalidDataException("the VERSIONINFO string table has an unexpected value");
                var tables = ReadVersionChildren(data, fileInfo);
                if (tables.Count == 0)
                    throw new InvalidDataException("the VERSIONINFO translation table is missing");
                foreach (var table in tables)
                {
                    string product = null;
                    string file = null;
                    // Fields other than the two version strings are ignored.
                    foreach (var field in ReadVersionChildren(data, table))
                    {
                        if (field.Key == "ProductVersion")
                        {
                            if (product is not null)
                                throw new InvalidDataException("the VERSIONINFO ProductVersion is duplicated");
                            product = ReadVersionString(data, field);
                        }
                        else if (field.Key == "FileVersion")
                        {
                            if (file is not null)
                                throw new InvalidDataException("the VERSIONINFO FileVersion is duplicated");
                            file = ReadVersionString(data, field);
                        }
                    }
                    if (product is null || file is null)
                        throw new InvalidDataException("the VERSIONINFO version strings are missing");
                    productVersions.Add(product);
                    fileVersions.Add(file);
                }
            }
            // The sets collapse equal values, so several tables agreeing on one version pass while
            // any disagreement fails.
            if (productVersions.Count != 1 || fileVersions.Count != 1)
                throw new InvalidDataException("the VERSIONINFO version strings conflict");
            return new EmbeddedFileVersion(
                productVersions.Single(), fileVersions.Single(), fixedProductVersion, fixedFileVersion);
        }

        /// <summary>
        /// Reads a block header (length, value length, type), its null-terminated UTF-16 key, and
        /// the value aligned to four bytes; the whole block must fit inside parentEnd. Type 1 marks
        /// text, whose value length counts UTF-16 units and is doubled to bytes. Returns where
        /// children start, clamped to the block end.
        /// </summary>
        private static VersionBlock ReadVersionBlock(byte[] data, int offset, int parentEnd)
        {
            EnsureRange(data, offset, 6);
            if (parentEnd < offset + 6 || parentEnd > data.Length)
                throw new InvalidDataException("the VERSIONINFO block bounds are invalid");
            var length = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(offset, 2));
            var valueLength = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(offset + 2, 2));
            var type = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(offset + 4, 2));
            if (length < 6 || offset > parentEnd - length || type > 1)
                throw new InvalidDataException("the VERSIONINFO block header is invalid");
            var end = offset + length;
            var keyOffset = offset + 6;
            var valueEnd = keyOffset;
            // Scans two-byte units for the key's null terminator without passing the block end.
            while (valueEnd <= end - 2 &&
                   System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(valueEnd, 2)) != 0)
                valueEnd += 2;
            if (valueEnd > end - 2)
                throw new InvalidDataException("the VERSIONINFO block key is unterminated");
            var key = Encoding.Unicode.GetString(data, keyOffset, valueEnd - keyOffset);
            var value = AlignToFour(valueEnd + 2);
            // A text value with valueLength 6 occupies 12 bytes.
            var valueSize = type == 1 ? checked(valueLength * 2) : valueLength;
            if (value > end || valueSize > end - value)
                throw new InvalidDataException("the VERSIONINFO block value is out of bounds");
            // Children start at the next four-byte boundary after the value; clamping leaves a
            // block whose padding would run past its end with no children.
            var nextChild = AlignToFour(value + valueSize);
            if (nextChild > end) nextChild = end;
            return new VersionBlock(end, type, key, value, valueSize, nextChild);
        }

        /// <summary>
        /// Children are read from the parent's ChildrenOffset, each aligned to four bytes, until
        /// the parent's end; a tail shorter than a six-byte header must be all zero.
        /// </summary>
        private static List<VersionBlock> ReadVersionChildren(byte[] data, VersionBlock parent)
        {
            var children = new List<VersionBlock>();
            var offset = parent.ChildrenOffset;
            while (offset < parent.End)
            {
                offset = AlignToFour(offset);
                if (offset >= parent.End) break;
                if (parent.End - offset < 6)
                {
                    EnsureZeroPadding(data, offset, parent.End);
                    break;
                }
                var child = ReadVersionBlock(data, offset, parent.End);
                children.Add(child);
                offset = child.End;
            }
            return children;
        }

        /// <summary>
        /// Text values must be a non-zero, even byte count ending in a UTF-16 null with no other
        /// null inside; the terminator is dropped from the returned string.
        /// </summary>
        private static string ReadVersionString(byte[] data, VersionBlock block)
        {
            if (block.Type != 1 || block.ValueByteLength < 2 || block.ValueByteLength % 2 != 0)
                throw new InvalidDataException("the VERSIONINFO string value is invalid");
            var value = data.AsSpan(block.ValueOffset, block.ValueByteLength);
            var terminator = value.Length - 2;
            if (System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(value.Slice(terminator, value.Length - terminator)) != 0)
                throw new InvalidDataException("the VERSIONINFO string value is unterminated");
            var text = Encoding.Unicode.GetString(value[..^2]);
            if (text.Contains('\0'))
                throw new InvalidDataException("the VERSIONINFO string value contains an embedded null");
            return text;
        }

        private sealed record VersionBlock(
            int End, ushort Type, string Key, int ValueOffset, int ValueByteLength, int ChildrenOffset);

        /// <summary>
        /// Each 32-bit half holds two 16-bit parts, most significant first.
        /// </summary>
        private static string FormatVersion(uint high, uint low)
            => (high >> 16) + "." + (high & 0xFFFF) + "." + (low >> 16) + "." + (low & 0xFFFF);

        /// <summary>
        /// Rounds up to a multiple of four, for example 13 gives 16 and 16 stays 16; checked turns
        /// overflow into an exception.
        /// </summary>
        private static int AlignToFour(int value) => checked(value + 3) & ~3;

        /// <summary>
        /// Written as offset &gt; data.Length - length so offset + length is never computed and
        /// cannot overflow.
        /// </summary>
        private static void EnsureRange(byte[] data, int offset, int length)
        {
            if (offset < 0 || length < 0 || length > data.Length || offset > data.Length - length)
                throw new InvalidDataException("the embedded resource is out of bounds");
        }

        private static void EnsureZeroPadding(byte[] data, int start, int end)
        {
            for (var offset = start; offset < end; offset++)
                if (data[offset] != 0)
                    throw new InvalidDataException("the VERSIONINFO block padding is invalid");
        }

        /// <summary>
        /// Requires ProductVersion to equal the pending three-part version and the other three to
        /// equal it with ".0" appended; pending 1.2.3 needs ProductVersion 1.2.3 and FileVersion,
        /// fixed product and fixed file versions 1.2.3.0. Any exception from the reader becomes a
        /// failure Result.
        /// </summary>
        private static Result ValidateEmbeddedMainVersion(
            string path, string expectedVersion, Func<string, EmbeddedFileVersion> readVersion)
        {
            EmbeddedFileVersion actual;
            try { actual = readVersion(path); }
            catch { return new Result(false, "RalvoLio.exe has unreadable embedded version metadata"); }
            var expectedNative = expectedVersion + ".0";
            if (!string.Equals(actual.ProductVersion, expectedVersion, StringComparison.Ordinal) ||
                !string.Equals(actual.FileVersion, expectedNative, StringComparison.Ordinal) ||
                !string.Equals(actual.FixedProductVersion, expectedNative, StringComparison.Ordinal) ||
                !string.Equals(actual.FixedFileVersion, expectedNative, StringComparison.Ordinal))
                return new Result(false,
                    $"RalvoLio.exe embedded version does not match pending {expectedVersion} / {expectedNative}: " +
                    $"ProductVersion '{actual.ProductVersion ?? "<missing>"}', " +
                    $"FileVersion '{actual.FileVersion ?? "<missing>"}', fixed ProductVersion " +
                    $"'{actual.FixedProductVersion ?? "<missing>"}', fixed FileVersion " +
                    $"'{actual.FixedFileVersion ?? "<missing>"}'");
            return Result.Good;
        }
        #region policy
        /// <summary>
        /// A validated pending release: canonical version, runtime ID, architecture name for the
        /// metadata, and the PE machine value the main executable must carry.
        /// </summary>
        private sealed record PackageIdentity(
            string Version, string Runtime, string Architecture,
            ushort MainExecutableMachine);

        /// <summary>
        /// Splits on commas, trims each part, drops empty parts, rejoins without spaces and
        /// lower-cases; null is treated as empty.
        /// </summary>
        private static string Normalize(string s)
            => string.Join(",",
                   (s ?? "").Split(',').Select(p => p.Trim()).Where(p => p.Length > 0))
               .ToLowerInvariant();
        #endregion
    }
}
