/*
 * Application startup holds a shared config and resolves paths relative to the executable's folder
 * before it opens the login window.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Windows;
using System.Reflection;
using Pandan.Utils;

namespace Pandan
{
    public partial class App : Application
    {
        public static ConfigFile Config { get; private set; }
        /// <summary>
        /// This gives "Ver." plus the four-part assembly version, for example "Ver.1.0.0.0".
        /// </summary>
        public static string version = "Ver." + Assembly.GetExecutingAssembly().GetName().Version.ToString();
        private static string path = Directory.GetParent(Process.GetCurrentProcess().MainModule.FileName).FullName;
        public static string Version { get { return version; } }
        public static string Path { get { return path; } }

        /// <summary>
        /// Joins the parts with backslashes and puts the exe folder first when self is true.
        /// GetPath(true, "Pandan.ini") gives "&lt;exeDir&gt;\Pandan.ini". With self false and no
        /// parts it returns null.
        /// </summary>
        public static string GetPath(bool self, params string[] paths)
        {
            string value = self ? Path : null;
            foreach (string path in paths)
                value = value == null ? path : value + "\\" + path;
            return value;
        }

        protected override void OnStartup(StartupEventArgs args)
        {
            // A missing dependency next to the exe stops startup with a message asking the user to
            // extract every file into one folder.
            if (!File.Exists(GetPath(true, "Newtonsoft.Json.dll")))
            {
                System.Windows.MessageBox.Show("请将压缩包内的所有文件都解压到同一个文件夹后运行！", "错误：", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                Application.Current.Shutdown();
                return;
            }
            if (Config == null) Config = ConfigFile.Load(GetPath(true, "Pandan.ini"));
            new LoginWindow().Show();
        }
    }
}
