/*
 * Loads the translation tables from the PellaRen-translation folder under the BepInEx config path
 * into BrivovelTranslator. loadJson clears the tables and reads every top-level .json file as a
 * flat map of keys to strings, named after its file. It then warns about required English keys
 * that are missing and adds skill_ id alias keys copied from the skill name keys. defaultPath is
 * set to the folder only after loading.
 */
using System.IO;
using LitJson;
using Debug = UnityEngine.Debug;

namespace PellaRen;

public class JsonLoader
{
    /// <summary>
    /// Empty until loadJson, justDefaultPath or createDefaultPath sets it to the translation
    /// folder.
    /// </summary>
    public string defaultPath = string.Empty;

    public void loadJson()
    {
        LoadTranslations();
        justDefaultPath();
    }

    public void justDefaultPath()
    {
        this.defaultPath = Path.Combine(Paths.ConfigPath, "PellaRen-translation");
    }  

    /// <summary>
    /// Unlike justDefaultPath, this also creates the folder when it is absent.
    /// </summary>
    public void createDefaultPath()
    {
         // Define the folder path for saving translation files
        string folderPath = Path.Combine(Paths.ConfigPath, "PellaRen-translation");

        // Check if the folder already exists
        if (!Directory.Exists(folderPath))
        {
            CreateFolder(folderPath);
        }
        else
        {
            Debug.Log($"PellaRen: Folder already exists: {folderPath}");
        }

        // Set the default path for translation files
        this.defaultPath = folderPath;
        
    }    
    
    /// <summary>
    /// folderName only labels the log line; the folder searched is always the same one.
    /// </summary>
    private string[] jsonFilePath(string folderName, string extension)
    {
        string folderPath = Path.Combine(Paths.ConfigPath, "PellaRen-translation");
        // Create folder if it doesn't exist
        if (!Directory.Exists(folderPath))
        {
            CreateFolder(folderPath);
        }
        else
        {
            Debug.Log($"PellaRen: Folder already exists: {folderPath}");
        }

        string[] files = Directory.GetFiles(folderPath, extension, SearchOption.TopDirectoryOnly);
        // Sorting by name gives the same load order whatever order the file system lists files in.
        Array.Sort(files, StringComparer.OrdinalIgnoreCase);
        Debug.Log($"PellaRen:{folderName} Json Files Found: {files.Length}");

        return files;
    }

    private static void CreateFolder(string path)
    {
        try
        {
            // An error here is only logged, so the caller carries on to list the folder.
            Directory.CreateDirectory(path);
            Debug.Log("PellaRen: Folder created successfully.");
        }
        catch (Exception ex)
        {
            Debug.LogError($"PellaRen: Error creating folder: {ex.Message}");
        }
    }

    private void LoadTranslations()
    {
        // Clearing first means a reload drops languages whose files were removed.
        BrivovelTranslator.translations.Clear();
        int loadedFiles = 0;

        foreach (string file in jsonFilePath("Translation", "*.json"))
        {
            try
            {
                // The file name is the language key, so English.json provides the English base
                // table.
                string language = Path.GetFileNameWithoutExtension(file);
                string json = File.ReadAllText(file);
                Dictionary<string, string> table = ParseStringTable(json);
                // A file whose root is not a JSON object is logged and skipped; parse exceptions
                // are handled by the catch below.
                if (table == null)
                {
                    Debug.LogError("PellaRen: Loading FAILED file: " + file);
                    continue;
                }

                // Language keys compare without regard to case, so a later file whose name differs
                // only by letter case replaces this entry.
                BrivovelTranslator.translations[language] = table;
                Debug.Log($"PellaRen: Json Files Language: {language} Entries: {table.Count}");
                loadedFiles++;
            }
            catch (Exception ex)
            {
                Debug.LogError("PellaRen: Invalid translation file " + file + ": " + ex.Message);
            }
        }

        // Validation runs before aliases are seeded, so it checks only what English.json itself
        // provides.
        ValidateRequiredSkillKeys();
        SeedSkillsReworkedAliases();
        Debug.Log("PellaRen: Translation JsonFiles Loaded: " + loadedFiles);
    }

    private static void ValidateRequiredSkillKeys()
    {
        Dictionary<string, string> english = BrivovelTranslator.getLanguage("English");
        if (english == null)
        {
            Debug.LogWarning("PellaRen: English.json is missing. $tag_* tokens will remain visible until an English translation file is installed.");
            return;
        }

        // Keys are written without the leading $, matching how BesLocalization strips it before
        // lookup.
        string[] requiredKeys =
        {
            "skill_15001", "skill_15002", "skill_15003", "skill_15004", "skill_15005", "skill_15006", "skill_15007", "skill_15008",
            "tag_skill_vitalityskill_bal", "tag_skill_vitalityskill_bal_description",
            "tag_skill_arcanaskill_bal", "tag_skill_arcanaskill_bal_description",
            "tag_skill_enduranceskill_bal", "tag_skill_enduranceskill_bal_description",
            "tag_skill_explorationskill_bal", "tag_skill_explorationskill_bal_description",
            "tag_skill_fortitudeskill_bal", "tag_skill_fortitudeskill_bal_description",
            "tag_skill_haulingskill_bal", "tag_skill_haulingskill_bal_description",
            "tag_skill_sailingskill_bal", "tag_skill_sailingskill_bal_description",
            "tag_skill_tamingskill_bal", "tag_skill_tamingskill_bal_description",
            "tag_bes_skill_bonus_swords", "tag_bes_skill_bonus_clubs", "tag_bes_skill_bonus_axes",
            "tag_bes_skill_bonus_knives", "tag_bes_skill_bonus_polearms", "tag_bes_skill_bonus_fists",
            "tag_bes_skill_bonus_spears", "tag_bes_skill_bonus_blocking", "tag_bes_skill_bonus_crossbows",
            "tag_bes_skill_bonus_bows", "tag_bes_skill_bonus_pickaxes", "tag_bes_skill_bonus_sneak",
            "tag_bes_skill_bonus_woodcutting", "tag_bes_skill_bonus_farming", "tag_bes_skill_bonus_crafting", "tag_bes_skill_bonus_cooking"
        };

        for (int i = 0; i < requiredKeys.Length; i++)
        {
            string value;
            // Missing or blank keys only produce warnings; loading carries on.
            if (!english.TryGetValue(requiredKeys[i], out value) || string.IsNullOrWhiteSpace(value))
            {
                Debug.LogWarning("PellaRen: English.json missing/empty localization key: " + requiredKeys[i]);
            }
        }
    }

    private static void SeedSkillsReworkedAliases()
    {
        foreach (KeyValuePair<string, Dictionary<string, string>> entry in BrivovelTranslator.translations)
        {
            Dictionary<string, string> table = entry.Value;
            if (table == null)
            {
                continue;
            }

            // Each language gets skill_ id keys holding the same text as the matching skill's name
            // key, so text keyed by these ids resolves to the skill's name in that language.
            AddSkillsReworkedAlias(table, "skill_15001", "tag_skill_vitalityskill_bal");
            AddSkillsReworkedAlias(table, "skill_15002", "tag_skill_arcanaskill_bal");
            AddSkillsReworkedAlias(table, "skill_15003", "tag_skill_enduranceskill_bal");
            AddSkillsReworkedAlias(table, "skill_15004", "tag_skill_explorationskill_bal");
            AddSkillsReworkedAlias(table, "skill_15005", "tag_skill_fortitudeskill_bal");
            AddSkillsReworkedAlias(table, "skill_15006", "tag_skill_haulingskill_bal");
            AddSkillsReworkedAlias(table, "skill_15007", "tag_skill_sailingskill_bal");
            AddSkillsReworkedAlias(table, "skill_15008", "tag_skill_tamingskill_bal");

            // The same copying for further skill_ keys, each reusing one of the custom skills'
            // name keys.
            AddSkillsReworkedAlias(table, "skill_17876", "tag_skill_vitalityskill_bal");
            AddSkillsReworkedAlias(table, "skill_32776", "tag_skill_arcanaskill_bal");
            AddSkillsReworkedAlias(table, "skill_39004", "tag_skill_fortitudeskill_bal");
            AddSkillsReworkedAlias(table, "skill_39487", "tag_skill_enduranceskill_bal");
            AddSkillsReworkedAlias(table, "skill_35846", "tag_skill_haulingskill_bal");
            // Added only while DualMasteryCompat reports itself active, and never over a key the
            // file already has.
            if (PellaRen.Compatibility.DualMasteryCompat.IsActive && !table.ContainsKey("skill_874298")) table["skill_874298"] = PellaRen.Compatibility.DualMasteryCompat.DisplayName;
        }
    }

    private static void AddSkillsReworkedAlias(Dictionary<string, string> table, string aliasKey, string sourceKey)
    {
        // An alias present in the file wins; a missing or empty source adds nothing.
        if (table == null || table.ContainsKey(aliasKey)) return;
        string value;
        if (table.TryGetValue(sourceKey, out value) && !string.IsNullOrEmpty(value)) table[aliasKey] = value;
    }

    private static Dictionary<string, string> ParseStringTable(string json)
    {
        JsonData root = JsonMapper.ToObject(json);
        // A root that is not an object, such as an array, gives null, which the caller logs as a
        // failed file.
        if (root == null || !root.IsObject) return null;

        Dictionary<string, string> table = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (string key in root.Keys)
        {
            JsonData value = root[key];
            // Values are stored through ToString and null values are left out; keys compare
            // ordinally, so letter case matters.
            if (value != null) table[key] = value.ToString();
        }

        return table;
    }
}
