/*
 * Persists memory records as one indented JSON array in memory.json under the data directory,
 * reading the whole file on every call and rewriting it whole on each upsert. Both public methods
 * hold the same semaphore across load and write, so within one instance a lookup never interleaves
 * with a read-modify-write.
 */
using System.Text.Json;
using WeComMulti.Runtime.Abstractions;
using WeComMulti.Runtime.Models;

namespace WeComMulti.Runtime.Services;

public sealed class FileMemoryStore : IMemoryStore
{
    private readonly string _path;
    private readonly SemaphoreSlim _lock = new(1, 1);

    public FileMemoryStore(string dataDir)
    {
        Directory.CreateDirectory(dataDir);
        _path = Path.Combine(dataDir, "memory.json");
    }

    public async Task<MemoryRecord?> FindAsync(string fingerprint, string intentHash, CancellationToken ct)
    {
        await _lock.WaitAsync(ct);
        try
        {
            var list = await LoadAsync(ct);
            // Returns the first record whose fingerprint matches, or else whose intent hash
            // matches; an empty intent hash disables the second test, so a caller passing "" gets
            // fingerprint-only matching.
            return list.FirstOrDefault(x =>
                x.Fingerprint == fingerprint || (!string.IsNullOrEmpty(intentHash) && x.IntentHash == intentHash));
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task UpsertSuccessAsync(MemoryRecord record, CancellationToken ct)
    {
        await _lock.WaitAsync(ct);
        try
        {
            var list = await LoadAsync(ct);
            // Only the fingerprint decides between insert and update; an intent-hash match is not
            // considered here.
            var existing = list.FirstOrDefault(x => x.Fingerprint == record.Fingerprint);
            if (existing == null)
                list.Add(record);
            else
            {
                existing.SuccessCount++;
                existing.Summary = record.Summary;
                existing.Taboos = record.Taboos;
                // A null SkillId in the incoming record keeps the stored one.
                existing.SkillId = record.SkillId ?? existing.SkillId;
                existing.At = DateTimeOffset.Now;
            }
            var json = JsonSerializer.Serialize(list, new JsonSerializerOptions { WriteIndented = true });
            await File.WriteAllTextAsync(_path, json, ct);
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task<List<MemoryRecord>> LoadAsync(CancellationToken ct)
    {
        // A missing file or a JSON null reads as an empty list, so the first upsert creates the
        // file.
        if (!File.Exists(_path)) return new List<MemoryRecord>();
        var raw = await File.ReadAllTextAsync(_path, ct);
        return JsonSerializer.Deserialize<List<MemoryRecord>>(raw) ?? new List<MemoryRecord>();
    }
}
