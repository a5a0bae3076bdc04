using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using System.Xml;

namespace Garrezo.ParameterViewer.Extensions
{
    /// <summary>
    /// "Recent files" menu: the most recently opened experiments, newest first, kept in
    /// RecentFiles.xml under the user's application data folder. Choosing one raises MenuClick.
    /// </summary>
    public class RecentFileList : MenuItem
    {
        public const int MaxNumberOfFiles = 9;

        public class MenuClickEventArgs : EventArgs
        {
            public MenuClickEventArgs(string filepath)
            {
                Filepath = filepath;
            }

            public string Filepath { get; private set; }
        }

        public event EventHandler<MenuClickEventArgs> MenuClick;

        public RecentFileList()
        {
            Header = "Recent Files";
            PersistPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                App.ProgramName, "RecentFiles.xml");
            RecentFiles = Load(PersistPath);
            BuildMenu();
        }

        public string PersistPath { get; set; }

        public List<string> RecentFiles { get; private set; }

        public void InsertFile(string filepath)
        {
            RecentFiles.RemoveAll(f => string.Equals(f, filepath, StringComparison.OrdinalIgnoreCase));
            RecentFiles.Insert(0, filepath);
            if (RecentFiles.Count > MaxNumberOfFiles)
            {
                RecentFiles.RemoveRange(MaxNumberOfFiles, RecentFiles.Count - MaxNumberOfFiles);
            }
            Save(PersistPath, RecentFiles);
            BuildMenu();
        }

        public void RemoveFile(string filepath)
        {
            RecentFiles.RemoveAll(f => string.Equals(f, filepath, StringComparison.OrdinalIgnoreCase));
            Save(PersistPath, RecentFiles);
            BuildMenu();
        }

        private void BuildMenu()
        {
            Items.Clear();
            var number = 1;
            foreach (var file in RecentFiles)
            {
                var item = new MenuItem { Header = $"_{number++} {file}", Tag = file };
                item.Click += (s, e) => MenuClick?.Invoke(this, new MenuClickEventArgs((string)((MenuItem)s).Tag));
                Items.Add(item);
            }
            IsEnabled = RecentFiles.Any();
        }

        public static List<string> Load(string path)
        {
            var files = new List<string>();
            if (!File.Exists(path))
            {
                return files;
            }
            var doc = new XmlDocument();
            doc.Load(path);
            var child = doc.DocumentElement?.FindChild("File");
            while (child != null)
            {
                if (child.Name == "File" && child.HasAttribute("Path"))
                {
                    files.Add(child.GetAttribute("Path"));
                }
                child = child.NextSibling;
            }
            return files;
        }

        public static void Save(string path, List<string> files)
        {
            var doc = new XmlDocument();
            var root = doc.CreateElement("RecentFiles");
            doc.AppendChild(root);
            foreach (var file in files)
            {
                var element = doc.CreateElement("File");
                root.AppendChild(element);
                element.SetAttribute("Path", file);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            doc.Save(path);
        }
    }
}
