/*
 * Gives a component file storage in its own folder under the shared storage root, plus reads of
 * JSON definitions from its installation bin folder. Every public method except GetStorageInfo
 * first runs the verify-context callback. All storage paths are built by BuildStoragePath, which
 * picks the target component folder and rejects ".." segments and rooted filenames. Saving checks
 * the limit from GetStorageInfo, which sums every file under the whole storage root, not just this
 * component's folder. Appends are serialized by one static semaphore shared by every instance and
 * file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;

namespace TalteRex.Core.Internal;

internal sealed class ComponentStorageContext(
    string componentCode,
    TalteRexComponentPermissions permissions,
    IHWSEntitlements obrovikEntitlements,
    Action verifyContext) : IComponentStorageContext
{
    private readonly string _componentCode = componentCode;
    private readonly TalteRexComponentPermissions _permissions = permissions;
    private readonly IHWSEntitlements _obrovikEntitlements = obrovikEntitlements;
    private readonly Action _verifyContext = verifyContext;
    // Each stream appends at the end it found on opening, so two appends at once would write over
    // each other; they take turns.
    private static readonly SemaphoreSlim _appendLock = new(1, 1);

    public async Task<bool> ExtractZipInStorgae(string subfolder, byte[] bytes, FileWriteMode fileWriteMode = FileWriteMode.Overwrite)
    {
        _verifyContext();
        // Null or empty input returns false and writes nothing.
        if (bytes is null || bytes.Length == 0)
        {
            return false;
        }

        // ZipFile.ExtractToDirectory is given a file path, so the bytes go to a uniquely named
        // temp file first; the finally block deletes it whether extraction succeeds or fails.
        string tempZip = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.zip");
        await File.WriteAllBytesAsync(tempZip, bytes);

        try
        {
            // An empty filename makes the path the subfolder directory itself.
            string path = BuildStoragePath(null, subfolder, "");
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            // Existing files are overwritten only in Overwrite mode; in any other mode a name
            // clash throws, and the catch below turns that into false.
            ZipFile.ExtractToDirectory(tempZip, path, fileWriteMode == FileWriteMode.Overwrite);
            return true;
        }
        catch (Exception exception)
        {
            // All errors, including a rejected subfolder from BuildStoragePath, are written to
            // stderr and reported as false instead of being thrown.
            Console.Error.WriteLine("Error extracting zip file: " + exception.Message);
            return false;
        }
        finally
        {
            if (File.Exists(tempZip))
            {
                File.Delete(tempZip);
            }
        }
    }

    public async Task<bool> SaveFileInStorage(string subfolder, string filename, byte[] bytes, FileWriteMode fileWriteMode = FileWriteMode.Overwrite)
    {
        _verifyContext();
        if (bytes is null || bytes.Length == 0)
        {
            return false;
        }

        var storageInfo = await GetStorageInfo();
        // Bytes are converted to MB to match the entitlement units: 3,145,728 bytes is 3.0 MB.
        // With Used 98.5 and Total 100, a 2 MB file gives 100.5 > 100 and is refused. A Total of 0
        // skips the check.
        double fileSize = bytes.Length / 1024d / 1024d;
        if (storageInfo.Total > 0 && (storageInfo.Used + fileSize) > storageInfo.Total)
        {
            Console.Error.WriteLine($"Storage limit exceeded. Used: {storageInfo.Used} MB, File: {fileSize} MB, Limit: {storageInfo.Total} MB");
            return false;
        }

        // Here a bad subfolder or filename throws ArgumentException to the caller, unlike
        // ExtractZipInStorgae, which catches it.
        string filePath = BuildStoragePath(null, subfolder, filename);
        string directoryPath = Path.GetDirectoryName(filePath)!;
        if (!Directory.Exists(directoryPath))
        {
            Directory.CreateDirectory(directoryPath);
        }

        if (fileWriteMode == FileWriteMode.Append)
        {
            await _appendLock.WaitAsync();
            try
            {
                // FileMode.Append creates the file if it is missing. FileShare.ReadWrite lets
                // readers open the file while it is being written.
                await using FileStream stream = new(filePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                await stream.WriteAsync(bytes, 0, bytes.Length);
            }
            finally
            {
                _appendLock.Release();
            }
        }
        else
        {
            // Every mode other than Append replaces the whole file.
            await File.WriteAllBytesAsync(filePath, bytes);
        }

        return true;
    }

    public async Task<byte[]?> ReadFileFromStorage(string code, string subfolder, string filename)
    {
        _verifyContext();
        // Reading another component's folder needs CAN_READ_ALL_STORAGE; a blank code means the
        // caller's own folder and always passes this check.
        if (!_permissions.CAN_READ_ALL_STORAGE &&
            !string.IsNullOrWhiteSpace(code) &&
            code != _componentCode)
        {
            throw new UnauthorizedAccessException($"Component '{_componentCode}' cannot read from storage of component '{code}'");
        }

        string filePath = BuildStoragePath(code, subfolder, filename);
        // A missing file is reported as null, not as an exception.
        if (!File.Exists(filePath))
        {
            return null;
        }

        return await File.ReadAllBytesAsync(filePath);
    }

    public async Task<StorageInfo> GetStorageInfo()
    {
        // The instance's own storage limit comes from its entitlements, not a file on disk.
        var limitEntitlement = await _obrovikEntitlements.GetInstanceEntitlementByCode("OBROVIK_MEDIA_STORAGE_LIMIT");
        // With no entitlement, Total is 0, which SaveFileInStorage treats as no limit.
        int totalStorageMB = limitEntitlement?.GetInt(int.MaxValue) ?? 0;
        string? storagePath = TalteRexPaths.GetStoragePath();
        long usedStorageBytes = 0;

        if (!string.IsNullOrWhiteSpace(storagePath))
        {
            usedStorageBytes = GetDirectorySize(storagePath);
        }

        // Used is rounded to two decimals. Remaining is 0 both when there is no limit and when
        // usage already exceeds the limit.
        double usedStorageMB = Math.Round(usedStorageBytes / 1024d / 1024d, 2);
        double remainingStorageMB = totalStorageMB > 0 ? Math.Max(totalStorageMB - usedStorageMB, 0) : 0;

        return new StorageInfo
        {
            Total = totalStorageMB,
            Used = usedStorageMB,
            Remaining = remainingStorageMB
        };
    }

    /// <summary>
    /// Returns false if the file does not exist. The work is synchronous and wrapped in a completed
    /// task.
    /// </summary>
    public Task<bool> DeleteFileFromStorage(string subfolder, string filename)
    {
        _verifyContext();
        string filePath = BuildStoragePath(null, subfolder, filename);
        if (!File.Exists(filePath))
        {
            return Task.FromResult(false);
        }

        File.Delete(filePath);
        return Task.FromResult(true);
    }

    public CollectionDefinition ReadFileFromInstallation(string filename)
    {
        _verifyContext();
        if (string.IsNullOrWhiteSpace(filename))
        {
            throw new ArgumentException("Filename cannot be empty.");
        }

        // Looks in <component root>/<component code>/bin/<filename>, where the root depends on the
        // code's prefix.
        string filePath = ResolveInstallationFilePath(filename);

        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException($"File '{filename}' not found in component '{_componentCode}'");
        }

        string fileContent = File.ReadAllText(filePath);
        // An empty or whitespace-only file is rejected before JSON parsing.
        if (string.IsNullOrWhiteSpace(fileContent))
        {
            throw new Exception("Invalid or empty collection definition file.");
        }

        return FileSystem.ReadJsonString<CollectionDefinition>(fileContent);
    }

    private string BuildStoragePath(string? code, string subfolder, string filename)
    {
        string? basePath = TalteRexPaths.GetStoragePath();
        // A blank code targets the calling component's own folder.
        string targetCode = string.IsNullOrWhiteSpace(code) ? _componentCode : code;
        string path = Path.Combine(basePath, targetCode);

        if (!string.IsNullOrWhiteSpace(subfolder))
        {
            if (!IsValidSubfolder(subfolder))
            {
                throw new ArgumentException("subfolder not correct");
            }

            // Both separator styles are normalized and empty segments dropped, so "a//b\c" becomes
            // the segments a, b, c.
            string[] folders = subfolder.Replace('\\', '/').Split(['/'], StringSplitOptions.RemoveEmptyEntries);
            path = Path.Combine(path, Path.Combine(folders));
        }

        if (!string.IsNullOrWhiteSpace(filename))
        {
            // A rooted filename would make Path.Combine discard the base path, so it is rejected.
            // Nested names like "x/y.txt" are allowed as long as no segment is "..".
            if (Path.IsPathRooted(filename) || filename.Replace('\\', '/').Split('/').Any(p => p == ".."))
            {
                throw new ArgumentException("filename not correct");
            }

            path = Path.Combine(path, filename);
        }

        return path;
    }

    private static bool IsValidSubfolder(string subfolder)
    {
        if (string.IsNullOrWhiteSpace(subfolder))
        {
            return false;
        }

        string[] parts = subfolder.Replace('\\', '/').Split(['/'], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Any(p => p == "." || p == ".."))
        {
            return false;
        }

        // The substring test also rejects names like "a..b" that the segment test lets through.
        if (subfolder.Contains(".."))
        {
            return false;
        }

        return true;
    }

    private static long GetDirectorySize(string folderPath)
    {
        if (!Directory.Exists(folderPath))
        {
            return 0;
        }

        long size = 0;
        DirectoryInfo directoryInfo = new(folderPath);
        // Counts every file in every nested folder, so the cost grows with the size of the whole
        // tree.
        FileInfo[] files = directoryInfo.GetFiles("*", SearchOption.AllDirectories);
        foreach (FileInfo file in files)
        {
            size += file.Length;
        }

        return size;
    }

    private string ResolveInstallationFilePath(string filename)
    {
        List<string> candidates = [];

        string basePath = GetComponentRootPathFromCode();
        candidates.Add(Path.Combine(basePath, _componentCode, "bin", filename));

        // There is only one candidate, so this returns that path whether it exists or not, and the
        // caller reports a missing file.
        return candidates.FirstOrDefault(File.Exists) ?? candidates[0];
    }

    /// <summary>
    /// Maps the code prefix to an install root: "OBROVIK_CORE" goes to the core path, and
    /// "OBROVIK_PLUGIN_X" goes to the plugins path. Any code with an unknown prefix throws.
    /// </summary>
    private string GetComponentRootPathFromCode()
    {
        if (string.Equals(_componentCode, "OBROVIK_CORE", StringComparison.OrdinalIgnoreCase))
        {
            return TalteRexPaths.GetCorePath();
        }

        if (_componentCode.StartsWith("OBROVIK_PROVIDER_", StringComparison.OrdinalIgnoreCase))
        {
            return TalteRexPaths.GetProvidersPath();
        }

        if (_componentCode.StartsWith("OBROVIK_PLUGIN_", StringComparison.OrdinalIgnoreCase))
        {
            return TalteRexPaths.GetPluginsPath();
        }

        if (_componentCode.StartsWith("OBROVIK_APP_", StringComparison.OrdinalIgnoreCase))
        {
            return TalteRexPaths.GetAppsPath();
        }

        throw new InvalidOperationException($"Unable to determine component type from code '{_componentCode}'");
    }
}
