/*
 * Checks the product catalogue and its helpers. It loads the shipped JSON from the products folder
 * and derives a product's port count from its master. It also covers escaping text into a Visio
 * formula string and storing the products-folder setting. The folder test changes user settings
 * and resets them in finally, so later tests see the default folder again.
 */
using System.IO;
using System.Linq;
using MellaLor.Model;
using MellaLor.Util;
using Xunit;

namespace MellaLor.Tests
{
    public class CatalogueTests
    {
        [Fact]
        public void ShippedCatalogueLoadsWithMastersAndProducts()
        {
            var stencils = JsonHelpers.LoadStencils(Path.Combine(Common.GetProductsFolder(), "nicStencils.json"));

            Assert.Equal(2, stencils.Count);
            // Single requires exactly one master with ProductsThatAdd in the shipped file; more or
            // fewer fail here.
            var chassis = stencils.SelectMany(s => s.Masters).Single(m => !string.IsNullOrEmpty(m.ProductsThatAdd));
            var product = chassis.Products.Single(p => p.PartNumber == "MPP.24");
            // PortCount stays 0 until the product's Master reference is set. The loader leaves it
            // unset, and VisioDrawing.Catalogue sets it afterwards.
            Assert.Equal(0, product.PortCount);
            product.Master = chassis;
            Assert.Equal(24, product.PortCount);
        }

        [Fact]
        public void SnapInMasterGivesNoPortCount()
        {
            // An empty ProductsThatAdd yields 0 even when the master is passed in the constructor.
            var master = new nicMaster { ProductsThatAdd = "" };
            var product = new nicProduct(master) { Description = "Cat6 snap-in connector" };
            Assert.Equal(0, product.PortCount);
        }

        [Fact]
        public void MissingOrMalformedFileGivesEmptyList()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "nicStencils.json");

            // The folder is new, so the file doesn't exist yet. Both the missing file and the
            // malformed JSON written next must give an empty list rather than an exception.
            Assert.Empty(JsonHelpers.LoadStencils(path));
            File.WriteAllText(path, "[{ not json");
            Assert.Empty(JsonHelpers.LoadStencils(path));
        }

        [Fact]
        public void FormulaStringDoublesQuotes()
        {
            // Example: He said "hi" becomes "He said ""hi""". The text is wrapped in quotes and
            // each inner quote is doubled.
            Assert.Equal("\"He said \"\"hi\"\"\"", StringToFormulaString.StringToFormulaForString("He said \"hi\""));
        }

        [Fact]
        public void ProductsFolderCanBeSetAndIsThenFound()
        {
            string original = Common.GetProductsFolder();
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // A folder that doesn't exist is refused with false. Once it is created, the same path
            // is accepted and read back.
            Assert.False(Common.SetProductsFolder(folder));
            Directory.CreateDirectory(folder);
            try
            {
                Assert.True(Common.SetProductsFolder(folder));
                Assert.Equal(folder, Common.GetProductsFolder());
            }
            finally
            {
                // Reset restores the default settings, so the next assert expects the folder found
                // before the change.
                Properties.Settings.Default.Reset();
            }
            Assert.Equal(original, Common.GetProductsFolder());
        }
    }
}
