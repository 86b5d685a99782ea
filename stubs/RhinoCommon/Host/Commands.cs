// Stand-in for the CAD host (RhinoCommon): commands, plug-ins and their persistent settings.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Rhino.Commands
{
    public enum Result { Success = 0, Cancel = 1, Nothing = 2, Failure = 3 }
    public enum RunMode { Interactive = 0, Scripted = 1 }

    public abstract class Command
    {
        PersistentSettings settings;
        public abstract string EnglishName { get; }
        /// <summary>Kept in a file under the user's application-data folder, loaded on first use.</summary>
        public PersistentSettings Settings => settings ??= new PersistentSettings(GetType().FullName);
        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);
        internal Result Execute(RhinoDoc doc, RunMode mode) => RunCommand(doc, mode);
    }
}

namespace Rhino.PlugIns
{
    public enum LoadReturnCode { Success = 1, ErrorShowDialog = 0, ErrorNoDialog = -1 }

    public abstract class PlugIn
    {
        PersistentSettings settings;
        public PersistentSettings Settings => settings ??= new PersistentSettings(GetType().FullName);
        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;
        internal LoadReturnCode Load(ref string errorMessage) => OnLoad(ref errorMessage);
    }
}

namespace Rhino
{
    /// <summary>
    /// Key/value settings saved to ApplicationData/RhinoStandIn/&lt;owner&gt;.json on every change,
    /// so they survive a restart of the host.
    /// </summary>
    public class PersistentSettings
    {
        readonly string path;
        readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public PersistentSettings(string owner)
        {
            path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "RhinoStandIn", owner + ".json");
            try { if (File.Exists(path)) values = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)); }
            catch (Exception) { }
        }

        public string GetString(string key, string defaultValue) => values.TryGetValue(key, out var v) ? v : defaultValue;
        public bool GetBool(string key, bool defaultValue) => values.TryGetValue(key, out var v) && bool.TryParse(v, out var b) ? b : defaultValue;
        /// <summary>
        /// Each change is written to disk at once, whereas Rhino keeps plug-in settings in memory
        /// and writes them when it closes.
        /// </summary>
        public void SetString(string key, string value) { values[key] = value; Save(); }
        public void SetBool(string key, bool value) => SetString(key, value.ToString());

        void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonSerializer.Serialize(values));
        }
    }
}
