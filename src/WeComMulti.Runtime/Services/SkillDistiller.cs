/*
 * Turns a memory record that has succeeded at least twice into an unapproved skill draft and
 * writes it as indented JSON in a skill-drafts folder under the data directory.
 */
using System.Text.Json;
using WeComMulti.Runtime.Abstractions;
using WeComMulti.Runtime.Models;

namespace WeComMulti.Runtime.Services;

public sealed class SkillDistiller : ISkillDistiller
{
    private readonly IMemoryStore _memory;
    private readonly string _draftDir;

    public SkillDistiller(IMemoryStore memory, string dataDir)
    {
        _memory = memory;
        _draftDir = Path.Combine(dataDir, "skill-drafts");
        Directory.CreateDirectory(_draftDir);
    }

    public async Task<SkillDraft?> TryDistillAsync(string fingerprint, CancellationToken ct)
    {
        // Passing an empty intent hash makes the lookup match on fingerprint only.
        var mem = await _memory.FindAsync(fingerprint, "", ct);
        if (mem == null || mem.SuccessCount < 2) return null;
        var draft = new SkillDraft
        {
            Id = "skill-" + fingerprint[..Math.Min(8, fingerprint.Length)],
            Title = "Auto from " + fingerprint,
            FromFingerprint = fingerprint,
            StepTemplates = new List<string> { mem.Summary },
            Approved = false
        };
        var file = Path.Combine(_draftDir, draft.Id + ".json");
        await File.WriteAllTextAsync(file, JsonSerializer.Serialize(draft, new JsonSerializerOptions { WriteIndented = true }), ct);
        return draft;
    }
}
