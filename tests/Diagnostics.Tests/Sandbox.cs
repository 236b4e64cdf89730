using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using HtmlAgilityPack;
using Microsoft.Win32;
using Xunit;

// The tests change the environment and the current directory.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Diagnostics.Tests
{
    /// <summary>
    /// A test's own folder, made the current directory and LocalApplicationData (XDG_DATA_HOME),
    /// with an output folder and a ReportWriter on the real template. Dispose restores the
    /// directory and the environment and deletes the folder and the registry keys the test made.
    /// </summary>
    sealed class Sandbox : IDisposable
    {
        static Sandbox()
        {
            // Mono reads it when the process first touches the registry; HKLM and HKCR live there.
            // What an earlier run left in it goes first.
            var registry = Path.Combine(Path.GetTempPath(), "Diagnostics.Tests-registry");
            if (Directory.Exists(registry))
                Directory.Delete(registry, true);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
        }

        readonly Dictionary<string, string> _environment = new[] { "WMI_REPOSITORY", "XDG_DATA_HOME", "MONO_EVENTLOG_TYPE", "PATH" }
            .ToDictionary(name => name, Environment.GetEnvironmentVariable);
        readonly string _currentDirectory = Environment.CurrentDirectory;
        readonly List<(RegistryKey Hive, string Path)> _createdKeys = new List<(RegistryKey, string)>();

        public Sandbox()
        {
            Root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            Output = Directory.CreateDirectory(Path.Combine(Root, "out")).FullName;
            Environment.CurrentDirectory = Root;
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            Writer = new ReportWriter(Template());
        }

        public string Root { get; }
        public string Output { get; }
        public ReportWriter Writer { get; }

        public static HtmlDocument Template()
        {
            var document = new HtmlDocument();
            using (var stream = typeof(ReportWriter).Assembly.GetManifestResourceStream("Diagnostics.Resources.Report.html"))
                document.Load(stream);
            return document;
        }

        /// <summary>Puts the repository's stubs/bin first on PATH.</summary>
        public void UseStubCommands()
        {
            var folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(folder.FullName, "stubs", "bin")))
                folder = folder.Parent;
            Environment.SetEnvironmentVariable("PATH", Path.Combine(folder.FullName, "stubs", "bin") + Path.PathSeparator + _environment["PATH"]);
        }

        /// <summary>Runs the reporter through a context as Host creates it.</summary>
        public void Run(IReporter reporter) => reporter.Report(new ReporterContext(Writer, reporter.GetType(), Output));

        public string Write(string relativePath, string text)
        {
            var path = Path.Combine(Root, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>Points WMI_REPOSITORY at a repository of the given instances.</summary>
        public void Wmi(params string[] instances) =>
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", Write("wmi.xml", "<repository>" + string.Concat(instances) + "</repository>"));

        /// <summary>An instance element; each property is "Name:Type=value", an array's items split by commas.</summary>
        public static string Instance(string className, params string[] properties) =>
            $"<instance class='{className}'>" + string.Concat(properties.Select(property =>
            {
                var nameType = property.Substring(0, property.IndexOf('=')).Split(':');
                var value = WebUtility.HtmlEncode(property.Substring(property.IndexOf('=') + 1));
                var text = nameType[1].EndsWith("[]") ? string.Concat(value.Split(',').Select(item => $"<item>{item}</item>")) : value;
                return $"<property name='{nameType[0]}' type='{nameType[1]}'>{text}</property>";
            })) + "</instance>";

        /// <summary>Creates the key; the first part of its path that did not exist is deleted at the end.</summary>
        public RegistryKey Key(RegistryKey hive, string path)
        {
            // Mono opens HKCU\Software even where it is missing, so the parent's list decides.
            var parts = path.Split('\\');
            for (int i = 0; i < parts.Length; i++)
            {
                using (var parent = hive.OpenSubKey(string.Join("\\", parts.Take(i))))
                {
                    if (!parent.GetSubKeyNames().Contains(parts[i], StringComparer.OrdinalIgnoreCase))
                    {
                        _createdKeys.Add((hive, string.Join("\\", parts.Take(i + 1))));
                        break;
                    }
                }
            }

            return hive.CreateSubKey(path);
        }

        /// <summary>Saves the report into the output folder and returns it parsed.</summary>
        public HtmlNode Save()
        {
            var path = Path.Combine(Output, "Report.html");
            Writer.SaveAs(path);
            var document = new HtmlDocument();
            document.Load(path);
            return document.DocumentNode;
        }

        public static List<HtmlNode> Tables(HtmlNode report, string reporterType) =>
            report.SelectNodes($"//section[@id='section-{reporterType}']//table")?.ToList() ?? new List<HtmlNode>();

        public static string Caption(HtmlNode table) => Text(table.SelectSingleNode("caption"));

        public static string Note(HtmlNode table) => Text(table.NextSibling?.Name == "footer" ? table.NextSibling : null);

        public static string[][] Rows(HtmlNode table) =>
            table.SelectNodes("tbody/tr")?.Select(row => row.SelectNodes("td")?.Select(Text).ToArray() ?? new string[0]).ToArray() ?? new string[0][];

        public static string[] Log(HtmlNode report) => Rows(Tables(report, "Log").Single()).Select(row => row[1]).ToArray();

        static string Text(HtmlNode node) => node == null ? null : WebUtility.HtmlDecode(node.InnerText);

        public void Dispose()
        {
            Environment.CurrentDirectory = _currentDirectory;
            foreach (var variable in _environment)
                Environment.SetEnvironmentVariable(variable.Key, variable.Value);
            foreach (var key in _createdKeys)
                key.Hive.DeleteSubKeyTree(key.Path, false);
            Directory.Delete(Root, true);
        }
    }
}
