/*
 * Shows an About dialog whose labels are filled once, in the constructor, from metadata on the
 * executing assembly read through reflection. Each Assembly property reads the first attribute of
 * its type and returns an empty string when it is missing. The title falls back to the assembly
 * file name when no title is set or the title is empty. The version shows the ClickOnce deployment
 * version when the application is network deployed, otherwise the assembly version.
 */
using System.Deployment.Application;
using System.Reflection;
using System.Windows;

namespace MellaLor.UI;

public partial class WindowAbout : Window
{
    public WindowAbout()
    {
        InitializeComponent();

        // A title attribute of "Tool" gives the window title "About Tool".
        Title = string.Format("About {0}", AssemblyTitle);
        labelProductName.Content = AssemblyProduct;
        labelVersion.Content = string.Format("Version {0}", AssemblyVersion);
        labelCopyright.Content = AssemblyCopyright;
        labelCompanyName.Content = AssemblyCompany;
        labelDescription.Content = AssemblyDescription;
    }

    private void ButtonClose_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    public string AssemblyTitle
    {
        get
        {
            // Inheritance is not searched, and only the first attribute found is used.
            object[] customAttributes = System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyTitleAttribute), false);
            if (customAttributes.Length != 0)
            {
                AssemblyTitleAttribute assemblyTitleAttribute = (AssemblyTitleAttribute)customAttributes[0];
                // An empty title is treated like a missing one and falls through to the file name.
                if (assemblyTitleAttribute.Title != "")
                {
                    return assemblyTitleAttribute.Title;
                }
            }
            return System.IO.Path.GetFileNameWithoutExtension(System.Reflection.Assembly.GetExecutingAssembly().CodeBase);
        }
    }

    public string AssemblyVersion
    {
        get
        {
            // A ClickOnce install reports its deployment version, which can differ from the
            // version stamped on the assembly.
            if (ApplicationDeployment.IsNetworkDeployed)
            {
                return ApplicationDeployment.CurrentDeployment.CurrentVersion.ToString();
            }
            return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }
    }

    public string AssemblyDescription
    {
        get
        {
            object[] customAttributes = System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false);
            // A missing attribute leaves the label blank instead of throwing.
            if (customAttributes.Length == 0)
            {
                return "";
            }
            return ((AssemblyDescriptionAttribute)customAttributes[0]).Description;
        }
    }

    public string AssemblyProduct
    {
        get
        {
            object[] customAttributes = System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyProductAttribute), false);
            if (customAttributes.Length == 0)
            {
                return "";
            }
            return ((AssemblyProductAttribute)customAttributes[0]).Product;
        }
    }

    public string AssemblyCopyright
    {
        get
        {
            object[] customAttributes = System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
            if (customAttributes.Length == 0)
            {
                return "";
            }
            return ((AssemblyCopyrightAttribute)customAttributes[0]).Copyright;
        }
    }

    public string AssemblyCompany
    {
        get
        {
            object[] customAttributes = System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCompanyAttribute), false);
            if (customAttributes.Length == 0)
            {
                return "";
            }
            return ((AssemblyCompanyAttribute)customAttributes[0]).Company;
        }
    }
}
