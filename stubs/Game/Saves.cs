// Stand-in for the game's persistence (Deep Rock Galactic: Survivor): profile saves, mid-run saves, local prefs, and the UniTask they return.
// Files go to Application.persistentDataPath: profile_<slot>.json (+ .bak), midrun_<slot>.json, prefs.json.
using System;
using System.Collections.Generic;
using System.IO;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace DRS.Persistence
{
    // The profile save: the previous file is kept as .bak, then the profile is written.
    public partial class PCSaveFileManager
    {
        public int currentSlot;
        public string profileJson = "{}";

        public static string SlotPath(int slot) => Path.Combine(Application.persistentDataPath, $"profile_{slot}.json");

        public bool PerformSave()
        {
            RotateSaveFile();
            return WriteToDisk(SlotPath(currentSlot), profileJson);
        }

        public void RotateSaveFile()
        {
            string path = SlotPath(currentSlot);
            if (File.Exists(path)) File.Copy(path, path + ".bak", true);
        }

        public void DeleteSaveSlot(int slot) => File.Delete(SlotPath(slot));

        public bool WriteToDisk(string path, string data)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, data);
            return true;
        }
    }
}

// The mid-run resume save of the current slot.
public partial class PCMidRunSaveManager
{
    public int currentSlot;
    public string runJson = "{}";

    public static string SlotPath(int slot) => Path.Combine(Application.persistentDataPath, $"midrun_{slot}.json");

    public UniTask<bool> SaveToCurrentSlot() => Save(currentSlot);

    public UniTask<bool> Save(int slot) => new UniTask<bool>(TryWriteSaveToDisk(SlotPath(slot), runJson));

    public bool TryWriteSaveToDisk(string path, string data)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, data);
            return true;
        }
        catch (IOException) { return false; }
    }

    public UniTask DeleteSave(int slot) { File.Delete(SlotPath(slot)); return new UniTask(); }

    public UniTask DeleteSaveForCurrentSlot() => DeleteSave(currentSlot);
}

namespace FundayGames.LocalPrefs
{
    // Key/value settings kept in prefs.json.
    public partial class LocalPrefs
    {
        public static readonly Dictionary<string, string> Values = new();

        public static void Save()
        {
            Directory.CreateDirectory(Application.persistentDataPath);
            var lines = new List<string>();
            foreach (var kv in Values) lines.Add($"\"{kv.Key}\": \"{kv.Value}\"");
            File.WriteAllText(Path.Combine(Application.persistentDataPath, "prefs.json"), "{" + string.Join(", ", lines) + "}");
        }
    }
}

namespace Cysharp.Threading.Tasks
{
    // A finished task (the stand-in's saves complete at once).
    public partial class UniTask : Il2CppSystem.Object { }

    public partial class UniTask<T> : Il2CppSystem.Object
    {
        public T Result;
        public UniTask(T result) { Result = result; }
    }
}
