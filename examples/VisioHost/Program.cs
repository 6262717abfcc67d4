/*
 * Runs the add-in once, from start to finish, against the Visio object model and prints one line
 * per step. BuildDrawing prepares a drawing with document cells, a border master, two docked
 * stencils and a snap-in glued to a patch panel. ThisAddIn is then started through AddInRuntime,
 * with a service provider that hands out the Application. The drawing is reopened, four ribbon
 * handlers are called directly, and the drawing is closed before the add-in stops. Any exception
 * ends the run with exit code 1.
 */
using System;
using MellaLor;
using Microsoft.Office.Interop.Visio;
using Microsoft.Office.Tools;

namespace VisioHost
{
    /// <summary>
    /// Plays the host's part for the add-in: Visio (the stand-in in stubs/) with a template drawing,
    /// and the VSTO runtime that loads ThisAddIn. The add-in needs WPF from its first step, so this
    /// runs on Windows; under Mono it stops at the first WPF type.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Gives the add-in the Visio Application when asked for that exact type, and null for
        /// every other service type.
        /// </summary>
        private sealed class HostServices : IServiceProvider
        {
            private readonly Application _application;
            public HostServices(Application application) { _application = application; }
            public object GetService(Type serviceType) => serviceType == typeof(Application) ? _application : null;
        }

        [STAThread]
        private static int Main()
        {
            try
            {
                var visio = new Application();
                var drawing = BuildDrawing(visio);
                // Pages is 1-based. The count is 2 for this drawing, the panel and the snap-in,
                // because the border rectangle is drawn on a master rather than on the page.
                Console.WriteLine($"Visio: drawing {drawing.Name} with {drawing.Pages[1].Shapes.Count} shapes, stencils docked: {string.Join(", ", Docked(visio))}");

                var addIn = new ThisAddIn(new Factory(), new HostServices(visio));
                AddInRuntime.Start(addIn);
                Console.WriteLine($"Add-in started: {addIn.AppVm.Stencils.Count} stencils in the catalogue, {visio.EventList.Count} events advised");

                var ribbon = (Ribbon)AddInRuntime.GetRibbon(addIn);
                Console.WriteLine($"Ribbon: {ribbon.GetCustomUI("Microsoft.Visio.Drawing").Length} characters of ribbon XML");

                // Reopening the built drawing by its full name, with no flags, raises
                // DocumentOpened now that the add-in's sinks are advised.
                visio.Documents.OpenEx(drawing.FullName, 0);
                Console.WriteLine($"Drawing opened: {addIn.AppVm.DocumentVms.Count} drawing(s) tracked");

                // A null control takes the place of the ribbon control that Office would pass when
                // the button is pressed.
                ribbon.OnActionToggleAppWindow(null);
                Console.WriteLine("Panel button: panel shown");
                ribbon.OnActionRunReport1(null);
                foreach (Addon addon in visio.Addons) Console.WriteLine($"BoM Summary button: {addon.NameU} ran {string.Join(" ", addon.Runs)}");
                ribbon.OnActionRunReport2(null);
                Console.WriteLine("BoM button: its definition is missing from the drawing");
                ribbon.OnActionOpenAbout(null);
                Console.WriteLine("About button: closed");

                drawing.Close();
                Console.WriteLine($"Drawing closed: {addIn.AppVm.DocumentVms.Count} drawing(s) tracked");
                AddInRuntime.Stop(addIn);
                Console.WriteLine("Add-in shut down");
                return 0;
            }
            catch (Exception ex)
            {
                // GetBaseException unwraps nested inner exceptions, so the printed message is the
                // innermost one.
                Console.WriteLine($"Stopped: {ex.GetBaseException().Message}");
                return 1;
            }
        }

        private static string[] Docked(Application visio)
        {
            visio.ActiveWindow.DockedStencils(out Array names);
            return (string[])names;
        }

        /// <summary>
        /// A drawing from the template: User.AVT, the border master, the catalogue's stencils docked,
        /// the BoM Summary report definition, and a patch panel with one snap-in glued to it.
        /// </summary>
        private static Document BuildDrawing(Application visio)
        {
            // This must come first: Add makes this drawing's window active, and the stencils
            // opened below dock in the active window.
            var drawing = visio.Documents.Add("Network.vsdx");
            AddUserCell(drawing.DocumentSheet, "AVT", "\"Peltelin\"");
            AddUserCell(drawing.DocumentSheet, "visPropRptSummary", "\"<VisioReport><Name>Peltelin BoM Summary</Name></VisioReport>\"");
            var border = drawing.Masters.Add();
            border.Name = border.NameU = "Peltelin Border";
            border.DrawRectangle(0, 0, 11, 8.5);

            var chassis = AddMaster(visio.Documents.OpenEx("AVT Chassis.vssx", (short)VisOpenSaveArgs.visOpenDocked), "Modular Patch Panel", 6, "Patch Panels", "MPP.12;MPP.24");
            AddUserCell(chassis.Shapes[1], "ProductsThatAdd", "\"SIC;SIA\"");
            // Adds eight named rows, SlotLeft1A to SlotLeft8A, in the connection-point section,
            // which CellsSRC addresses as 7. X is 0.5 + 0.7 × slot, running from 0.5 to 5.4 inside
            // the 6-wide panel, and Y 0.5 is the panel's top edge.
            for (short slot = 0; slot < 8; slot++)
            {
                chassis.Shapes[1].AddNamedRow((short)VisSectionIndices.visSectionConnectionPts, $"SlotLeft{slot + 1}A", 0);
                chassis.Shapes[1].CellsSRC[7, slot, 0].ResultIU = 0.5 + 0.7 * slot;
                chassis.Shapes[1].CellsSRC[7, slot, 1].ResultIU = 0.5;
            }
            var snapIn = AddMaster(visio.Documents.OpenEx("AVT SnapIns.vssx", (short)VisOpenSaveArgs.visOpenDocked), "Snap-In Connector", 0.5, "Snap-Ins", "SIC.C6;SIC.C6A");
            snapIn.Shapes[1].AddRow((short)VisSectionIndices.visSectionConnectionPts, 0, 0);
            snapIn.Shapes[1].CellsSRC[7, 0, 0].ResultIU = 0.25;
            snapIn.Shapes[1].CellsSRC[7, 0, 1].ResultIU = 0.25;

            var page = drawing.Pages[1];
            // The panel is 6 by 0.5 with its pin (4, 4) at its centre, so SlotLeft1A at local
            // (0.5, 0.5) lies at page (1.5, 4.25).
            var panel = page.Drop(chassis, 4, 4);
            // Gluing moves the snap-in so that its only point, local (0.25, 0.25), meets (1.5,
            // 4.25); its pin therefore becomes (1.5, 4.25).
            page.Drop(snapIn, 0, 0).CellsSRC[7, 0, 0].GlueTo(panel.CellsSRC[7, 0, 0]);
            return drawing;
        }

        /// <summary>
        /// PartNumber reads entry 0 of the semicolon list in its Format cell, so the chassis gives
        /// MPP.12 and the snap-in gives SIC.C6.
        /// </summary>
        private static Master AddMaster(Document stencil, string name, double width, string productLine, string partNumbers)
        {
            var master = stencil.Masters.Add();
            master.Name = master.NameU = name;
            var shape = master.DrawRectangle(0, 0, width, 0.5);
            foreach (var prop in new[] { ("ProductLine", $"\"{productLine}\""), ("PartNumber", "INDEX(0,Prop.PartNumber.Format)") })
            {
                shape.AddNamedRow((short)VisSectionIndices.visSectionProp, prop.Item1, 0);
                shape.CellsU[$"Prop.{prop.Item1}"].FormulaU = prop.Item2;
            }
            // This is set after the loop because the PartNumber row must exist before its Format
            // cell can be addressed; otherwise CellsU throws.
            shape.CellsU["Prop.PartNumber.Format"].FormulaU = $"\"{partNumbers}\"";
            return master;
        }

        private static void AddUserCell(Shape sheet, string name, string formula)
        {
            sheet.AddNamedRow((short)VisSectionIndices.visSectionUser, name, 0);
            sheet.CellsU[$"User.{name}"].FormulaU = formula;
        }
    }
}
