/*
 * Tests VisioHelpers and DeveloperHelpers on drawings built by VisioDrawing. They cover which
 * documents are tracked, loading the catalogue from disk or from docked stencils, and reading
 * master data and icons into the model. They also cover placing an image under a comma-decimal
 * culture and zooming to a shape. The assembly attribute turns off parallel runs for every test
 * class, so tests that change shared state never overlap. That state includes the thread culture,
 * user settings, registry keys and the error log.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using MellaLor.Model;
using MellaLor.Util;
using Microsoft.Office.Interop.Visio;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MellaLor.Tests
{
    public class DrawingHelperTests
    {
        [Fact]
        public void OnlyATemplateDrawingIsTracked()
        {
            var app = VisioDrawing.NewApplication();

            // A tracked drawing needs both the User.AVT cell and the border master. Dropping
            // either one, or opening a docked stencil, gives false.
            Assert.True(VisioHelpers.IsValidDoc(VisioDrawing.NewTemplateDrawing(app)));
            Assert.False(VisioHelpers.IsValidDoc(VisioDrawing.NewTemplateDrawing(app, withBorder: false)));
            Assert.False(VisioHelpers.IsValidDoc(VisioDrawing.NewTemplateDrawing(app, withAvtCell: false)));
            Assert.False(VisioHelpers.IsValidDoc(app.Documents.OpenEx("AVT Chassis.vssx", (short)VisOpenSaveArgs.visOpenDocked)));
        }

        [Fact]
        public void StartLoadsTheCatalogueFromTheProductsFolder()
        {
            var stencils = DeveloperHelpers.GetnicStencils(Common.GetProductsFolder());
            // Equal compares sequences, so the stencils must also come back in this order.
            Assert.Equal(new[] { "AVT Chassis.vssx", "AVT SnapIns.vssx" }, stencils.Select(s => s.StencilName));

            string empty = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(empty);
            Assert.Empty(DeveloperHelpers.GetnicStencils(empty));
        }

        [Fact]
        public void CatalogueExportReadsTheDockedStencilsMasters()
        {
            var app = VisioDrawing.NewApplication();
            var drawing = VisioDrawing.NewTemplateDrawing(app);
            VisioDrawing.DockStencils(app);
            string images = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // Images sit in a subfolder named after the stencil without its extension, with the
            // master's name as the file name plus numbered variants. Icon is expected to hold the
            // main file's bytes.
            Directory.CreateDirectory(Path.Combine(images, "AVT Chassis"));
            foreach (var image in new[] { "Modular Patch Panel.png", "Modular Patch Panel_00.png", "Modular Patch Panel_01.png" })
                File.WriteAllBytes(Path.Combine(images, "AVT Chassis", image), new byte[] { 1, 2 });

            Assert.Equal(new[] { "AVT Chassis.vssx", "AVT SnapIns.vssx" }, VisioHelpers.GetDockedStencils(drawing).Select(d => d.Name));
            var stencils = DeveloperHelpers.GetDockednicStencils(drawing, "AVT");
            Assert.Equal(new[] { "AVT Chassis.vssx", "AVT SnapIns.vssx" }, stencils.Select(s => s.StencilName));

            // The chassis stencil holds a single master, so Single also checks that nothing extra
            // is read.
            var chassis = DeveloperHelpers.GetMasters(app.Documents["AVT Chassis.vssx"], stencils[0], true, true, false, images, false, true).Single();
            Assert.Equal("Modular Patch Panel", chassis.Name);
            Assert.Equal("Patch Panels", chassis.ProductLine);
            Assert.Equal("Peltelin", chassis.Manufacturer);
            // The value comes from the User.ProductsThatAdd cell that DockStencils writes on the
            // master's shape.
            Assert.Equal("SIC;SIA", chassis.ProductsThatAdd);
            Assert.Equal(new byte[] { 1, 2 }, chassis.Icon);
            // Part numbers are split from the semicolon list in Prop.PartNumber.Format. Each
            // product number is expected to end in the product's position, so PEL-MPP.0 is
            // followed by PEL-MPP.1.
            Assert.Equal(new[] { "MPP.12", "MPP.24" }, chassis.Products.Select(p => p.PartNumber));
            Assert.Equal(new[] { "PEL-MPP.0", "PEL-MPP.1" }, chassis.Products.Select(p => p.ProductNumber));
            // The description is taken from the same position in Prop.ProductDescription.Format,
            // so index 1 pairs with MPP.24.
            Assert.Equal("Modular patch panel 24 port", chassis.Products[1].Description);

            // The snap-in stencil has no image in the folder, so none of its masters is read.
            Assert.Empty(DeveloperHelpers.GetMasters(app.Documents["AVT SnapIns.vssx"], stencils[1], true, true, false, images, false, true));
        }

        [Fact]
        public void ImageNamedWithoutExtensionIsFoundAndSizedInADecimalCommaCulture()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, "logo.png"), new byte[] { 1 });
            var image = VisioDrawing.NewTemplateDrawing(VisioDrawing.NewApplication()).Pages[1].DrawRectangle(0, 0, 1.5, 1);
            // Values are written as quoted string formulas. ImageName has no extension, so
            // LoadImage has to find logo.png on its own.
            foreach (var (name, value) in new[] { ("ImagePath", folder), ("ImageName", "logo"), ("ImageAnchor", "1"), ("ImageResize", "1"), ("ImageLock", "0") })
                VisioDrawing.SetProp(image, name, $"\"{value}\"");
            var culture = Thread.CurrentThread.CurrentCulture;
            // de-DE uses a comma as the decimal separator, so a number formatted with the current
            // culture would read 1,5 instead of 1.5.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                VisioHelpers.LoadImage(image, false);
            }
            finally
            {
                // The culture is restored in finally, so a throwing LoadImage can't leak de-DE
                // into later tests.
                Thread.CurrentThread.CurrentCulture = culture;
            }
            // The picture's letterbox formulas are written once the .png is placed.
            Assert.StartsWith("IF((Width/Height)>=", image.CellsSRC[1, 9, 2].FormulaU);
            // The 1.5 width must survive the resize. A culture-formatted value would not be read
            // back as 1.5.
            Assert.Equal(1.5, image.CellsU["Width"].ResultIU);
        }

        [Fact]
        public void ZoomTurnsToTheShapesPageAndFramesItThreeTimesOver()
        {
            var app = VisioDrawing.NewApplication();
            var drawing = VisioDrawing.NewTemplateDrawing(app);
            var second = drawing.Pages.Add();
            var shape = second.DrawRectangle(1, 2, 3, 3);

            // The rectangle from (1,2) to (3,3) is 2 wide and 1 high with its centre at (2,2.5).
            // Tripled, that is 6 by 3, so the view's left edge is 2-3=-1 and its top is 2.5+1.5=4.
            VisioHelpers.ZoomToShapeByID(second, shape.ID);

            // The shape is on the second page, so the zoom must first switch the active window
            // away from page 1.
            Assert.Same(second, app.ActiveWindow.Page);
            Assert.Equal((-1d, 4d, 6d, 3d), app.ActiveWindow.ViewRect);
        }
    }
}
