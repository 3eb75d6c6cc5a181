using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using NoteCaddy.Business;
using RennoRio.Business;

namespace NoteCaddy.Tests
{
    /// <summary>
    /// Builds a CaddyModel in the state its constructor leaves it in after the launch check,
    /// which no test can pass: lists, paths, settings and helper parts are set as the constructor
    /// sets them, and the Load... steps are left for each test to call.
    /// </summary>
    public static class ModelBehindGate
    {
        public static CaddyModel Create(string definitionPath, string outputPath, bool isEmbedded)
        {
            CaddyModel model = (CaddyModel)FormatterServices.GetUninitializedObject(typeof(CaddyModel));
            foreach (string lockName in new[] { "borgLock", "loadLock", "lockStart" })
                SetField(model, lockName, new object());

            Set(model, "ActiveNoteDefinitions", new ObservableCollection<ReadDescription>());
            Set(model, "InactiveNoteDefinitions", new ObservableCollection<ReadDescription>());
            Set(model, "ActiveColorDefinitions", new ObservableCollection<ColorDefinition>());
            Set(model, "InactiveColorDefinitions", new ObservableCollection<ColorDefinition>());
            Set(model, "AllNoteDefinitions", new List<ReadDescription>());
            model.OutputPath = outputPath;
            Set(model, "DefinitionPath", definitionPath);
            Set(model, "AppDataPath", definitionPath.Replace("\\NoteCaddyDefinitions", ""));
            GlobalController.OutputPath = outputPath;
            model.IsEmbedded = isEmbedded;
            GlobalController.ApplicationMode = isEmbedded ? ApplicationMode.embedded : ApplicationMode.standAlone;
            model.Settings = CaddySettings.Load();
            model.CyborgNotes = new CyborgNotes();
            Set(model, "HeroTableNotes", new HeroTableNotes(model));
            Set(model, "PlayerNotes", new PlayerNotes(model));
            Set(model, "SessionNotes", new SessionNotes(model));
            return model;
        }

        /// <summary>
        /// A new empty folder for one test.
        /// </summary>
        public static string NewFolder()
        {
            string path = Path.Combine(Path.GetTempPath(), "notecaddy-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        private static void Set(CaddyModel model, string property, object value)
        {
            typeof(CaddyModel).GetProperty(property).SetValue(model, value, null);
        }

        private static void SetField(CaddyModel model, string field, object value)
        {
            typeof(CaddyModel).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(model, value);
        }
    }
}
