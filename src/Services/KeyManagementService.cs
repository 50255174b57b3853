/*
 * Holds the LibHac key sets used for decryption and fills them from key files on a pool thread.
 * Each load reports success or failure as an OperationResult, plus a log line when a logger was
 * supplied. Keys go into long-lived KeySet instances that are exposed directly, so any holder of
 * KeySet sees later loads. The same instances are passed to every load, and nothing here resets
 * them.
 */
using SwitchToolkit.Models;
using LibHac;
using LibHac.Common.Keys;
using System;
using System.Threading.Tasks;

namespace SwitchToolkit.Services;

/// <summary>
/// Service for managing encryption keys
/// </summary>
public class KeyManagementService
{
    private readonly ILogger? _logger;
    private KeySet _keySet;
    private KeySet _titleKeySet;

    public interface ILogger
    {
        void Log(string message);
    }

    public KeyManagementService(ILogger? logger = null)
    {
        _logger = logger;
        _keySet = new KeySet();
        _titleKeySet = new KeySet();
    }

    /// <summary>
    /// A call with no arguments binds to this parameterless overload, which forwards null, so all
    /// logging is skipped.
    /// </summary>
    public KeyManagementService() : this(null)
    {
    }

    /// <summary>
    /// These properties return the live instances, not snapshots, so keys loaded afterwards show up
    /// through references taken earlier.
    /// </summary>
    public KeySet KeySet => _keySet;
    public KeySet TitleKeySet => _titleKeySet;

    public KeySet GetCurrentKeySet() => _keySet;

    /// <summary>
    /// Loads keys from a keys.txt file
    /// </summary>
    public async Task<OperationResult> LoadKeysFromFileAsync(string filePath)
    {
        try
        {
            _logger?.Log($"Loading keys from: {System.IO.Path.GetFileName(filePath)}");
            
            await Task.Run(() =>
            {
                // Check if it's a dev key file
                if (System.IO.Path.GetFileName(filePath).ToLower().Contains("dev"))
                {
                    ExternalKeyReader.ReadKeyFile(_keySet, null, filePath, null, null);
                }
                else
                {
                    ExternalKeyReader.ReadKeyFile(_keySet, filePath, null, null, null);
                }
            });

            _logger?.Log($"✓ Keys loaded successfully");
            return OperationResult.Ok("Keys loaded successfully");
        }
        catch (Exception ex)
        {
            _logger?.Log($"❌ Failed to load keys: {ex.Message}");
            return OperationResult.Fail($"Failed to load keys: {ex.Message}");
        }
    }

    /// <summary>
    /// Loads title keys from a key file
    /// </summary>
    public async Task<OperationResult> LoadTitleKeysFromFileAsync(string filePath)
    {
        try
        {
            _logger?.Log($"Loading title keys from: {System.IO.Path.GetFileName(filePath)}");
            
            await Task.Run(() =>
            {
                // Title keys go into _keySet, which every service decrypts with, and into _titleKeySet.
                ExternalKeyReader.ReadKeyFile(_keySet, null, null, filePath, null);
                ExternalKeyReader.ReadKeyFile(_titleKeySet, null, null, filePath, null);
            });

            _logger?.Log($"✓ Title keys loaded successfully");
            return OperationResult.Ok("Title keys loaded successfully");
        }
        catch (Exception ex)
        {
            _logger?.Log($"❌ Failed to load title keys: {ex.Message}");
            return OperationResult.Fail($"Failed to load title keys: {ex.Message}");
        }
    }

    /// <summary>
    /// Counts the non-zero keys among three single keys and 32 rows of three key-area keys, so the
    /// result ranges from 0 to 99.
    /// </summary>
    private int CountLoadedKeys()
    {
        int count = 0;
        
        if (!_keySet.HeaderKey.IsZeros()) count++;
        if (!_keySet.SecureBootKey.IsZeros()) count++;
        if (!_keySet.TsecKey.IsZeros()) count++;
        
        // Count keyArea keys (array of 32x3)
        for (int i = 0; i < 32; i++)
        {
            if (!_keySet.KeyAreaKeys[i][0].IsZeros()) count++;
            if (!_keySet.KeyAreaKeys[i][1].IsZeros()) count++;
            if (!_keySet.KeyAreaKeys[i][2].IsZeros()) count++;
        }

        return count;
    }

    private int CountLoadedTitleKeys()
    {
        return 0;
    }
}
