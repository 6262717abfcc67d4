/*
 * Builds a catalogue of Visio stencil masters and stores it as nicStencils.json.
 * CreateStencilObjects asks GetDockednicStencils for the docked stencils with the AVT name prefix.
 * For each one, GetMasters filters the masters, may stamp them, reads their shape data and calls
 * GetImageFromMaster and GetProductsFromMaster for icons and per-part-number products. GetMasters
 * appends its results to the stencil's Masters list, and that list is what ends up in the saved
 * JSON. GetnicStencils reads a file of that name back from a given folder.
 */
using Microsoft.Office.Interop.Visio;

using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;

using MellaLor.Logging;
using MellaLor.Model;

using Application = Microsoft.Office.Interop.Visio.Application;
using DataRecordset = Microsoft.Office.Interop.Visio.DataRecordset;
using Page = Microsoft.Office.Interop.Visio.Page;
using Window = Microsoft.Office.Interop.Visio.Window;

namespace MellaLor.Util
{
    public class DeveloperHelpers
    {
        /// <summary>
        /// Returns an empty list rather than null when nicStencils.json is absent, so callers can
        /// iterate without a check; otherwise the log records the file size before JsonHelpers
        /// parses it.
        /// </summary>
        public static List<nicStencil> GetnicStencils(string folder) 
        {
            var nicStencilFile = Path.Combine(folder, "nicStencils.json");

            Flogger.WriteDiagnostic(Flogger.GetFlogDetail($"DeveloperHelpers.GetnicStencils checking : {nicStencilFile}", null));

            if (!File.Exists(nicStencilFile))
            {
                Flogger.WriteDiagnostic(Flogger.GetFlogDetail($"DeveloperHelpers.GetnicStencils missing : {nicStencilFile}", null));
                return [];
            }

            FileInfo stencilFileInfo = new FileInfo(nicStencilFile);
            Flogger.WriteDiagnostic(Flogger.GetFlogDetail($"DeveloperHelpers.GetnicStencils loading : {nicStencilFile} [{ stencilFileInfo.Length }]", null));

            return JsonHelpers.LoadStencils(nicStencilFile);
        }
        public static bool CreateStencilObjects(Microsoft.Office.Interop.Visio.Document doc, bool include1D = true, bool include2D = true , bool createImages = false, string imageFolder = @"C:\Users\user\source\repos\MellaLor\Images\Products")
        {
            bool force = true;
            bool includeProducts = true;
            // get nicStencils
            List<nicMaster> nicMasters = [];
            // Stencils that are open but not docked, or docked without the AVT name prefix, are
            // left out of the catalogue.
            List<nicStencil> nicStencils = GetDockednicStencils(doc, "AVT");
            if (nicStencils.Count() > 0)
            {
                foreach (nicStencil stencil in nicStencils)
                {
                    // GetMasters also appends the masters to stencil.Masters.
                    List<nicMaster> masters = GetMasters(doc.Application.Documents[stencil.StencilName], stencil, include1D, include2D, createImages, imageFolder, force, includeProducts);
                    nicMasters.AddRange(masters);
                }
            }

            // Create Json file
            string jsonPath = Path.Combine(imageFolder,@"..\Visio");
            // The JSON lands in a Visio folder beside imageFolder: with imageFolder
            // X\Images\Products the path becomes X\Images\Products\..\Visio, which resolves to
            // X\Images\Visio. The masters are included because GetMasters appended them to each
            // stencil.
            JsonHelpers.SaveStencils(Path.Combine(jsonPath, "nicStencils.json"), nicStencils);

            Process.Start(jsonPath);

            return true;
        }
        /// <summary>
        /// Needs a drawing window that shows the application's active document, which is what gets
        /// matched rather than doc itself, so doc should be the active document. Each docked
        /// stencil path is paired with the open document of the same FullName; an empty prefix
        /// accepts every name.
        /// </summary>
        public static List<nicStencil> GetDockednicStencils(Microsoft.Office.Interop.Visio.Document doc, string prefix = "")
        {
            List<nicStencil> nicStencils = [];
            Window dockedStencilWindow = null;
            Array dockedStencils;

            // get docked stencil window
            foreach (Window win in doc.Application.Windows)
            {
                if (win.Type == (short)VisWinTypes.visDrawing && win.Document.Equals(doc.Application.ActiveDocument))
                {
                    dockedStencilWindow = win;
                    break;
                }
            }

            // get docked stencils
            dockedStencilWindow.DockedStencils(out dockedStencils);
            for (int i = dockedStencils.GetLowerBound(0); i <= dockedStencils.GetUpperBound(0); i++)
            {
                foreach (Microsoft.Office.Interop.Visio.Document d in doc.Application.Documents)
                {
                    // Only the open documents that are docked stencils are catalogued.
                    // Note that some stencils may be loaded in the document set (hidden) so we need to avoid false counting
                    if (dockedStencils.GetValue(i).ToString().Equals(d.FullName) && d.Name.StartsWith(prefix))
                    {
                        nicStencils.Add(new nicStencil()
                        {
                            StencilName = d.Name,
                            StencilPath = d.FullName,
                            StencilTitle = d.Title,
                            StencilSubject = d.Subject,
                            StencilCategories = d.Category,
                            StencilDescription = d.Description,
                        });
                    }
                }
            }

            return nicStencils;
        }
        /// <summary>
        /// Derives outputFolder by stripping the extension from the stencil file name, e.g. AVT
        /// Cameras.vssx gives imageFolder\AVT Cameras. That folder is created only when image
        /// export is requested and imageFolder already exists.
        /// </summary>
        public static List<nicMaster> GetMasters(Microsoft.Office.Interop.Visio.Document doc, nicStencil stencil, bool include1D, bool include2D, bool createImages, string imageFolder, bool forceMatch, bool includeProducts)
        {
            FileInfo fi = new FileInfo(doc.FullName);
            string outputFolder = Path.Combine(imageFolder, fi.Name.Replace(fi.Extension, ""));

            if (createImages && imageFolder.Length > 0 && Directory.Exists(imageFolder))
            {
                if (!Directory.Exists(outputFolder))
                    Directory.CreateDirectory(outputFolder);
            }

            List<nicMaster> masters = [];
            try
            {
                if (forceMatch)
                {
                    if(doc.ReadOnly.Equals(0))
                    {
                        foreach (Microsoft.Office.Interop.Visio.Master master in doc.Masters)
                        {
                            if (master.MatchByName == 0)
                            {
                                master.MatchByName = (short)VisMatchByFlags.visMatchName;
                            }
                            master.PageSheet.CellsU["Copyright"].FormulaU = "=\"Peltelin © 2026\"";
                        }
                    }
                }
                // Keeps real masters with exactly one top-level shape, then filters on that shape.
                // Both flags keep all of them, include1D alone keeps 1-D shapes, and include1D
                // false keeps only 2-D shapes whatever include2D is. Absent cells become empty
                // strings. IconName may export the image, while Icon calls GetImageFromMaster
                // again with export off only to rebuild the file name and load that file.
                masters = [.. (include1D
                        ? (include2D
                            ? doc.Masters.Cast<Microsoft.Office.Interop.Visio.Master>().Where(m => { return (m.Type == (short)VisMasterTypes.visTypeMaster && m.Shapes.Count.Equals(1)); })
                            : doc.Masters.Cast<Microsoft.Office.Interop.Visio.Master>().Where(m => { return (m.Type == (short)VisMasterTypes.visTypeMaster && m.Shapes.Count.Equals(1)) ? m.Shapes[1].OneD != 0 : false; })
                        ) : doc.Masters.Cast<Microsoft.Office.Interop.Visio.Master>().Where(m => { return (m.Type == (short)VisMasterTypes.visTypeMaster && m.Shapes.Count.Equals(1)) ? m.Shapes[1].OneD == 0 : false; })
                    )
                    .Select(m => new nicMaster()
                    {
                        IndexInStencil = m.IndexInStencil,
                        OneD = m.OneD != 0,
                        ID = m.ID,
                        Name = m.Name,
                        Copyright = m.PageSheet.CellExists["Copyright", (short)VisExistsFlags.visExistsAnywhere] == 0 ? "" : m.PageSheet["Copyright"].get_ResultStr(""),
                        Keywords = m.PageSheet.CellExists["ShapeKeywords", (short)VisExistsFlags.visExistsAnywhere] == 0 ? "" : m.PageSheet["ShapeKeywords"].get_ResultStr(""),
                        Manufacturer = m.Shapes[1].CellExists["Prop.Manufacturer", (short)VisExistsFlags.visExistsAnywhere] == 0 ? "" : m.Shapes[1]["Prop.Manufacturer"].get_ResultStr(""),
                        ProductLine = m.Shapes[1].CellExists["Prop.ProductLine", (short)VisExistsFlags.visExistsAnywhere] == 0 ? "" : m.Shapes[1]["Prop.ProductLine"].get_ResultStr(""),
                        Range = m.Shapes[1].CellExists["Prop.Range", (short)VisExistsFlags.visExistsAnywhere] == 0 ? "" : m.Shapes[1]["Prop.Range"].get_ResultStr(""),
                        ProductsThatAdd = m.Shapes[1].CellExists["User.ProductsThatAdd", (short)VisExistsFlags.visExistsAnywhere] == 0 ? "" : m.Shapes[1]["User.ProductsThatAdd"].get_ResultStr(""),
                        Url = m.Shapes[1].CellExists["Hyperlink.Web", (short)VisExistsFlags.visExistsAnywhere] == 0 ? "" : m.Shapes[1]["Hyperlink.Web.Address"].get_ResultStr(""),
                        IconName = GetImageFromMaster(m, outputFolder, createImages),
                        Icon = ImageHelper.GetImage(Path.Combine(outputFolder, GetImageFromMaster(m, outputFolder, false))),
                        Products = includeProducts ? GetProductsFromMaster(m,createImages,outputFolder) : [],
                    })
                ];
            }
            catch (Exception ex)
            {
                // A COM failure means the assignment never completes, so masters stays the empty
                // list and the stencil gets no masters.
                Console.WriteLine(ex.Message);
            }

            // Because the masters are appended, a second call for the same stencil object
            // duplicates its masters.
            stencil.Masters.AddRange(masters);
            return masters;
        }
        /// <summary>
        /// The file name is the master name with colon, slash and backslash replaced by
        /// underscores, plus .png; e.g. Cam/PTZ: 4K gives Cam_PTZ_ 4K.png. The name is returned
        /// even when the folder is missing or the export fails, so it may point at a file that does
        /// not exist.
        /// </summary>
        public static string GetImageFromMaster(Microsoft.Office.Interop.Visio.Master mst, string folder, bool createImages)
        {
            string imagePath = "";

            string name = mst.Name.Replace(":", "_").Replace("/", "_").Replace(@"\", "_")+ ".png";
            try
            {
                if (folder.Length > 0 && Directory.Exists(folder))
                {
                    imagePath = Path.Combine(folder, name);

                    if (createImages)
                    {
                        ImageHelper.GetSetImageBytes(mst.Shapes[1], true, imagePath);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            return name;
        }

        /// <summary>
        /// Builds one product per entry in the semicolon-separated Prop.PartNumber.Format list and
        /// pairs descriptions by position, using an empty description when that list is shorter. A
        /// master without Prop.PartNumber yields an empty list, while an empty format string splits
        /// into one empty entry and so gives one product.
        /// </summary>
        public static List<nicProduct> GetProductsFromMaster(Microsoft.Office.Interop.Visio.Master mst, bool createImages, string folder)
        {
            List<nicProduct> products = [];
            int? undoScopeId = null;
            // get the icon as png and screen shot the master shape
            try
            {
                Microsoft.Office.Interop.Visio.Shape shp = mst.Shapes[1];
                if (shp.CellExistsU["Prop.PartNumber", (short)VisExistsFlags.visExistsAnywhere] == 0)
                    return products;
                string[] partNumbers = shp.CellsU["Prop.PartNumber.Format"].get_ResultStrU("").Split(';');
                string[] prodDescriptions = shp.CellsU["Prop.ProductDescription.Format"].get_ResultStrU("").Split(';');
                // The undo scope opens only after the early return, so undoScopeId stays null on
                // that path and the finally block ends nothing; the scope groups the part-number
                // formula changes made during export.
                undoScopeId = mst.Document.BeginUndoScope("Master Image");
                for (int i = 0; i < partNumbers.Count(); i++)
                {
                    // With createImages the ProductNumber is the cell text as it stands; otherwise
                    // it is the part before the first dot plus the index, e.g. 1234.7 at index 2
                    // gives 1234.2.
                    nicProduct product = new()
                    {
                        Index=i,
                        PartNumber = partNumbers.GetValue(i).ToString(),
                        ProductNumber = createImages ? shp.CellsU["Prop.ProductNumber"].get_ResultStrU("") : string.Format("{0}.{1}", shp.CellsU["Prop.ProductNumber"].get_ResultStrU("").Split('.').GetValue(0).ToString(), i),
                        Description = i < prodDescriptions.Length ? prodDescriptions[i] : "",
                    };
                    // Product images use the master's cleaned name plus a two-digit index, e.g.
                    // Cam_00.png, Cam_01.png.
                    string imageName = mst.Name.Replace(":", "_").Replace("/", "_").Replace(@"\", "_")+"_"+i.ToString("00") + ".png";
                    product.ImageName = imageName;
                    // Without an existing folder the product keeps its image name but gets no
                    // image.
                    if(folder.Length>0 && Directory.Exists(folder))
                    {
                        string imageFile = Path.Combine(folder, imageName);
                        product.ImageName= imageName;
                        if (createImages)
                        {
                            // set index in object
                            mst.Shapes[1].CellsU["Prop.PartNumber"].FormulaU = string.Format(@"=INDEX({0},Prop.PartNumber.Format)", i);
                            // getImage
                            product.Image = ImageHelper.GetSetImageBytes(mst.Shapes[1], true, imageFile);
                        }
                        else
                        {
                            // get image from file
                            product.Image = ImageHelper.GetImage(imageFile);
                        }
                    }
                    products.Add(product);
                }
            }
            catch (Exception ex)
            {
                // An exception stops the loop, and the products added before it are still
                // returned.
                Console.WriteLine(ex.Message);
            }
            finally
            {
                // The undo scope is closed even when a product fails.
                if (undoScopeId.HasValue) mst.Document.EndUndoScope(undoScopeId.Value, true);
            }

            return products;
        }
    }
}
