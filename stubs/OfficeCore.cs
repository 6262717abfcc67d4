// Stand-in for Office core's ribbon interfaces (Microsoft.Office.Core): the host asks the add-in's
// IRibbonExtensibility for its ribbon XML and calls back with IRibbonUI and IRibbonControl.
// Not a rebuild of the Office type library.
namespace Microsoft.Office.Core
{
    public interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }

    public interface IRibbonUI { }

    public interface IRibbonControl { }
}
