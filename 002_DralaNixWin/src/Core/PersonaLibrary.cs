/*
 * Manages the customer's image library. Each image is copied under a random 10-character id and
 * listed in a JSON index that every change rewrites whole. The constructor loads the index, drops
 * entries whose files are missing, and seeds images only on a true first run. Add, Rename, Delete
 * and RememberUrl edit Items and then call Save.
 */
using System.Text.Json;

namespace DralaNix.Win.Core;

public sealed class PersonaEntry
{
    public string Id { get; set; } = "";      // stable: also the stored file's name stem
    public string Name { get; set; } = "";    // the customer's word for it — what the list shows
    public string File { get; set; } = "";    // relative to the personas folder
    public string RemoteUrl { get; set; } = "";
}

/// <summary>
/// The customer's own image library.
///
/// Images are stored under the settings folder, in "personas", with an index.json
/// describing them.
/// </summary>
public sealed class PersonaLibrary
{
    public List<PersonaEntry> Items { get; private set; } = new();

    private readonly string _dir;
    private readonly string _index;

    public PersonaLibrary(string? baseDir = null,
                          IEnumerable<(string name, string file, Func<Stream> open)>? seed = null)
    {
        _dir = Path.Combine(baseDir ?? AppSettings.DefaultDir, "personas");
        Directory.CreateDirectory(_dir);
        _index = Path.Combine(_dir, "index.json");
        Load();

        // First run: copy in the seed images.
        if (Items.Count == 0 && !File.Exists(_index) && seed != null)
        {
            // Seeding needs the index file to be absent, so a library the customer emptied, saved
            // as an empty index, is not refilled.
            foreach (var (name, file, open) in seed)
            {
                // The id is the first 10 hex characters of a new GUID; the stored name keeps the
                // seed file's extension.
                var id = Guid.NewGuid().ToString("N")[..10];
                var stored = id + Path.GetExtension(file);
                using (var src = open())
                using (var fs = File.Create(Path.Combine(_dir, stored)))
                    src.CopyTo(fs);
                Items.Add(new PersonaEntry { Id = id, Name = name, File = stored });
            }
            Save();
        }
    }

    public void RememberUrl(string id, string url)
    {
        var e = Items.FirstOrDefault(i => i.Id == id);
        if (e == null) return;
        e.RemoteUrl = url;
        Save();
    }

    public string PathOf(PersonaEntry e) => Path.Combine(_dir, e.File);

    private void Load()
    {
        try
        {
            // A missing, empty or malformed index yields an empty list; entries pruned below stay
            // in the file until the next Save.
            Items = File.Exists(_index)
                ? JsonSerializer.Deserialize<List<PersonaEntry>>(File.ReadAllText(_index)) ?? new()
                : new();
        }
        catch { Items = new(); }

        // Forget entries whose file is gone rather than show a dead image.
        Items.RemoveAll(i => !File.Exists(Path.Combine(_dir, i.File)));
    }

    private void Save() =>
        File.WriteAllText(_index, JsonSerializer.Serialize(Items, new JsonSerializerOptions { WriteIndented = true }));

    private static readonly string[] Exts = { ".png", ".jpg", ".jpeg", ".webp", ".bmp" };

    public const long MaxBytes = 20L * 1024 * 1024;

    public PersonaEntry? Add(string sourcePath, out string error)
    {
        error = "";
        try
        {
            // Checks run in order: extension (lower-cased, so photo.PNG passes), existence, then
            // size between 1 KB and 20 MB.
            var ext = Path.GetExtension(sourcePath).ToLowerInvariant();
            if (!Exts.Contains(ext)) { error = "只支持 png、jpg、webp、bmp 图片。"; return null; }
            var info = new FileInfo(sourcePath);
            if (!info.Exists) { error = "找不到这个文件。"; return null; }
            if (info.Length > MaxBytes) { error = "图片太大（超过 20MB）。"; return null; }
            if (info.Length < 1024) { error = "图片太小或已损坏。"; return null; }

            var id = Guid.NewGuid().ToString("N")[..10];
            var stored = id + ext;
            File.Copy(sourcePath, Path.Combine(_dir, stored));
            // The display name comes from the source file name, made unique against existing
            // entries.
            var name = UniqueName(Path.GetFileNameWithoutExtension(sourcePath));
            var e = new PersonaEntry { Id = id, Name = name, File = stored };
            Items.Add(e);
            Save();
            return e;
        }
        catch (Exception ex) { error = "加入失败：" + Brand.Scrub(ex.Message); return null; }
    }

    public bool Rename(string id, string name, out string error)
    {
        error = "";
        // Null or whitespace becomes empty and is refused; the 20-character limit applies after
        // trimming.
        name = (name ?? "").Trim();
        if (name.Length == 0) { error = "名字不能为空。"; return false; }
        if (name.Length > 20) { error = "名字最多 20 个字。"; return false; }
        var e = Items.FirstOrDefault(i => i.Id == id);
        if (e == null) { error = "找不到这个形象。"; return false; }
        e.Name = name;
        Save();
        return true;
    }

    public bool Delete(string id)
    {
        var e = Items.FirstOrDefault(i => i.Id == id);
        if (e == null) return false;
        // A file that cannot be deleted is ignored; the entry is removed from the index
        // regardless.
        try { File.Delete(PathOf(e)); } catch { }
        Items.Remove(e);
        Save();
        return true;
    }

    private string UniqueName(string baseName)
    {
        // Blank names get a default and long ones are cut to 20 characters, then numbered from 2:
        // with cat and cat 2 taken, the result is cat 3.
        baseName = string.IsNullOrWhiteSpace(baseName) ? "新形象" : baseName.Trim();
        if (baseName.Length > 20) baseName = baseName[..20];
        var name = baseName;
        int n = 2;
        while (Items.Any(i => i.Name == name)) name = $"{baseName} {n++}";
        return name;
    }
}
