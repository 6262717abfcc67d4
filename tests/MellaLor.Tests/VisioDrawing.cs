/*
 * Builds the fixtures the other test classes share. NewTemplateDrawing makes a document that
 * IsValidDoc accepts, and its flags can drop either required mark. DockStencils opens the two
 * catalogue stencils docked and gives each one master whose shape data mirrors the shipped
 * catalogue. Catalogue and Product load the shipped JSON and set the back-references the model
 * needs.
 */
using System.Collections.Generic;
using System.Linq;
using MellaLor.Model;
using MellaLor.Util;
using Microsoft.Office.Interop.Visio;

namespace MellaLor.Tests
{
    /// <summary>
    /// Builds drawings in the Visio stand-in: a template drawing (User.AVT and the border master)
    /// with the catalogue's two stencils docked, a chassis of eight slots and a snap-in master.
    /// </summary>
    internal static class VisioDrawing
    {
        /// <summary>
        /// Also the number of entries PartNumbersBySlot returns.
        /// </summary>
        public const int Slots = 8;

        public static Application NewApplication() => new Application();

        public static Document NewTemplateDrawing(Application app, bool withBorder = true, bool withAvtCell = true)
        {
            var drawing = app.Documents.Add("");
            if (withAvtCell)
            {
                // User.AVT and the border master are the two marks IsValidDoc checks; withAvtCell
                // and withBorder let a test leave one out.
                drawing.DocumentSheet.AddNamedRow((short)VisSectionIndices.visSectionUser, "AVT", 0);
                drawing.DocumentSheet.CellsU["User.AVT"].FormulaU = "\"Peltelin\"";
            }
            if (withBorder) drawing.Masters.Add().Name = "Peltelin Border";
            return drawing;
        }

        public static (Master Chassis, Master SnapIn) DockStencils(Application app)
        {
            var chassisStencil = app.Documents.OpenEx("AVT Chassis.vssx", (short)VisOpenSaveArgs.visOpenDocked);
            var chassis = AddMaster(chassisStencil, "Modular Patch Panel", 6, 1, "Patch Panels", "MPP.12;MPP.24", "Modular patch panel 12 port;Modular patch panel 24 port", "PEL-MPP.0");
            chassis.Shapes[1].AddNamedRow((short)VisSectionIndices.visSectionUser, "ProductsThatAdd", 0);
            chassis.Shapes[1].CellsU["User.ProductsThatAdd"].FormulaU = "\"SIC;SIA\"";
            // Slot i gets a connection row named SlotLeft{i+1}A at local x 0.5 + 0.7*i, y 0.5. For
            // example, i = 7 gives 5.4, inside the 6-wide chassis.
            for (int i = 0; i < Slots; i++)
            {
                var row = chassis.Shapes[1].AddNamedRow((short)VisSectionIndices.visSectionConnectionPts, $"SlotLeft{i + 1}A", 0);
                // Columns 0 and 1 of the row just added are its X and Y.
                chassis.Shapes[1].CellsSRC[7, row, 0].ResultIU = 0.5 + 0.7 * i;
                chassis.Shapes[1].CellsSRC[7, row, 1].ResultIU = 0.5;
            }

            var snapInStencil = app.Documents.OpenEx("AVT SnapIns.vssx", (short)VisOpenSaveArgs.visOpenDocked);
            var snapIn = AddMaster(snapInStencil, "Snap-In Connector", 0.5, 0.5, "Snap-Ins", "SIC.C6;SIC.C6A", "Cat6 snap-in connector;Cat6A snap-in connector", "PEL-SIC.0");
            // The snap-in's single unnamed point sits at (0.25,0.25), the centre of its 0.5
            // square; this is the point tests glue to a slot.
            snapIn.Shapes[1].AddRow((short)VisSectionIndices.visSectionConnectionPts, 0, 0);
            snapIn.Shapes[1].CellsSRC[7, 0, 0].ResultIU = 0.25;
            snapIn.Shapes[1].CellsSRC[7, 0, 1].ResultIU = 0.25;
            return (chassis, snapIn);
        }

        private static Master AddMaster(Document stencil, string name, double width, double height, string productLine, string partNumbers, string descriptions, string productNumber)
        {
            var master = stencil.Masters.Add();
            // Both names are set, so lookups by local or universal name find the master.
            master.Name = master.NameU = name;
            var shape = master.DrawRectangle(0, 0, width, height);
            SetProp(shape, "ProductLine", $"\"{productLine}\"");
            SetProp(shape, "Manufacturer", "\"Peltelin\"");
            // The part number is item 0 of the semicolon list in its Format cell. A dropped shape
            // shows the first entry until SetPartNumber changes it.
            SetProp(shape, "PartNumber", "INDEX(0,Prop.PartNumber.Format)");
            shape.CellsU["Prop.PartNumber.Format"].FormulaU = $"\"{partNumbers}\"";
            // Descriptions sit in a parallel list in Format, one per part number in the same
            // order.
            SetProp(shape, "ProductDescription", "\"\"");
            shape.CellsU["Prop.ProductDescription.Format"].FormulaU = $"\"{descriptions}\"";
            SetProp(shape, "ProductNumber", $"\"{productNumber}\"");
            return master;
        }

        /// <summary>
        /// The caller passes a formula, not a value, so a string value must arrive already wrapped
        /// in quotes.
        /// </summary>
        public static void SetProp(Shape shape, string name, string formula)
        {
            shape.AddNamedRow((short)VisSectionIndices.visSectionProp, name, 0);
            shape.CellsU[$"Prop.{name}"].FormulaU = formula;
        }

        /// <summary>The shipped catalogue with its back-references set, as the start does.</summary>
        public static List<nicStencil> Catalogue()
        {
            // The file is read from the products folder on every call.
            var stencils = DeveloperHelpers.GetnicStencils(Common.GetProductsFolder());
            foreach (var stencil in stencils)
                foreach (var master in stencil.Masters)
                {
                    // The loader leaves these references unset, and PortCount depends on
                    // product.Master.
                    master.Stencil = stencil;
                    foreach (var product in master.Products) product.Master = master;
                }
            return stencils;
        }

        /// <summary>
        /// Single throws if no product, or more than one, has the part number. Each call reloads
        /// the catalogue, so products from separate calls are distinct objects.
        /// </summary>
        public static nicProduct Product(string partNumber) =>
            Catalogue().SelectMany(s => s.Masters).SelectMany(m => m.Products).Single(p => p.PartNumber == partNumber);
    }
}
