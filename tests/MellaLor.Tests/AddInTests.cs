/*
 * Tests the add-in's entry points against a Visio Application created for each test. They cover
 * finding a report definition by name in a document-level user cell, COM visibility of the ribbon
 * callbacks, the events of the docked panel wrapper, and settings changes on individual shapes.
 * The Host class answers GetService only for the Application type. The report test also assigns
 * that Application straight to the add-in.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using MellaLor.UI;
using MellaLor.ViewModel;
using Microsoft.Office.Interop.Visio;
using Microsoft.Office.Tools;
using Xunit;

namespace MellaLor.Tests
{
    public class AddInTests
    {
        /// <summary>
        /// Minimal service provider handed to ThisAddIn. Any service type other than Application
        /// gets null.
        /// </summary>
        private sealed class Host : IServiceProvider
        {
            /// <summary>
            /// Each Host starts its own Application, so no drawing or window is shared with another
            /// test.
            /// </summary>
            public Application Application = VisioDrawing.NewApplication();
            public object GetService(Type serviceType) => serviceType == typeof(Application) ? Application : null;
        }

        [Fact]
        public void ReportDefinitionIsFoundByName()
        {
            var host = new Host();
            var drawing = VisioDrawing.NewTemplateDrawing(host.Application);
            var sheet = drawing.DocumentSheet;
            sheet.AddNamedRow((short)VisSectionIndices.visSectionUser, "visPropRptSummary", 0);
            // The outer quotes make this a Visio string formula, and the doubled inner quotes
            // become single quotes in the result. The cell's value is therefore the XML text, and
            // only the Name element holds the report name.
            sheet.CellsU["User.visPropRptSummary"].FormulaU = "\"<VisioReport xmlns=\"\"urn:reports\"\"><Name>Peltelin BoM Summary</Name></VisioReport>\"";
            var addIn = new ThisAddIn(new Factory(), host) { Application = host.Application };

            Assert.True(addIn.ReportExists("Peltelin BoM Summary"));
            // A prefix of the stored name must not count, so the lookup has to match the whole
            // name.
            Assert.False(addIn.ReportExists("Peltelin BoM"));
        }

        [Fact]
        public void RibbonCallbacksAreVisibleToOffice()
        {
            // Office reads the class's own ComVisible first, then the assembly's.
            var visible = typeof(Ribbon).GetCustomAttribute<ComVisibleAttribute>() ?? typeof(Ribbon).Assembly.GetCustomAttribute<ComVisibleAttribute>();
            // The ?? lets the class attribute win over the assembly's, so an explicit false on
            // Ribbon fails even if the assembly is visible.
            Assert.True(visible.Value);
        }

        [Fact]
        public void PanelEndsWhenVisioClosesItsWindowAndFollowsItsChanges()
        {
            var app = VisioDrawing.NewApplication();
            VisioDrawing.NewTemplateDrawing(app);
            var panel = new AddonWindowWrapper();
            object ended = null;
            Window changed = null;
            // The handlers only capture what the wrapper raises, so the asserts below can compare
            // the sender and the window by reference.
            panel.Terminate += sender => ended = sender;
            panel.WindowChanged += window => changed = window;
            panel.ShowWindow(app.ActiveWindow, "Panel", "Panel", "Panel", 0, 0, 0, 630, 500);

            // Changing the dock state has to raise WindowChanged with the wrapper's own Visio
            // window.
            panel.WindowState = VisWindowStates.visWSDockedTop;
            Assert.Same(panel.VisioWindow, changed);
            // The window is closed from Visio's side, not through the wrapper. The wrapper must
            // still raise Terminate with itself as sender and leave no child window behind.
            panel.VisioWindow.Close();
            Assert.Same(panel, ended);
            Assert.Empty(app.ActiveWindow.Windows);
        }

        [Fact]
        public void SettingsMenusChangeOnlyShapesThatHaveTheCell()
        {
            var page = VisioDrawing.NewTemplateDrawing(VisioDrawing.NewApplication()).Pages[1];
            var labelled = page.DrawRectangle(0, 0, 1, 1);
            labelled.AddNamedRow((short)VisSectionIndices.visSectionUser, "ShowLabels", 0);
            labelled.CellsU["User.ShowLabels"].FormulaU = "TRUE";
            var plain = page.DrawRectangle(0, 0, 1, 1);

            // Both shapes get the same call. The labelled one has its TRUE turned to 0, and the
            // plain one must not gain the cell.
            new ShapeVm { Shape = labelled }.ChangeSettings(false, "ShowLabels", "This");
            new ShapeVm { Shape = plain }.ChangeSettings(false, "ShowLabels", "This");

            Assert.Equal(0, labelled.CellsU["User.ShowLabels"].ResultIU);
            // CellExistsU gives 0 for a missing cell, which proves ChangeSettings added no row.
            Assert.Equal(0, plain.CellExistsU["User.ShowLabels", 0]);
        }
    }
}
