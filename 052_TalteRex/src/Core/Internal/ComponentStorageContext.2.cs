/*
 * Gives one component read and write access to its own folder under the shared storage root, plus
 * read access to a JSON collection definition in its installation folder. The public methods,
 * except GetStorageInfo, first run the injected verification callback, then map their arguments to
 * a disk path through BuildStoragePath or ResolveInstallationFilePath. Before writing,
 * SaveFileInStorage asks GetStorageInfo for an entitlement-based megabyte limit and current usage.
 * Failures mostly come back as false or null, while permission and path problems throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using System.Linq;

namespace TalteRex.Core.Internal;

internal sealed class ComponentStorageContext : IComponentStorageContext
{
    private readonly string _componentCode;
    private readonly TalteRexComponentPermissions _permissions;
    private readonly IHWSEntitlements _obrovikEntitlements;
    /// <summary>
    /// Callback run at the start of each guarded public method; any exception it throws ends the
    /// call before the file system is touched.
    /// </summary>
    private readonly System.Action _verifyContext;

    public ComponentStorageContext(
        string componentCode,
        TalteRexComponentPermissions permissions,
        IHWSEntitlements obrovikEntitlements,
        System.Action verifyContext)
    {
        _componentCode = componentCode;
        _permissions = permissions;
        _obrovikEntitlements = obrovikEntitlements;
        _verifyContext = verifyContext;
    }

    public async Task<bool> ExtractZipInStorgae(string subfolder, byte[] bytes, FileWriteMode fileWriteMode = FileWriteMode.Overwrite)
    {
        this._verifyContext();
        if (bytes == null || bytes.Length == 0)
            return false;

        // Save zip temporarily
        var tempZip = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.zip");
        // The temporary write happens before the try block, so if it fails the exception reaches
        // the caller and there is nothing to clean up.
        await File.WriteAllBytesAsync(tempZip, bytes);

        try
        {
            // Storage/{component}/subfolder
            string baseFolder = BuildStoragePath(null, subfolder, "");
            
            if (!Directory.Exists(baseFolder))
            {
                Directory.CreateDirectory(baseFolder);
            }

            // With any mode other than Overwrite, overwriteFiles is false, so an entry that
            // already exists on disk makes extraction throw; the catch below turns that into
            // false.
            ZipFile.ExtractToDirectory(
                tempZip,
                baseFolder,
                fileWriteMode == FileWriteMode.Overwrite);

            return true;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Error extracting zip file: " + ex.Message);
            return false;
        }
        finally
        {
            // The finally block removes the temporary archive whether extraction succeeded or
            // failed.
            if (File.Exists(tempZip))
                File.Delete(tempZip);
        }
    }

    public async Task<bool> SaveFileInStorage(string subfolder, string filename, byte[] bytes, FileWriteMode fileWriteMode = FileWriteMode.Overwrite)
    {
        this._verifyContext();
        if (bytes == null || bytes.Length == 0)
            return false;

        // Step 1: Check storage entitlement (convert bytes to MB)
        var storageInfo = await GetStorageInfo();
        // Converts binary bytes to megabytes, for example 3,145,728 bytes gives 3.0 MB.
        double fileSizeMB = (bytes.Length / 1024.0 / 1024.0);

        // A Total of 0 means no limit is enforced. With Used 98.5 and Total 100, that 3.0 MB file
        // gives 101.5, which is rejected.
        if (storageInfo.Total > 0 && (storageInfo.Used + fileSizeMB) > storageInfo.Total)
        {
            Console.Error.WriteLine($"Storage limit exceeded. Used: {storageInfo.Used} MB, File: {fileSizeMB} MB, Limit: {storageInfo.Total} MB");
            return false;
        }

        // Step 2: Resolve real file path
        string fullPath = this.BuildStoragePath(null, subfolder, filename);
        // The parent directory comes from the full path, so nested subfolders are created in one
        // CreateDirectory call.
        string directoryPath = Path.GetDirectoryName(fullPath);

        if (!Directory.Exists(directoryPath))
        {
            Directory.CreateDirectory(directoryPath);
        }

        // Step 3: Write the file according to FileWriteMode
        if (fileWriteMode == FileWriteMode.Append)
        {
            // Append mode creates the file when it is missing. FileShare.ReadWrite lets other
            // readers and writers keep the file open during the append.
            await using var stream = new FileStream(fullPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            await stream.WriteAsync(bytes, 0, bytes.Length);
        }
        else // Overwrite
        {
            await File.WriteAllBytesAsync(fullPath, bytes);
        }

        return true;
    }

    public async Task<byte[]> ReadFileFromStorage(string code, string subfolder, string filename)
    {
        this._verifyContext();
        // A blank code means the caller's own folder. Naming another component's code needs
        // CAN_READ_ALL_STORAGE, and naming its own code is always allowed.
        if (!this._permissions.CAN_READ_ALL_STORAGE && !string.IsNullOrWhiteSpace(code) && code != this._componentCode)
        {
            throw new UnauthorizedAccessException($"Component '{this._componentCode}' cannot read from storage of component '{code}'");
        }
        
        string fullPath = this.BuildStoragePath(code, subfolder, filename);
        // A missing file gives null rather than an exception, so callers must null-check the
        // result.
        if (!File.Exists(fullPath))
            return null;

        var bytes = await File.ReadAllBytesAsync(fullPath);
        return bytes;
    }

    public async Task<StorageInfo> GetStorageInfo()
    {
        OBROVIKEntitlementItem storageLimitEntitlement = await _obrovikEntitlements.GetInstanceEntitlementByCode("OBROVIK_MEDIA_STORAGE_LIMIT");

        // When the entitlement is absent, the limit is 0, which makes Remaining 0 and turns off
        // the quota check in SaveFileInStorage.
        int limitMB = storageLimitEntitlement?.GetInt(Int32.MaxValue) ?? 0;
        string storagePath = TalteRexPaths.GetStoragePath();

        long totalBytes = 0;
        if (!string.IsNullOrWhiteSpace(storagePath))
        {
            // Usage is summed over the whole storage root, across all component folders, not only
            // this component's folder.
            totalBytes = GetDirectorySize(storagePath);
        }

        double usedMB = Math.Round(totalBytes / 1024.0 / 1024.0, 2);
        // Remaining is clamped at zero. With a limit of 100 and 120.5 MB used, it reports 0 rather
        // than -20.5.
        double remainingMB = limitMB > 0 ? Math.Max(limitMB - usedMB, 0) : 0;

        return new StorageInfo
        {
            Total = limitMB,
            Used = usedMB,
            Remaining = remainingMB
        };
    }

    /// <summary>
    /// Runs synchronously and wraps the result in a completed Task; false means there was no file
    /// to delete.
    /// </summary>
    public Task<bool> DeleteFileFromStorage(string subfolder, string filename)
    {
        this._verifyContext();
        string fullPath = this.BuildStoragePath(null, subfolder, filename);

        if (!File.Exists(fullPath))
            return Task.FromResult(false);

        File.Delete(fullPath);
        return Task.FromResult(true);
    }

    public CollectionDefinition ReadFileFromInstallation(string filename)
    {
        this._verifyContext();
        if (string.IsNullOrWhiteSpace(filename))
        {
            throw new ArgumentException("Filename cannot be empty.");
        }

        string fullPath = this.ResolveInstallationFilePath(filename);

        if (!File.Exists(fullPath))
        {
            throw new FileNotFoundException($"File '{filename}' not found in component '{this._componentCode}'");
        }

        // The whole file is read as text; it is parsed only when it holds non-whitespace content.
        string jsonContent = File.ReadAllText(fullPath);

        if (string.IsNullOrWhiteSpace(jsonContent))
        {
            throw new Exception("Invalid or empty collection definition file.");
        }

        return FileSystem.ReadJsonString<CollectionDefinition>(jsonContent);
    }

    private string BuildStoragePath(string code, string subfolder, string filename)
    {
        string rootPath = TalteRexPaths.GetStoragePath();

        // Normalize component code
        var componentFolderName = string.IsNullOrWhiteSpace(code) ? this._componentCode : code;

        // Base folder is always Storage/{component}
        string path = Path.Combine(rootPath, componentFolderName);

        // If a subfolder is requested, append it after the component folder
        if (!string.IsNullOrWhiteSpace(subfolder))
        {
            if (!IsValidSubfolder(subfolder))
                throw new ArgumentException("subfolder not correct");

            // Backslashes become forward slashes and empty segments are dropped, so
            // "photos\\small//thumbs" becomes root/component/photos/small/thumbs.
            var sanitizedSubfolder = subfolder
                .Replace('\\', '/')
                .Split('/', StringSplitOptions.RemoveEmptyEntries);

            path = Path.Combine(path, Path.Combine(sanitizedSubfolder));
        }

        if (!string.IsNullOrWhiteSpace(filename))
        {
            // The filename is appended as given; when it is blank the result is a directory path,
            // which is how ExtractZipInStorgae gets its target folder.
            path = Path.Combine(path, filename);
        }

        return path;
    }

    static bool IsValidSubfolder(string subfolder)
    {
        if (string.IsNullOrWhiteSpace(subfolder))
            return false;

        // Split using forward slash
        string[] parts = subfolder.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);

        // Block path traversal
        if (parts.Any(p => p == "." || p == ".."))
            return false;

        // Block sneaky traversal like: "photos/../../secret"
        if (subfolder.Contains(".."))
            return false;

        return true;
    }

    private static long GetDirectorySize(string folderPath)
    {
        if (!Directory.Exists(folderPath))
            return 0;

        long size = 0;

        DirectoryInfo dirInfo = new DirectoryInfo(folderPath);
        // Enumerates every file in all nested folders at once, so the cost grows with the total
        // file count under the folder.
        FileInfo[] files = dirInfo.GetFiles("*", SearchOption.AllDirectories);

        foreach (FileInfo file in files)
        {
            size += file.Length;
        }

        return size;
    }

    private string ResolveInstallationFilePath(string filename)
    {
        var candidates = new List<string>();

        string componentRootPath = this.GetComponentRootPathFromCode();

        // Layout: <root>/<component>/bin/<file>
        candidates.Add(Path.Combine(componentRootPath, this._componentCode, "bin", filename));

        // Only one candidate exists, so the same path comes back whether or not the file exists;
        // the caller then checks existence and throws.
        return candidates.FirstOrDefault(File.Exists) ?? candidates[0];
    }

    private string GetComponentRootPathFromCode()
    {
        // The exact core code is checked before the prefix tests. Matching ignores case, so
        // "obrovik_plugin_x" resolves to the plugins path.
        if (string.Equals(this._componentCode, "OBROVIK_CORE", StringComparison.OrdinalIgnoreCase))
        {
            return TalteRexPaths.GetCorePath();
        }

        if (this._componentCode.StartsWith("OBROVIK_PROVIDER_", StringComparison.OrdinalIgnoreCase))
        {
            return TalteRexPaths.GetProvidersPath();
        }

        if (this._componentCode.StartsWith("OBROVIK_PLUGIN_", StringComparison.OrdinalIgnoreCase))
        {
            return TalteRexPaths.GetPluginsPath();
        }

        if (this._componentCode.StartsWith("OBROVIK_APP_", StringComparison.OrdinalIgnoreCase))
        {
            return TalteRexPaths.GetAppsPath();
        }

        // A code that matches no known prefix cannot be located, so reading from the installation
        // folder fails here.
        throw new InvalidOperationException($"Unable to determine component type from code '{this._componentCode}'");
    }
}
