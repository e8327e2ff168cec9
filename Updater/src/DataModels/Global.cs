/*
 * Holds application-wide flags, directory, version text and language in public fields on one
 * static instance created without a window; MainWindow reads its language field when no --lang
 * argument is given.
 */
using System;
using System.Windows;

namespace Updater.DataModels
{
    public class Global
    {
        public MainWindow m_main_window = null;

        public static Global m_instance = new Global(null);
        public bool m_bIsAppInited = false;
        public bool m_bOfflineMode = false;
        public bool m_bIsMainWindowInited = false;
        public bool m_bExitProgram = false;
        public string m_strCurrentDirectory = System.Environment.CurrentDirectory + "\\";
        public string m_strVersion = "V0.98";
        public string m_strCurrentLanguage = "zh-CN";

        public Global(MainWindow parent)
        {
            m_main_window = parent;
        }

    }
}
