using System.Text.Json;

namespace welretec.Services;

/// <summary>
/// 키 하나를 JSON 파일 하나({folder}/{key}.json)로 저장한다. 기본 폴더는 로그 폴더 옆의 data.
/// </summary>
public class LocalStorageService
{
    private readonly string _folder;

    public LocalStorageService(string? folder = null)
    {
        _folder = folder ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObnelorPos", "data");
    }

    private string PathOf(string key) => Path.Combine(_folder, key + ".json");

    /// <summary>없거나 읽을 수 없는 파일이면 default 를 돌려준다.</summary>
    public async Task<T?> LoadAsync<T>(string key)
    {
        try
        {
            var path = PathOf(key);
            if (!File.Exists(path)) return default;
            await using var stream = File.OpenRead(path);
            return await JsonSerializer.DeserializeAsync<T>(stream);
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Storage", $"{key} 읽기 실패: {ex.GetType().Name}: {ex.Message}");
            return default;
        }
    }

    public async Task SaveAsync<T>(string key, T value)
    {
        Directory.CreateDirectory(_folder);
        // Written to a temp file first, so a crash mid-write leaves the previous value intact.
        var tmp = PathOf(key) + ".tmp";
        await File.WriteAllTextAsync(tmp, JsonSerializer.Serialize(value));
        File.Move(tmp, PathOf(key), overwrite: true);
    }

    public void Remove(string key)
    {
        try
        {
            if (HasStoredData(key)) File.Delete(PathOf(key));
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Storage", $"{key} 삭제 실패: {ex.Message}");
        }
    }

    public bool HasStoredData(string key) => File.Exists(PathOf(key));
}
