/*
 * Keeps a player's coin count in a JSON file inside a character folder. Load creates the folder
 * and writes a default file when none exists; otherwise it reads the count, clamps negatives to
 * zero and keeps the default when the file cannot be parsed. Save writes the current count back,
 * clamped the same way.
 */
using System.Text.Json;

namespace Buildaria.Core;

/// <summary>
/// Persistent player currency saved as JSON in the character folder.
/// </summary>
public sealed class CharacterProfile
{
    private const string FileName = "character.json";

    private readonly string _savePath;

    /// <summary>
    /// This is the value for a new profile and for one whose file fails to parse.
    /// </summary>
    public int Coins { get; set; } = 250;

    private CharacterProfile(string savePath)
    {
        _savePath = savePath;
    }

    public static CharacterProfile Load(string characterFolder)
    {
        if (string.IsNullOrWhiteSpace(characterFolder))
            throw new ArgumentException("Character folder path is required.", nameof(characterFolder));

        Directory.CreateDirectory(characterFolder);

        var profilePath = Path.Combine(characterFolder, FileName);
        var profile = new CharacterProfile(profilePath);

        if (!File.Exists(profilePath))
        {
            profile.Save();
            return profile;
        }

        try
        {
            var json = File.ReadAllText(profilePath);
            var jsonOptions = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
            };
            // Case-insensitive matching lets a file written with coins or Coins load alike.
            var file = JsonSerializer.Deserialize<CharacterProfileData>(json, jsonOptions);
            if (file != null)
                profile.Coins = Math.Max(0, file.Coins);
        }
        catch
        {
            // Corrupt or missing fields — keep defaults
        }

        return profile;
    }

    public void Save()
    {
        var file = new CharacterProfileData
        {
            Coins = Math.Max(0, Coins),
        };

        var json = JsonSerializer.Serialize(file, new JsonSerializerOptions
        {
            WriteIndented = true,
        });

        Directory.CreateDirectory(Path.GetDirectoryName(_savePath) ?? ".");
        File.WriteAllText(_savePath, json);
    }

    /// <summary>
    /// Only this shape is serialized, so the save path never reaches the file.
    /// </summary>
    private sealed class CharacterProfileData
    {
        public int Coins { get; set; }
    }
}
