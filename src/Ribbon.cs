using Microsoft.Office.Core;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace MellaLor
{
    /// <summary>
    /// The add-in's ribbon tab (Ribbon.xml); each button calls the matching ThisAddIn.OnAction method.
    /// Office finds the callbacks by name through COM, so the class is visible to COM.
    /// </summary>
    [ComVisible(true)]
    public class Ribbon : IRibbonExtensibility
    {
        private readonly ThisAddIn _addIn;
        private IRibbonUI _ribbon;

        public Ribbon(ThisAddIn addIn)
        {
            _addIn = addIn;
        }

        public string GetCustomUI(string ribbonID)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("MellaLor.Ribbon.xml"))
            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        public void Ribbon_Load(IRibbonUI ribbonUI)
        {
            _ribbon = ribbonUI;
        }

        public void OnActionToggleAppWindow(IRibbonControl control) => _addIn.OnActionToggleAppWindow();

        public void OnActionRunReport1(IRibbonControl control) => _addIn.OnActionRunReport1();

        public void OnActionRunReport2(IRibbonControl control) => _addIn.OnActionRunReport2();

        public void OnActionOpenHelp(IRibbonControl control) => _addIn.OnActionOpenHelp();

        public void OnActionOpenAbout(IRibbonControl control) => _addIn.OnActionOpenAbout();
    }
}
