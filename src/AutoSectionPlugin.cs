/*
 * Loads the plug-in by opening the AutoSection.rui toolbar file that sits next to the assembly. On
 * Rhino's first idle pass it then makes every hidden toolbar group visible in any open toolbar
 * file whose name contains "AutoSection". Load errors are only written to the command line, and
 * OnLoad still reports success.
 */
using System;
using System.IO;
using System.Reflection;
using Rhino;
using Rhino.PlugIns;
using Rhino.UI;

namespace AutoSection
{
    public class AutoSectionPlugin : PlugIn
    {
        public AutoSectionPlugin()
        {
            Instance = this;
        }

        public static AutoSectionPlugin Instance { get; private set; }

        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            // เปิดไฟล์ระบบ RUI (Command Definitions) มารอไว้เลย
            try 
            {
                // The RUI file is looked up in the same folder as the plug-in assembly.
                string dllPath = typeof(AutoSectionPlugin).Assembly.Location;
                string runPath = Path.GetDirectoryName(dllPath);
                string ruiName = "AutoSection.rui";
                string ruiPath = Path.Combine(runPath, ruiName);

                if (File.Exists(ruiPath))
                {
                    RhinoApp.ToolbarFiles.Open(ruiPath);
                }
                else
                {
                    RhinoApp.WriteLine("AutoSection Debug: RUI file not found at " + ruiPath);
                }
                
                // Auto-show toolbar fallback using Idle event
                RhinoApp.Idle += OnRhinoIdle;
            }
            catch (Exception ex) 
            {
                RhinoApp.WriteLine("AutoSection Error: " + ex.Message);
            }

            return LoadReturnCode.Success;
        }

        /// <summary>
        /// Unsubscribing first makes this handler run only once, on the first idle after load, by
        /// which time the opened toolbar file is listed.
        /// </summary>
        private void OnRhinoIdle(object sender, EventArgs e)
        {
            RhinoApp.Idle -= OnRhinoIdle;
            try
            {
                foreach (var file in RhinoApp.ToolbarFiles)
                {
                    if (file.Name.Contains("AutoSection"))
                    {
                        for (int i = 0; i < file.GroupCount; i++)
                        {
                            var group = file.GetGroup(i);
                            if (group != null)
                            {
                                // Only hidden groups are changed; groups that are already visible
                                // are left alone.
                                if (!group.Visible) group.Visible = true;
                            }
                        }
                    }
                }
            }
            catch { }
        }
    }
}
