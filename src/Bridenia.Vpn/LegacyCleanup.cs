/*
 * Removes what a previous deployment left behind: its program files, its data, its repair cache,
 * its Windows service and its tray Run entry. It does this only after the running deployment
 * proves it holds the same enrollment, device key and portal. Start runs a few background
 * attempts. Each attempt either cleans an orphaned repair cache or goes through PrepareAndFinish.
 * Prepare checks ownership and seals a receipt that records the SHA-256 of every file it will
 * later delete. Complete runs only once no related MSI still carries the recorded product code; it
 * checks the receipt against the live system again and deletes only files whose hashes still
 * match. Test exercises these rules against fixtures.
 */
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace Bridenia.Vpn;
internal static class LegacyCleanup
{
    /// <summary>
    /// Service name used with ServiceController and sc.exe; the registry paths below spell the same
    /// name literally.
    /// </summary>
    private const string OldService="BrideniaVpnGuardian";
    /// <summary>
    /// Passed to MsiEnumRelatedProducts, and compared with the UpgradeCode property of a cached MSI
    /// before that cache is claimed.
    /// </summary>
    private const string OldUpgradeCode="{C7B83839-5765-4D2C-B03E-1D2C95419AD4}";
    /// <summary>
    /// Windows Installer imports. The uint results are Win32 codes where 0 is success, and every
    /// opened handle is released with MsiCloseHandle. Prepare treats a non-negative
    /// MsiQueryProductState result as meaning the product is known to Windows Installer.
    /// </summary>
    [DllImport("msi.dll",CharSet=CharSet.Unicode)] private static extern int MsiQueryProductState(string productCode);
    [DllImport("msi.dll",CharSet=CharSet.Unicode)] private static extern uint MsiEnumRelatedProducts(string upgradeCode,uint reserved,uint index,StringBuilder productCode);
    [DllImport("msi.dll",CharSet=CharSet.Unicode)] private static extern uint MsiOpenDatabase(string path,nint persist,out uint database);
    [DllImport("msi.dll",CharSet=CharSet.Unicode)] private static extern uint MsiDatabaseOpenView(uint database,string query,out uint view);
    [DllImport("msi.dll")] private static extern uint MsiViewExecute(uint view,uint record);
    [DllImport("msi.dll")] private static extern uint MsiViewFetch(uint view,out uint record);
    [DllImport("msi.dll",CharSet=CharSet.Unicode)] private static extern uint MsiRecordGetString(uint record,uint field,StringBuilder value,ref uint length);
    [DllImport("msi.dll")] private static extern uint MsiRecordReadStream(uint record,uint field,byte[] value,ref uint length);
    [DllImport("msi.dll")] private static extern uint MsiCloseHandle(uint handle);
    /// <summary>
    /// These paths are computed on every access, so ValidateCurrent compares receipt paths against
    /// the current environment rather than against cached values.
    /// </summary>
    private static string OldApp=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"BRIDENIA VPN");
    private static string OldRoot=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"BRIDENIA","VPN");
    private static string OldCache=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"BRIDENIA","RmmRepair");
    /// <summary>
    /// The receipt and marker live under the current data root, so they outlive the deletion of the
    /// old folders and let a later attempt resume.
    /// </summary>
    private static string ReceiptPath=>Path.Combine(Wire.DataRoot,"legacy-cleanup.bin");
    private static string MarkerPath=>Path.Combine(Wire.DataRoot,"legacy-product-code.txt");

    /// <summary>
    /// Returns without scheduling anything when running inside the old deployment, when no portal
    /// is configured, or when none of the old data root, receipt or old cache exists. Otherwise it
    /// starts one fire-and-forget task that makes up to three attempts.
    /// </summary>
    internal static void Start(PackageSettings settings,Action<string> log,CancellationToken token)
    {
        if(!IsScoped()||settings.PortalUrl.Length==0||
            (!Directory.Exists(OldRoot)&&!File.Exists(ReceiptPath)&&
                !Directory.Exists(OldCache)))return;
        _=Task.Run(async()=>{
            for(int attempt=0;attempt<3&&!token.IsCancellationRequested;attempt++)
            {
                try
                {
                    // The first attempt waits 20 seconds and each retry waits 45, so three
                    // attempts spend at least 110 seconds waiting. Cancellation during the delay
                    // ends the loop through the OperationCanceledException handler.
                    await Task.Delay(TimeSpan.FromSeconds(attempt==0?20:45),token);
                    // Without the old data root or a receipt, only the cache can remain, so only
                    // the cache path runs and PrepareAndFinish is skipped.
                    if(!Directory.Exists(OldRoot)&&!File.Exists(ReceiptPath))
                    {
                        CleanOrphanCache(settings);
                        log("Verified legacy repair cache removed; current enrollment and device keys retained.");
                        break;
                    }
                    // The product delegate reads back the receipt that Prepare has just written or
                    // revalidated, so Prepare must run first; PrepareAndFinish guarantees that
                    // order.
                    var removed=PrepareAndFinish(
                        Prepare,
                        ()=>ReadReceipt().Product,
                        RelatedProducts,
                        Complete);
                    // False means the old MSI is still registered, so its files are left for
                    // installer servicing and a later start will call Complete.
                    log(removed
                        ?"Legacy deployment files removed after verified enrollment migration."
                        :"Legacy migration verified. Installer servicing will remove the previous package; enrollment and saved pause remain unchanged.");
                    break;
                }
                catch(OperationCanceledException){break;}
                catch(Exception ex) when(ex is IOException or UnauthorizedAccessException
                    or CryptographicException or InvalidOperationException
                    or Win32Exception or System.TimeoutException
                    or System.ServiceProcess.TimeoutException or JsonException)
                {
                    // Only the third failure is logged. Earlier failures of the listed types are
                    // retried silently. Exceptions outside the filter are not caught here and end
                    // the task.
                    if(attempt==2)
                        log("Legacy cleanup deferred; old files were retained for recovery. "+ex.Message);
                }
            }
        },token);
    }

    /// <summary>
    /// Prepare runs first, so any ownership failure throws before anything is deleted. Complete is
    /// skipped only when the product code is non-empty and appears in the registered list, compared
    /// case-insensitively. For example, product "" always reaches Complete, and product X with
    /// registrations [X] returns false. The delegates let Test substitute fixtures.
    /// </summary>
    private static bool PrepareAndFinish(
        Action prepare,
        Func<string> product,
        Func<string[]> registered,
        Action complete)
    {
        prepare();
        var productCode=product();
        if(productCode.Length>0&&
            registered().Contains(productCode,StringComparer.OrdinalIgnoreCase))
            return false;
        complete();
        return true;
    }

    /// <summary>
    /// Handles a cache that outlived the old data folder. It still requires a ready current
    /// enrollment, a matching device key, valid state and a running current service before touching
    /// anything.
    /// </summary>
    private static void CleanOrphanCache(PackageSettings settings)
    {
        RequireSystem();RequireScoped();
        var identity=ReadIdentity(Path.Combine(
            Wire.DataRoot,"Private","enrollment.bin"));
        if(!Guid.TryParse(identity["Id"]?.GetValue<string>(),
            out var deploymentGuid)||deploymentGuid==Guid.Empty)
            throw new IOException("Current enrollment is not ready for cache cleanup.");
        // When KeyAlias is absent, the alias is rebuilt from the GUID that names the current data
        // folder plus the deployment GUID, each in 32-digit "N" form.
        var alias=identity["KeyAlias"]?.GetValue<string>()??"";
        if(alias.Length==0)
        {
            if(!Guid.TryParse(Path.GetFileName(Wire.DataRoot),out var migratedGuid))
                throw new IOException("Invalid current deployment identity.");
            alias="VPNAgent-"+migratedGuid.ToString("N")+"-"+deploymentGuid.ToString("N");
        }
        ValidateIdentity(identity,alias);
        ValidateState(Path.Combine(Wire.DataRoot,"Private","state.bin"));
        using var service=new ServiceController(Wire.ServiceName);
        if(service.Status!=ServiceControllerStatus.Running)
            throw new IOException("Current guardian must be running before cache cleanup.");
        // An empty product code skips the product comparison in CacheInventory. An empty result
        // means ownership was not proven, and the IOException lets Start retry.
        var files=CacheInventory("",settings);
        if(files.Length==0)
            throw new IOException("Legacy cache ownership could not be verified; files were retained.");
        CheckInventory(OldCache,files);DeleteCacheInventory(OldCache,files);
        // Every hash is checked before the first delete. Afterwards the shared parent folder is
        // removed only if nothing else remains in it.
        DeleteEmptyDirectories(OldCache);DeleteParentIfEmpty(Path.GetDirectoryName(OldCache));
    }

    /// <summary>
    /// OrderBy is stable and gives the MSI key 1, so the signed MSI is deleted last. If a hash
    /// mismatch stops deletion earlier, the MSI remains and can prove ownership on the next
    /// attempt.
    /// </summary>
    private static void DeleteCacheInventory(string root,Item[] files)
        => DeleteInventory(root,files.OrderBy(item=>
            item.RelativePath.Equals("BRIDENIA-VPN.msi",StringComparison.OrdinalIgnoreCase)
                ?1:0).ToArray());

    /// <summary>
    /// Runs in two modes. If a receipt already exists, it is revalidated and reused, and the marker
    /// is brought in line with it. Otherwise a new receipt is built from scratch.
    /// </summary>
    internal static void Prepare()
    {
        RequireSystem();RequireScoped();
        if(File.Exists(ReceiptPath))
        {
            var existing=ReadReceipt();
            ValidateCurrent(existing);
            if(existing.Product.Length>0)
                WriteProtected(MarkerPath,Encoding.UTF8.GetBytes(existing.Product));
            else DeleteIfPresent(MarkerPath);
            return;
        }
        var settings=LegacyMigration.CurrentSettings();
        // Only an absolute https portal URL counts as a portal deployment.
        if(!Uri.TryCreate(settings.PortalUrl,UriKind.Absolute,out var portal)||portal.Scheme!=Uri.UriSchemeHttps)
            throw new IOException("This is not a portal deployment.");
        var oldIdentity=ReadIdentity(Path.Combine(OldRoot,"Private","enrollment.bin"));
        var current=ReadIdentity(Path.Combine(Wire.DataRoot,"Private","enrollment.bin"));
        // The old and current enrollment files must carry the same non-empty GUID and the same
        // non-empty token.
        if(!SameEnrollment(oldIdentity,current))
            throw new IOException("Legacy enrollment belongs to a different device or server.");
        var id=Guid.Parse(current["Id"]!.GetValue<string>());
        var alias=current["KeyAlias"]?.GetValue<string>()??"";
        // The migrated identity must use the alias "BRIDENIA-VPN-" followed by the enrollment GUID
        // in 32-digit form, with no braces or hyphens.
        if(alias!="BRIDENIA-VPN-"+id.ToString("N"))throw new IOException("Current enrollment does not use the migrated legacy identity.");
        ValidateIdentity(current,alias);ValidateState(Path.Combine(Wire.DataRoot,"Private","state.bin"));
        ValidateState(Path.Combine(OldRoot,"Private","state.bin"));
        Native.RejectReparsePath(OldApp);Native.RejectReparsePath(OldRoot);
        string oldDll=Path.Combine(OldApp,"BRIDENIA.Vpn.dll");
        // True only when the old DLL exists and LegacyMigration accepts it for this portal. A DLL
        // that exists but is rejected stops preparation on the next line.
        bool package=File.Exists(oldDll)&&LegacyMigration.OwnedPackage(oldDll,settings);
        if(File.Exists(oldDll)&&!package)throw new IOException("Legacy package is not signed for this portal.");
        // Product code from the old app folder, or else from the marker. The result is either ""
        // or a braced upper-case GUID.
        string product=ProductCode();
        var related=RelatedProducts();
        // A product known to Windows Installer but not listed under the old upgrade code is
        // treated as belonging to a different installer.
        if(product.Length>0&&MsiQueryProductState(product)>=0&&
            !related.Contains(product,StringComparer.OrdinalIgnoreCase))
            throw new IOException("Legacy product marker belongs to another installer.");
        // A product registered under the old upgrade code is accepted only when the old DLL was
        // verified.
        if(product.Length>0&&related.Contains(product,StringComparer.OrdinalIgnoreCase)&&!package)throw new IOException("The installed legacy package cannot be verified.");
        // The old service is stopped and disabled before any inventory is taken.
        StopOldService();
        // Program files are recorded only for a verified package. Otherwise no app files enter the
        // receipt, and Complete deletes none from OldApp.
        var appFiles=package?AppInventory():Array.Empty<Item>();
        // Only the Private subtree is inventoried, but paths are relative to OldRoot. Other
        // content under OldRoot is never recorded.
        var dataFiles=Inventory(OldRoot,Path.Combine(OldRoot,"Private"));
        // A cached MSI whose product differs from this product code yields an empty list, so the
        // cache is not claimed now.
        var cacheFiles=CacheInventory(product,settings);
        // Only the SHA-256 of the token is stored. Later checks hash the live token and compare.
        var receipt=new Receipt(id,StoreHash(current["Token"]!.GetValue<string>()),alias,portal.AbsoluteUri,
            settings.SigningThumbprint,Path.GetFullPath(Wire.DataRoot),
            Path.GetFullPath(OldApp),Path.GetFullPath(OldRoot),Path.GetFullPath(OldCache),product,package,appFiles,dataFiles,cacheFiles);
        // The new receipt passes the same validation as a stored one before it is sealed and
        // written, so a receipt that would fail is never persisted.
        ValidateCurrent(receipt);
        WriteProtected(ReceiptPath,Native.Seal(Encoding.UTF8.GetBytes(Wire.Encode(receipt))));
        // The marker keeps the product code readable by ProductCode after OldApp and its
        // product-code.txt are gone.
        if(product.Length>0)
            WriteProtected(MarkerPath,Encoding.UTF8.GetBytes(product));
    }

    /// <summary>
    /// Deletes what the receipt lists. It runs again every check that could have changed since
    /// Prepare, and refuses while the recorded MSI is still registered.
    /// </summary>
    internal static void Complete()
    {
        RequireSystem();RequireScoped();
        if(!File.Exists(ReceiptPath))throw new IOException("Verified legacy cleanup receipt is missing.");
        var receipt=ReadReceipt();ValidateCurrent(receipt);
        if(receipt.Product.Length>0&&RelatedProducts().Contains(receipt.Product,StringComparer.OrdinalIgnoreCase))
            throw new IOException("Legacy MSI is still registered. Installer servicing must finish first.");
        string oldEnrollment=Path.Combine(OldRoot,"Private","enrollment.bin");
        // An old enrollment that is still present must still hash to the recorded token. The
        // token's hash is compared, so the token itself is not stored.
        if(File.Exists(oldEnrollment))
        {
            var identity=ReadIdentity(oldEnrollment);
            if(Guid.Parse(identity["Id"]!.GetValue<string>())!=receipt.Id||
                StoreHash(identity["Token"]!.GetValue<string>())!=receipt.TokenHash)
                throw new IOException("Legacy data changed ownership; cleanup stopped.");
        }
        string oldPackage=Path.Combine(OldApp,"BRIDENIA.Vpn.dll");
        if(File.Exists(oldPackage)&&!LegacyMigration.OwnedPackage(oldPackage,LegacyMigration.CurrentSettings()))
            throw new IOException("Legacy application changed portal ownership; cleanup stopped.");
        // An old executable with no DLL beside it cannot be checked for signature ownership, so
        // cleanup stops.
        if(!File.Exists(oldPackage)&&File.Exists(Path.Combine(OldApp,"BRIDENIA.Vpn.exe")))
            throw new IOException("Legacy executable ownership cannot be verified; cleanup stopped.");
        // A receipt written when the cache could not be verified gets a cache inventory now, if
        // one can be proven. The rewritten receipt is used for the rest of this run.
        if(receipt.CacheFiles.Length==0&&Directory.Exists(OldCache))
        {
            var verifiedCache=CacheInventory(receipt.Product,
                LegacyMigration.CurrentSettings());
            if(verifiedCache.Length>0)
            {
                receipt=receipt with {CacheFiles=verifiedCache};
                WriteProtected(ReceiptPath,Native.Seal(
                    Encoding.UTF8.GetBytes(Wire.Encode(receipt))));
            }
        }
        // All three inventories are checked before any deletion, so one changed file anywhere
        // leaves every file in place.
        CheckInventory(receipt.App,receipt.AppFiles);CheckInventory(receipt.Data,receipt.DataFiles);CheckInventory(receipt.Cache,receipt.CacheFiles);
        // The service is stopped and unregistered before its executable is deleted.
        StopOldService();RemoveOldRegistration();
        DeleteInventory(receipt.App,receipt.AppFiles);DeleteInventory(receipt.Data,receipt.DataFiles);
        DeleteCacheInventory(receipt.Cache,receipt.CacheFiles);
        DeleteEmptyDirectories(receipt.App);DeleteEmptyDirectories(receipt.Data);
        DeleteEmptyDirectories(receipt.Cache);
        // The marker and receipt are removed last. A failure earlier leaves the receipt in place,
        // so the next Start passes its existence check and Complete resumes. Files already deleted
        // are skipped by DeleteInventory.
        DeleteIfPresent(MarkerPath);DeleteIfPresent(ReceiptPath);
        // Removes the shared parent of OldRoot only when it is empty.
        DeleteParentIfEmpty(Path.GetDirectoryName(OldRoot));
    }

    /// <summary>
    /// Called by Prepare (for new and stored receipts) and by Complete. It rejects a receipt whose
    /// target folders, portal, publisher, enrollment, device key or state no longer match the
    /// running deployment.
    /// </summary>
    private static void ValidateCurrent(Receipt receipt)
    {
        RequireScoped();
        if(!SamePath(receipt.App,OldApp)||!SamePath(receipt.Data,OldRoot)||
            !SamePath(receipt.Cache,OldCache)||
            !SamePath(receipt.CurrentRoot,Wire.DataRoot))throw new IOException("Invalid legacy cleanup targets.");
        var settings=LegacyMigration.CurrentSettings();
        if(!LegacyMigration.SamePortal(receipt.Portal,settings.PortalUrl)||
            !receipt.Publisher.Equals(settings.SigningThumbprint,StringComparison.OrdinalIgnoreCase))
            throw new IOException("Legacy cleanup belongs to a different portal.");
        var identity=ReadIdentity(Path.Combine(Wire.DataRoot,"Private","enrollment.bin"));
        if(Guid.Parse(identity["Id"]!.GetValue<string>())!=receipt.Id||
            StoreHash(identity["Token"]!.GetValue<string>())!=receipt.TokenHash||
            identity["KeyAlias"]?.GetValue<string>()!=receipt.KeyAlias)
            throw new IOException("Current migrated identity changed; old data was retained.");
        ValidateIdentity(identity,receipt.KeyAlias);
        ValidateState(Path.Combine(Wire.DataRoot,"Private","state.bin"));
        using var service=new ServiceController(Wire.ServiceName);
        if(service.Status!=ServiceControllerStatus.Running)throw new IOException("Current guardian must be running before legacy cleanup.");
        // An empty product code is allowed. A non-empty one must parse as a GUID, because it is
        // compared with installer registrations.
        if(receipt.Product.Length>0&&!Guid.TryParse(receipt.Product,out _))
            throw new IOException("Invalid legacy product identity.");
        // Item1 is the root and Item2 its files. Contained is called only for its throw on an
        // escaping path or reparse point; its return value is ignored.
        foreach(var root in new[]{(receipt.App,receipt.AppFiles),(receipt.Data,receipt.DataFiles),(receipt.Cache,receipt.CacheFiles)})
            foreach(var item in root.Item2)Contained(root.Item1,item.RelativePath);
    }

    /// <summary>
    /// A missing Token makes ?.GetValue yield a null int, and null &gt; 0 is false, so a missing
    /// field and an empty one both throw. The machine key from the software key storage provider
    /// must export the same SubjectPublicKeyInfo as the certificate.
    /// </summary>
    private static void ValidateIdentity(JsonNode identity,string alias)
    {
        if(!(identity["Token"]?.GetValue<string>().Length>0)||
            !(identity["Certificate"]?.GetValue<string>().Length>0))
            throw new IOException("Migrated enrollment is not yet established.");
        if(!CngKey.Exists(alias,CngProvider.MicrosoftSoftwareKeyStorageProvider,
            CngKeyOpenOptions.MachineKey))
            throw new IOException("Migrated device key is missing.");
        using var key=new RSACng(CngKey.Open(alias,
            CngProvider.MicrosoftSoftwareKeyStorageProvider,CngKeyOpenOptions.MachineKey));
        using var certificate=X509Certificate2.CreateFromPem(identity["Certificate"]!.GetValue<string>());
        using var publicKey=certificate.GetRSAPublicKey()??throw new IOException("Migrated certificate has no RSA key.");
        if(!CryptographicOperations.FixedTimeEquals(
            key.ExportSubjectPublicKeyInfo(),publicKey.ExportSubjectPublicKeyInfo()))
            throw new IOException("Migrated certificate and device key do not match.");
    }

    /// <summary>
    /// True only when the previous Id is a non-empty GUID, the current Id parses to the same GUID,
    /// the current token is non-empty and both tokens are equal under ordinal comparison. A changed
    /// token or a new Id returns false.
    /// </summary>
    internal static bool SameEnrollment(JsonNode previous,JsonNode current)
    {
        var previousId=previous["Id"]?.GetValue<string>();
        var currentId=current["Id"]?.GetValue<string>();
        var previousToken=previous["Token"]?.GetValue<string>();
        var currentToken=current["Token"]?.GetValue<string>();
        return Guid.TryParse(previousId,out var previousGuid)&&previousGuid!=Guid.Empty&&
            Guid.TryParse(currentId,out var currentGuid)&&previousGuid==currentGuid&&
            !string.IsNullOrEmpty(currentToken)&&previousToken==currentToken;
    }
    private static JsonNode ReadIdentity(string path)
        => LegacyMigration.ReadNode(path);
    /// <summary>
    /// The state file is unsealed and decoded. It is rejected while a removal is flagged, or when
    /// any profile has a non-GUID Id or no OwnerSid. An empty profile list passes.
    /// </summary>
    private static void ValidateState(string path)
    {
        Native.RejectReparsePath(path);var state=Wire.Decode<PersistentState>(Encoding.UTF8.GetString(
            Native.Unseal(File.ReadAllBytes(path))));
        if(state.Removing||state.Profiles.Any(p=>!Guid.TryParse(p.Id,out _)||string.IsNullOrEmpty(p.OwnerSid)))
            throw new IOException("Migrated state is not ready for cleanup.");
    }
    /// <summary>
    /// Both paths are made full, trailing separators are trimmed and the result is compared
    /// case-insensitively, so "C:\X\" equals "c:\x".
    /// </summary>
    internal static bool SamePath(string a,string b)=>Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar).Equals(Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar),StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Returns the full path of relative under root, or throws. A colon rejects alternate streams
    /// such as "state.bin:alternate" and drive-relative forms.
    /// </summary>
    internal static string Contained(string root,string relative)
    {
        if(string.IsNullOrWhiteSpace(relative)||Path.IsPathRooted(relative)||relative.Contains(':'))
            throw new IOException("Invalid legacy file path.");
        var full=Path.GetFullPath(Path.Combine(root,relative));
        // The prefix includes a trailing separator. With root C:\a\b, "../b-other/f" resolves to
        // C:\a\b-other\f, which lacks the prefix "C:\a\b\" and is rejected. A path that resolves
        // to root itself is rejected too.
        if(!full.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))
            throw new IOException("Legacy file path escapes its owned folder.");
        Native.RejectReparsePath(full);return full;
    }
    /// <summary>
    /// Walks subtree depth-first with an explicit stack, rejecting reparse points at every entry.
    /// It records files relative to root with their SHA-256. Only files are counted, and the
    /// 10,001st file throws.
    /// </summary>
    private static Item[] Inventory(string root,string subtree)
    {
        if(!Directory.Exists(subtree))return Array.Empty<Item>();
        Native.RejectReparsePath(root);Native.RejectReparsePath(subtree);
        var result=new List<Item>();var stack=new Stack<string>();stack.Push(subtree);
        while(stack.TryPop(out var folder))
            foreach(var entry in Directory.EnumerateFileSystemEntries(folder))
            {
                Native.RejectReparsePath(entry);
                if(Directory.Exists(entry))stack.Push(entry);
                else result.Add(new Item(Path.GetRelativePath(root,entry),HashFile(entry)));
                if(result.Count>10000)throw new IOException("Unexpected legacy file count; cleanup stopped.");
            }
        return result.ToArray();
    }
    /// <summary>
    /// Owned program files are the manifest's keys plus the two recovery files, with
    /// case-insensitive duplicates removed. The manifest values are not used. Listed names that do
    /// not exist are skipped.
    /// </summary>
    private static Item[] AppInventory()
    {
        string manifestPath=Path.Combine(OldApp,"recovery-manifest.json");
        Native.RejectReparsePath(manifestPath);
        if(!File.Exists(manifestPath))
            throw new IOException("Legacy file ownership manifest is missing.");
        var relatives=Wire.Decode<Dictionary<string,string>>(File.ReadAllText(manifestPath)).Keys
            .Concat(new[]{
                "Recovery.zip","recovery-manifest.json"
            })
            .Distinct(StringComparer.OrdinalIgnoreCase);
        return relatives.Select(relative=>Contained(OldApp,relative))
            .Where(File.Exists)
            .Select(file=>new Item(Path.GetRelativePath(OldApp,file),
                HashFile(file))).ToArray();
    }

    /// <summary>
    /// Claims the cache only when every proof holds; any failed proof returns an empty array
    /// instead of throwing. fixtureCache points the same checks at a Test folder.
    /// </summary>
    private static Item[] CacheInventory(string product,PackageSettings settings,
        string? fixtureCache=null)
    {
        string cache=fixtureCache??OldCache;
        string target=Path.Combine(cache,"BRIDENIA-VPN.msi");
        if(!File.Exists(target))return Array.Empty<Item>();
        Native.RejectReparsePath(target);
        // Hashed first, so the final comparison can detect an MSI replaced while the checks ran.
        string hash=HashFile(target);
        if(!Guid.TryParse(MsiProperty(target,"ProductCode"),out var cachedProduct)||
            !Guid.TryParse(MsiProperty(target,"UpgradeCode"),out var upgrade)||
            upgrade!=Guid.Parse(OldUpgradeCode))return Array.Empty<Item>();
        if(product.Length>0&&(!Guid.TryParse(product,out var registered)||
            cachedProduct!=registered))return Array.Empty<Item>();
        using var certificate=new X509Certificate2(
            X509Certificate.CreateFromSignedFile(target));
        // The signer thumbprint must equal the configured publisher. The Authenticode status is
        // then checked separately through PowerShell with a 20 second limit.
        if(!certificate.Thumbprint.Equals(settings.SigningThumbprint,
            StringComparison.OrdinalIgnoreCase))return Array.Empty<Item>();
        string trust="if ((Get-AuthenticodeSignature -LiteralPath "+
            PowerShellQuoted(target)+").Status -ne 'Valid') { exit 1 }";
        if(Processes.Run(Path.Combine(Environment.SystemDirectory,"WindowsPowerShell",
            "v1.0","powershell.exe"),new[]{"-NoProfile","-NonInteractive","-Command",trust},
            TimeSpan.FromSeconds(20))!=0
            ||!CachedPackageBelongsToPortal(target,settings,fixtureCache)
            )
            return Array.Empty<Item>();
        // Only these seven names can be captured. Anything else in the cache folder is left alone.
        var relatives=new[]{"BRIDENIA-VPN.msi","BRIDENIA-VPN.download.msi","repair.log",
            "repair.log.previous","msi-install.log","update-check.txt",
            "legacy-remove.log"};
        var result=relatives.Select(relative=>Contained(cache,relative))
            .Where(File.Exists).Select(file=>new Item(
                Path.GetRelativePath(cache,file),HashFile(file))).ToArray();
        // Single finds the MSI captured in this listing. A different hash from the first one means
        // the file changed during verification, so nothing is claimed.
        return result.Single(item=>item.RelativePath=="BRIDENIA-VPN.msi").Hash==hash
            ? result : Array.Empty<Item>();
    }

    /// <summary>
    /// Proves the cached MSI carries a portal-owned DLL without running the installer. It finds the
    /// DLL in the File table, locates its cabinet through Media, copies the embedded cabinet stream
    /// to a private temporary folder, extracts only that entry with expand.exe and checks its
    /// signature ownership.
    /// </summary>
    private static bool CachedPackageBelongsToPortal(
        string msi,PackageSettings settings,string? fixtureRoot=null)
    {
        // Returns false in every case, and writes the stage only when running against a fixture.
        bool Reject(string stage)
        {
            if(fixtureRoot!=null)Console.WriteLine("Legacy cache fixture: "+stage);
            return false;
        }
        string root=fixtureRoot??Path.Combine(Wire.DataRoot,"Private");
        string temporary=Path.Combine(root,"LegacyCacheProof-"+
            Guid.NewGuid().ToString("N"));
        string cabinet=Path.Combine(temporary,"payload.cab");
        string expected=Path.Combine(temporary,"BRIDENIA.Vpn.dll");
        // Handles start at zero so the finally block closes only those actually opened.
        uint database=0,view=0,row=0;
        string? fileId=null;try{
            if(fixtureRoot==null)Native.ProtectDirectory(temporary,false,null);else
            {Native.RejectReparsePath(temporary);Directory.CreateDirectory(temporary);}
            if(MsiOpenDatabase(msi,nint.Zero,out database)!=0||
                MsiDatabaseOpenView(database,
                    "SELECT `File`, `FileName`, `Sequence` FROM `File`",out view)!=0||
                MsiViewExecute(view,0)!=0)return Reject("File table lookup rejected.");
            string sequenceText="";
            while(MsiViewFetch(view,out row)==0)
            {
                try
                {
                    // FileName may hold "short|long" names, so the last segment is the long name
                    // compared. A value without '|' is compared whole.
                    var parts=RecordString(row,2).Split('|');
                    if(!parts[^1].Equals("BRIDENIA.Vpn.dll",StringComparison.OrdinalIgnoreCase))continue;
                    // A second row with the DLL name makes the file identity ambiguous, so the
                    // package is rejected.
                    if(fileId!=null)return Reject("Duplicate legacy DLL identifier.");
                    fileId=RecordString(row,1);sequenceText=RecordString(row,3);
                }
                finally
                {
                    // Each row handle is closed after its iteration, including after continue or
                    // return.
                    MsiCloseHandle(row);row=0;
                }
            }
            MsiCloseHandle(view);view=0;
            // The identifier is checked before it becomes an expand.exe argument and a path. The
            // sequence must parse as uint.
            if(fileId==null||!SafeCabinetIdentifier(fileId)||
                !uint.TryParse(sequenceText,out var sequence))
                return Reject("Legacy DLL identifier or sequence rejected.");
            // The first Media row, by DiskId, whose LastSequence reaches the file's sequence is
            // the cabinet that holds it. The sequence is a parsed uint, so only digits enter the
            // query.
            if(MsiDatabaseOpenView(database,
                "SELECT `Cabinet` FROM `Media` WHERE `LastSequence` >= "+
                sequence+" ORDER BY `DiskId`",out view)!=0||MsiViewExecute(view,0)!=0||
                MsiViewFetch(view,out row)!=0)return Reject("Media cabinet lookup rejected.");
            string cabinetId=RecordString(row,1);
            MsiCloseHandle(row);row=0;MsiCloseHandle(view);view=0;
            // A leading '#' marks a cabinet stored inside the package's _Streams table. The rest
            // is checked before it is placed in the quoted query, and the allowed characters
            // exclude quotes.
            if(!cabinetId.StartsWith('#')||
                !SafeCabinetIdentifier(cabinetId[1..]))
                return Reject("Cabinet stream identifier rejected.");
            if(MsiDatabaseOpenView(database,
                "SELECT `Data` FROM `_Streams` WHERE `Name`='"+cabinetId[1..]+"'",
                out view)!=0||MsiViewExecute(view,0)!=0||
                MsiViewFetch(view,out row)!=0)return Reject("Cabinet stream lookup rejected.");
            using(var output=File.Create(cabinet))
            {
                var buffer=new byte[65536];long copied=0;
                while(true)
                {
                    // The size is reset on every pass because the call overwrites it with the
                    // bytes read. A read of 0 bytes ends the stream.
                    uint size=(uint)buffer.Length;
                    if(MsiRecordReadStream(row,1,buffer,ref size)!=0)
                        return Reject("Cabinet stream read rejected.");
                    if(size==0)break;copied+=size;
                    // The stream is capped at 256 MiB (268,435,456 bytes). Going past the cap
                    // throws rather than rejecting, so the caller sees an IOException.
                    if(copied>256*1024*1024)throw new IOException("Unexpected legacy cabinet size.");
                    output.Write(buffer,0,(int)size);
                }
            }
            // The -F option extracts only the named entry into the temporary folder, with a 20
            // second limit.
            if(Processes.Run(Path.Combine(Environment.SystemDirectory,"expand.exe"),
                new[]{"-F:"+fileId,cabinet,temporary},TimeSpan.FromSeconds(20))!=0)
                return Reject("Exact DLL cabinet extraction rejected.");
            var extracted=Contained(temporary,fileId);
            if(!File.Exists(extracted))return Reject("Exact cabinet entry was not extracted.");
            // The entry is extracted under its cabinet identifier and renamed to the DLL name that
            // OwnedPackage is given.
            if(!SamePath(extracted,expected))File.Move(extracted,expected);
            // && binds tighter than ||, so the method returns true when the DLL exists and is
            // owned, and otherwise logs through Reject and returns false.
            return File.Exists(expected)&&LegacyMigration.OwnedPackage(expected,settings)||
                Reject("Extracted DLL portal or signature rejected.");
        }finally
        {
            if(row!=0)MsiCloseHandle(row);
            if(view!=0)MsiCloseHandle(view);if(database!=0)MsiCloseHandle(database);
            DeleteIfPresent(cabinet);DeleteIfPresent(expected);
            // Also removes an extracted file that was never renamed. The temporary folder goes
            // only if nothing else remains in it.
            if(fileId!=null&&SafeCabinetIdentifier(fileId))
                DeleteIfPresent(Contained(temporary,fileId));
            DeleteParentIfEmpty(temporary);
        }
    }

    /// <summary>
    /// Accepts 1 to 72 characters of ASCII letters, digits, '-', '.' and '_'. It must start with a
    /// letter, digit or underscore and must not end with '.'. "..", "file.", "*" and "../x" all
    /// fail.
    /// </summary>
    private static bool SafeCabinetIdentifier(string value)
        => value.Length>0&&value.Length<=72&&
            (char.IsAsciiLetterOrDigit(value[0])||value[0]=='_')&&
            !value.EndsWith('.')&&
            value.All(c=>char.IsAsciiLetterOrDigit(c)||c is '-' or '.' or '_');
    /// <summary>
    /// Builds a PowerShell single-quoted literal. PowerShell also treats the typographic single
    /// quotes as quote marks, so each of these is doubled. For example, it's becomes 'it''s'.
    /// </summary>
    private static string PowerShellQuoted(string value)
    {
        var builder=new StringBuilder("'");
        foreach(var c in value)
        {
            if(c is '\'' or '\u2018' or '\u2019' or '\u201A' or '\u201B')builder.Append(c);
            builder.Append(c);
        }
        return builder.Append('\'').ToString();
    }
    /// <summary>
    /// Missing files are skipped, so a retry after a partial deletion still succeeds. A hash
    /// mismatch throws and leaves the current file and all later ones in place.
    /// </summary>
    private static void DeleteInventory(string root,Item[] items)
    {
        foreach(var item in items)
        {
            string file=Contained(root,item.RelativePath);
            if(File.Exists(file))
            {
            if(HashFile(file)!=item.Hash)throw new IOException("Legacy file changed after migration verification; it was retained.");
            File.Delete(file);
            }
        }
    }

    /// <summary>
    /// Same walk as DeleteInventory without deleting: a present file with a different hash throws,
    /// and a missing file passes.
    /// </summary>
    private static void CheckInventory(string root,Item[] items)
    {
        foreach(var item in items)
        {
            string file=Contained(root,item.RelativePath);
            if(File.Exists(file)&&HashFile(file)!=item.Hash)
                throw new IOException("Legacy file changed after migration verification; it was retained.");
        }
    }
    /// <summary>
    /// Recurses into subfolders first, so nested empty folders are removed bottom-up. The root
    /// itself goes only when it ends up empty.
    /// </summary>
    private static void DeleteEmptyDirectories(string root)
    {
        if(!Directory.Exists(root))return;Native.RejectReparsePath(root);
        foreach(var folder in Directory.GetDirectories(root)){Native.RejectReparsePath(folder);DeleteEmptyDirectories(folder);}
        DeleteParentIfEmpty(root);
    }
    private static void DeleteParentIfEmpty(string path)
    {
        Native.RejectReparsePath(path);
        // The non-recursive delete removes only an empty folder.
        if(Directory.Exists(path)&&!Directory.EnumerateFileSystemEntries(path).Any())
            Directory.Delete(path,false);
    }
    private static void DeleteIfPresent(string path){Native.RejectReparsePath(path);if(File.Exists(path))File.Delete(path);}
    /// <summary>
    /// False when the current data root is the old data root or this process runs from the old app
    /// folder, so cleanup never removes the deployment that runs it.
    /// </summary>
    private static bool IsScoped()
        => !SamePath(Wire.DataRoot,OldRoot)&&
           !SamePath(AppContext.BaseDirectory,OldApp);
    private static void RequireScoped()
    {
        if(!IsScoped())throw new IOException(
            "Legacy cleanup cannot run from the legacy deployment.");
    }
    private static void RequireSystem()
    {
        using var identity=System.Security.Principal.WindowsIdentity.GetCurrent();
        // S-1-5-18 is the LocalSystem SID, so only a process running as SYSTEM passes.
        if(identity.User?.Value!="S-1-5-18")throw new UnauthorizedAccessException("Legacy cleanup requires SYSTEM servicing.");
    }
    /// <summary>
    /// Upper-case hex SHA-256 of the UTF-8 bytes. Both sides of each comparison come from this
    /// method, so ordinal equality holds.
    /// </summary>
    private static string StoreHash(string value)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    private static string HashFile(string path)
    {
        using var s=File.OpenRead(path);return Convert.ToHexString(SHA256.HashData(s));
    }
    /// <summary>
    /// The receipt is sealed on disk. Unsealing and decoding failures surface as exceptions that
    /// Start filters.
    /// </summary>
    private static Receipt ReadReceipt()
    {
        Native.RejectReparsePath(ReceiptPath);
        return Wire.Decode<Receipt>(Encoding.UTF8.GetString(Native.Unseal(
            File.ReadAllBytes(ReceiptPath))));
    }
    /// <summary>
    /// Overwrites the file and then applies Native.ProtectFile. Both the receipt and the marker go
    /// through here.
    /// </summary>
    private static void WriteProtected(string path,byte[] bytes)
    {
        Native.RejectReparsePath(path);File.WriteAllBytes(path,bytes);
        Native.ProtectFile(path,null);
    }
    /// <summary>
    /// The old app's product-code.txt wins over the marker. Both are trimmed and parsed, and the
    /// result is normalized to a braced upper-case GUID, or "" when neither parses.
    /// </summary>
    private static string ProductCode()
    {
        foreach(var path in new[]{Path.Combine(OldApp,"product-code.txt"),MarkerPath})
        {
            Native.RejectReparsePath(path);
            if(File.Exists(path)&&Guid.TryParse(File.ReadAllText(path).Trim(),out var id))
                return id.ToString("B").ToUpperInvariant();
        }
        return "";
    }
    /// <summary>
    /// Does nothing when the service key is absent. The registered ImagePath must resolve to the
    /// old executable, or the service is left untouched and an IOException is thrown.
    /// </summary>
    internal static void StopOldService()
    {
        using var key=Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\BrideniaVpnGuardian");
        if(key==null)return;
        string image=key.GetValue("ImagePath") as string??"";
        string path=Path.Combine(OldApp,"BRIDENIA.Vpn.exe");
        // A quoted ImagePath yields the text between the first pair of quotes. An unquoted one
        // yields everything before the first space. Environment variables are expanded afterwards.
        string executable=Environment.ExpandEnvironmentVariables(
            image.StartsWith('"')?image.Split('"')[1]:image.Split(' ',2)[0]);
        if(!SamePath(executable,path))
            throw new IOException("Legacy service belongs to another installation.");
        using var service=new ServiceController(OldService);
        // WaitForStatus throws System.ServiceProcess.TimeoutException after 10 seconds; Start's
        // filter includes that type.
        if(service.Status!=ServiceControllerStatus.Stopped){service.Stop();service.WaitForStatus(ServiceControllerStatus.Stopped,TimeSpan.FromSeconds(10));}
        if(Processes.Run(Path.Combine(Environment.SystemDirectory,"sc.exe"),["config",OldService,"start=","disabled"],TimeSpan.FromSeconds(10))!=0)
            throw new IOException("Could not disable the migrated legacy guardian.");
        // Only processes whose main module is the old executable are killed, along with their
        // child processes. Processes whose module path cannot be read are skipped.
        foreach(var process in Process.GetProcessesByName("BRIDENIA.Vpn"))
            using(process)try{
                string? processPath=process.MainModule?.FileName;
                if(processPath!=null&&SamePath(processPath,path))
                {process.Kill(entireProcessTree:true);process.WaitForExit(5000);}
            }catch(InvalidOperationException){}catch(Win32Exception){}
    }
    /// <summary>
    /// sc.exe delete runs only while the service key exists, so a repeated call is a no-op. The Run
    /// value is deleted only when it equals exactly the old quoted tray command.
    /// </summary>
    private static void RemoveOldRegistration()
    {
        using(var key=Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\BrideniaVpnGuardian"))
            if(key!=null&&Processes.Run(Path.Combine(
                Environment.SystemDirectory,"sc.exe"),
                ["delete",OldService],TimeSpan.FromSeconds(10))!=0)
                throw new IOException("Legacy service registration could not be removed.");
        using var run=Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run",true);
        if(run?.GetValue("BRIDENIA VPN") is string value && value=="\""+Path.Combine(OldApp,"BRIDENIA.Vpn.exe")+"\" --tray")run.DeleteValue("BRIDENIA VPN",false);
    }
    /// <summary>
    /// MsiEnumRelatedProducts fills a 39-character buffer, which holds a braced GUID and its
    /// terminator. 259 is ERROR_NO_MORE_ITEMS and ends the list. Any other code throws, and
    /// reaching 100 products throws as well.
    /// </summary>
    private static string[] RelatedProducts()
    {
        var result=new List<string>();
        for(uint index=0;index<100;index++)
        {
            var product=new StringBuilder(39);
            uint status=MsiEnumRelatedProducts(OldUpgradeCode,0,index,product);
            if(status==259)return result.ToArray();
            if(status!=0)throw new Win32Exception((int)status);
            result.Add(product.ToString());
        }
        throw new IOException("Unexpected legacy installer count.");
    }
    /// <summary>
    /// Returns "" when the call fails, including when the value does not fit the 4095-character
    /// size passed in.
    /// </summary>
    private static string RecordString(uint record,uint field)
    {
        var value=new StringBuilder(4096);uint size=4095;
        return MsiRecordGetString(record,field,value,ref size)==0?value.ToString():"";
    }
    /// <summary>
    /// Reads one Property table value, or returns "" on any failure, so CacheInventory's GUID
    /// parsing then fails. Callers pass only fixed property names.
    /// </summary>
    private static string MsiProperty(string path,string property)
    {
        uint database=0,view=0,record=0;
        try
        {
            if(MsiOpenDatabase(path,nint.Zero,out database)!=0)return "";
            if(MsiDatabaseOpenView(database,
                "SELECT `Value` FROM `Property` WHERE `Property`='"+property+"'",
                out view)!=0||MsiViewExecute(view,0)!=0||MsiViewFetch(view,out record)!=0)
                return "";
            var value=new StringBuilder(256);uint size=255;
            return MsiRecordGetString(record,1,value,ref size)==0?value.ToString():"";
        }
        finally
        {
            if(record!=0)MsiCloseHandle(record);
            if(view!=0)MsiCloseHandle(view);
            if(database!=0)MsiCloseHandle(database);
        }
    }

    /// <summary>
    /// Self-check that throws IOException on the first failed rule and prints PASS lines. It covers
    /// enrollment and state migration, SameEnrollment, SamePortal, Contained, hash retention, the
    /// three PrepareAndFinish outcomes, a failing prepare and junctions. When a signed MSI fixture
    /// is present it also checks CacheInventory.
    /// </summary>
    internal static void Test(string parent)
    {
        var id=Guid.NewGuid();
        const string previousAlias="existing-binding-key";
        var previous=JsonNode.Parse("{\"Id\":\""+id+"\",\"Token\":\"fixture-token\","+
            "\"Certificate\":\"fixture-cert\",\"EnrollmentKeyAlias\":\""+previousAlias+"\","+
            "\"FutureField\":{\"keep\":true}}")!;
        var migrated=LegacyMigration.MigratedEnrollment(previous);
        if(!SameEnrollment(previous,migrated)||
            migrated["KeyAlias"]?.GetValue<string>()!="BRIDENIA-VPN-"+id.ToString("N")||
            migrated["EnrollmentKeyAlias"]?.GetValue<string>()!=previousAlias||
            !JsonNode.DeepEquals(previous["FutureField"],migrated["FutureField"])||
            previous["KeyAlias"]!=null)
            throw new IOException("Enrollment migration did not preserve the existing device, key and future fields.");

        var foreign=migrated.DeepClone();foreign["Id"]=Guid.NewGuid().ToString();
        var changedToken=migrated.DeepClone();changedToken["Token"]="other-token";
        if(SameEnrollment(previous,foreign)||SameEnrollment(previous,changedToken))
            throw new IOException("Foreign enrollment was accepted for cleanup.");

        var oldState=JsonNode.Parse("{\"Automatic\":false,\"Removing\":true,\"Profiles\":"+
            "[{\"Id\":\"saved-profile\",\"Username\":\"fixture-user\",\"Password\":\"fixture-password\"}],"+
            "\"Unknown\":17}")!;
        var migratedState=LegacyMigration.MigratedState(oldState);
        if(migratedState["Automatic"]!.GetValue<bool>()||migratedState["Removing"]!.GetValue<bool>()||
            !JsonNode.DeepEquals(oldState["Profiles"],migratedState["Profiles"])||
            migratedState["Unknown"]!.GetValue<int>()!=17||!oldState["Removing"]!.GetValue<bool>())
            throw new IOException("Paused state, profile credentials or future fields changed in migration.");
        // SamePortal must ignore host case and a trailing slash, and must reject a different host,
        // two empty strings and plain http.
        if(!LegacyMigration.SamePortal("https://VPN.EXAMPLE.COM","https://vpn.example.com/")||
            LegacyMigration.SamePortal("https://vpn.example.com","https://other.example.com")||
            LegacyMigration.SamePortal("","")||
            LegacyMigration.SamePortal("http://vpn.example.com","http://vpn.example.com"))
            throw new IOException("Portal ownership comparison failed.");

        var root=Path.Combine(Path.GetFullPath(parent),"legacy-cleanup-tests-"+Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        // The four rejected forms are a parent escape, a sibling folder sharing the root's name as
        // a prefix, a rooted path and an alternate data stream.
        foreach(var unsafePath in new[]{"../outside.bin","../"+
            Path.GetFileName(root)+"-other/outside.bin",
            Path.GetPathRoot(root)+"outside.bin","state.bin:alternate"})
        {
            bool rejected=false;
            try{Contained(root,unsafePath);}catch(IOException){rejected=true;}
            if(!rejected)throw new IOException("Unsafe cleanup path was accepted.");
        }
        var owned=Path.Combine(root,"owned.bin");var unrelated=Path.Combine(root,"unrelated.txt");
        File.WriteAllText(owned,"owned fixture");File.WriteAllText(unrelated,"unrelated fixture");
        var files=new[]{new Item("owned.bin",HashFile(owned))};
        // A file changed after hashing must make CheckInventory throw, with both files still
        // present.
        File.WriteAllText(owned,"changed fixture");bool rejectedChange=false;
        try{CheckInventory(root,files);}catch(IOException){rejectedChange=true;}
        if(!rejectedChange||!File.Exists(owned)||!File.Exists(unrelated))
            throw new IOException("Changed or unrelated files were not preserved.");
        File.WriteAllText(owned,"owned fixture");CheckInventory(root,files);
        DeleteInventory(root,files);DeleteEmptyDirectories(root);
        if(File.Exists(owned)||!File.Exists(unrelated))
            throw new IOException("Cleanup swept up an unrelated file.");
        // Deleting an already removed inventory again must not throw, because retries depend on
        // that.
        DeleteInventory(root,files);
        File.WriteAllText(owned,"owned fixture");

        bool prepared=false;
        string registeredProduct=Guid.NewGuid().ToString("B");
        Action prepare=()=>{
            CheckInventory(root,files);
            prepared=true;
        };
        // Complete throws if it runs before prepare has set the flag, which checks the order
        // PrepareAndFinish enforces.
        Action complete=()=>{if(!prepared)throw new IOException(
            "Cleanup ran before migration verification.");
            CheckInventory(root,files);DeleteInventory(root,files);};
        bool foundRegistration=PrepareAndFinish(
            prepare,
            ()=>registeredProduct,
            ()=>new[]{registeredProduct},
            complete);
        if(foundRegistration||!File.Exists(owned))
            throw new IOException("A registered installer was bypassed during legacy cleanup.");
        prepared=false;
        // An empty product code must reach Complete even while registrations exist.
        bool removedWithoutProductMarker=PrepareAndFinish(
            prepare,
            ()=>"",
            ()=>new[]{registeredProduct},
            complete);
        if(!removedWithoutProductMarker||File.Exists(owned)||!File.Exists(unrelated))
            throw new IOException(
                "An empty-product migration left its verified data backup until a later startup.");
        File.WriteAllText(owned,"owned fixture");
        prepared=false;
        bool removedWithoutRegistration=PrepareAndFinish(
            prepare,
            ()=>registeredProduct,
            ()=>Array.Empty<string>(),
            complete);
        if(!removedWithoutRegistration||File.Exists(owned))
            throw new IOException(
                "An already unregistered installer prevented backup cleanup.");
        File.WriteAllText(owned,"owned fixture");
        bool failedBeforeCleanup=false;
        try
        {
            // A prepare that throws must keep Complete from running and leave the file in place.
            PrepareAndFinish(
                ()=>throw new IOException("Fixture ownership rejection."),
                ()=>"",
                ()=>Array.Empty<string>(),
                complete);
        }catch(IOException){failedBeforeCleanup=true;}
        if(!failedBeforeCleanup||!File.Exists(owned))
            throw new IOException("Failed verification removed an old backup.");
        File.Delete(owned);

        // The junction is created through PowerShell. Contained must reject a path that passes
        // through it.
        var target=Path.Combine(root,"target");var junction=Path.Combine(root,"junction");
        Directory.CreateDirectory(target);
        string createJunction="$ErrorActionPreference='Stop'; New-Item -ItemType Junction -Path "+PowerShellQuoted(junction)+" -Target "+PowerShellQuoted(target)+" | Out-Null";
        if(Processes.Run(Path.Combine(Environment.SystemDirectory,"WindowsPowerShell","v1.0","powershell.exe"),new[]{"-NoProfile","-NonInteractive","-Command",createJunction},TimeSpan.FromSeconds(10))!=0)
            throw new IOException("Cannot create the contained junction safety fixture.");
        bool escaped=false;try{Contained(root,@"junction/outside.bin");}catch(IOException){escaped=true;}
        if(!escaped)throw new IOException("Cleanup followed a reparse point.");
        if((File.GetAttributes(junction)&FileAttributes.ReparsePoint)==0)throw new IOException("Invalid junction fixture.");
        Directory.Delete(junction,false);Directory.Delete(target,false);File.Delete(unrelated);Directory.Delete(root,false);
        Console.WriteLine("PASS: first-run empty-product and already unregistered migrations remove verified backups immediately; registered products wait for MSI servicing; failed preparation retains backups.");
        Console.WriteLine("PASS: enrollment/token/key and unknown fields preserved; paused state/profiles preserved; foreign ownership rejected; path escapes/alternate streams/junctions rejected; changed/unrelated files retained; partial cleanup retries safe.");

        // Runs only when legacy-cache-test.msi exists in parent. Its own signer becomes the
        // expected publisher.
        var msi=Path.Combine(Path.GetFullPath(parent),
            "legacy-cache-test.msi");
        if(File.Exists(msi))
        {
            Native.RejectReparsePath(msi);
            using var signer=new X509Certificate2(X509Certificate.CreateFromSignedFile(msi));
            var settings=CurrentFixtureSettings(signer.Thumbprint);
            string fixture=Path.Combine(Path.GetFullPath(parent),
                "legacy-cache-tests-"+Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(fixture);
            File.Copy(msi,Path.Combine(fixture,"BRIDENIA-VPN.msi"));
            File.WriteAllText(Path.Combine(fixture,"repair.log"),"owned cache fixture");
            File.WriteAllText(Path.Combine(fixture,"unrelated.txt"),"preserved cache fixture");
            // A random product code and a foreign portal must both yield empty inventories. The
            // matching case must capture exactly the MSI and repair.log, never unrelated.txt.
            if(CacheInventory(Guid.NewGuid().ToString("B"),settings,fixture).Length!=0)
                throw new IOException(
                    "A mismatched registered product was accepted for cache cleanup.");
            if(CacheInventory("",settings with
                {
                    PortalUrl="https://unrelated-cache-fixture.invalid"
                },fixture).Length!=0)
                throw new IOException(
                    "Shared-publisher cache belonging to another portal was accepted.");
            var cache=CacheInventory("",settings,fixture);
            if(cache.Length!=2||!cache.Any(item=>
                item.RelativePath=="BRIDENIA-VPN.msi"))
                throw new IOException(
                    "Empty-product same-portal legacy cache was not verified.");
            // With repair.log changed, DeleteCacheInventory must throw before it reaches the MSI,
            // which sorts last, so the MSI must survive.
            File.WriteAllText(Path.Combine(fixture,"repair.log"),"changed cache fixture");
            bool rejectedCacheChange=false;
            try{DeleteCacheInventory(fixture,cache);}
            catch(IOException){rejectedCacheChange=true;}
            if(!rejectedCacheChange||!File.Exists(Path.Combine(
                fixture,"BRIDENIA-VPN.msi")))
                throw new IOException(
                    "A failed cache cleanup discarded its signed ownership anchor.");
            File.WriteAllText(Path.Combine(fixture,"repair.log"),"owned cache fixture");
            CheckInventory(fixture,cache);
            DeleteCacheInventory(fixture,cache);
            if(File.Exists(Path.Combine(fixture,"BRIDENIA-VPN.msi"))||
                File.Exists(Path.Combine(fixture,"repair.log"))||
                !File.Exists(Path.Combine(fixture,"unrelated.txt")))
                throw new IOException(
                    "Verified cache cleanup removed unrelated files or left captured files.");
            File.Delete(Path.Combine(fixture,"unrelated.txt"));
            Directory.Delete(fixture,false);
            // Each of these identifiers must fail SafeCabinetIdentifier.
            foreach(var unsafeCabId in new[]{"../BRIDENIA.Vpn.dll","BRIDENIA.Vpn.dll:stream","*","..","file."})
                if(SafeCabinetIdentifier(unsafeCabId))
                    throw new IOException("Unsafe cabinet identifier was accepted.");
            Console.WriteLine("PASS: empty-product cache inventory verified from real signed legacy MSI/CAB without installer actions; foreign portals/products rejected; failed cleanup retains owner MSI; captured files removed and unrelated files retained; unsafe extraction identifiers rejected.");
        }
    }

    /// <summary>
    /// Copies the current settings, replacing only the signing thumbprint.
    /// </summary>
    private static PackageSettings CurrentFixtureSettings(string publisher)
        => LegacyMigration.CurrentSettings() with
        {
            SigningThumbprint=publisher
        };

    /// <summary>
    /// A path relative to its inventory root, paired with the file's upper-case hex SHA-256.
    /// </summary>
    private sealed record Item(string RelativePath,string Hash);
    /// <summary>
    /// Everything Complete needs without repeating discovery: the enrollment GUID, the token hash,
    /// the alias, the portal, the publisher thumbprint, the four full folder paths, the product
    /// code, whether the package was verified, and the three inventories. It is persisted encoded
    /// and sealed.
    /// </summary>
    private sealed record Receipt(Guid Id,string TokenHash,string KeyAlias,
        string Portal,string Publisher,string CurrentRoot,string App,string Data,
        string Cache,string Product,bool PackageVerified,Item[] AppFiles,
        Item[] DataFiles,Item[] CacheFiles);
}
