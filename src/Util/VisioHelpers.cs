/*
 * Wraps Visio automation calls for the add-in. The main jobs are loading and anchoring images
 * inside group shapes, walking glue, connection and group hierarchies, finding or copying masters,
 * editing ShapeSheet User, Prop and Controls rows, storing solution XML, and selecting or zooming
 * to shapes. Most methods pass their COM work to VisioThreadInvoker.Invoke as a lambda and read
 * the result from a captured local after Invoke returns, so their results depend on Invoke
 * finishing the delegate before it returns. LoadImage drives the image path: it reads the Prop
 * rows named by the DATA_ constants, calls ChangeImage, then AnchorTheImage, SizeTheImage and
 * LockTheImage in that order. The only shared mutable state is the IsValidDoc cache, which
 * ClearStaticCaches empties.
 */
using MellaLor.Logging;
using Microsoft.Office.Interop.Visio;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Windows.Input;
using System.Xml;
using System.Xml.Linq;
using MsVisio = Microsoft.Office.Interop.Visio;

namespace MellaLor.Util
{
    /// <summary>
    /// Helper functions for Visio
    /// </summary>
    public static class VisioHelpers
    {
        #region "Variables"

        const string ERR_MSG = "You must select a group with an image in, or an image within a group";

        /// <summary>
        /// Pipe-separated definition of the image folder property. This class only reads the text
        /// before the first '|', which it uses as the Prop row name, so changing that first field
        /// changes which row LoadImage reads. The remaining fields are not read in this class.
        /// </summary>
        const string DATA_IMAGEPATH = "ImagePath|Image Path|The path to the image|0|||11|0|0";

        /// <summary>
        /// Definition of the image file name property. Only its first field, the Prop row name, is
        /// read here. The name may omit the extension, in which case LoadImage tries each pattern
        /// from IMAGEEXTENSIONS.
        /// </summary>
        const string DATA_IMAGENAME = "ImageName|Image Name|The name of the image|0|||12|0|0";

        /// <summary>
        /// Definition of the anchor property. Its prompt describes a numeric-keypad layout: 1-3 is
        /// the bottom row, 4-6 the middle and 7-9 the top, and within each row the values run left,
        /// centre, right. AnchorTheImage and ChangeImage split the value into a row switch and a
        /// column switch on exactly this layout.
        /// </summary>
        const string DATA_ANCHOROPTION = "ImageAnchor|Image Anchor|From 1=Bottom left to 9=Top right (like numeric keypad)|1|1;2;3;4;5;6;7;8;9|5|13|0|0";

        /// <summary>
        /// Definition of the resize option. SizeTheImage acts only on the values 1 and 2 listed in
        /// the field after the default; any other value leaves Width and Height as they are.
        /// </summary>
        const string DATA_RESIZEOPTION = "ImageResize|Image Resize|1=Do not resize,2=Resize with group|1|1;2|1|14|0|0";

        /// <summary>
        /// Definition of the lock option. LockTheImage handles the values 0 to 3, and each of them
        /// writes all three lock cells it manages.
        /// </summary>
        const string DATA_LOCKOPTION = "ImageLock|Image Lock|0=None,1=Width,2=Height,3=Aspect|1|0;1;2;3|3|15|0|0";

        const string USER_IMAGETRIGGER = "ImageTrigger";

        const string USER_IMAGEDIMSTRIGGER = "ImageDimsTrigger";

        /// <summary>
        /// Alternating description and pattern entries, in the filter layout used by Windows Forms
        /// file dialogs. LoadImage splits on '|' and reads only the odd-index entries (the
        /// patterns) when a file name has no extension. The entry order is therefore the order in
        /// which extensions are tried, starting with .png.
        /// </summary>
        public const string IMAGEEXTENSIONS = "Png files (*.png)|*.png" +
            "|Jpeg files (*.j[e]pg)|*.jpg" +
            "|Gif files (*.gif)|*.gif" +
            "|Emf files (*.emf)|*.emf" +
            "|Bmp files (*.bmp)|*.bmp" +
            "|Tif files (*.tif[f])|*.tif;*.tiff";

        const string SVGEXTENSION = "SVG files (*.svg)|*.svg";

        #endregion

        /// <summary>
        /// Holds IsValidDoc's answer for each Document object until ClearStaticCaches runs. A
        /// cached answer is returned even if the document later gains or loses the cell or master
        /// that IsValidDoc checks. ConcurrentDictionary lets callers on different threads read and
        /// write it without a lock.
        /// </summary>
        static readonly ConcurrentDictionary<MsVisio.Document, bool> DocumentValidationCache = new();

        #region "Functions"
        /// <summary>
        /// Queues this method to run on uiThread until operation is complete.
        /// </summary>
        public static void LoadImage(MsVisio.Shape shp, bool updateOnly)
        {
            // The whole load runs inside one Invoke; any exception from reading properties or
            // changing the picture is caught below and logged, with no value returned.
            VisioThreadInvoker.Invoke(() =>
            {
                try
                {
                    // Without the ImagePath property nothing is done at all: the picture, anchor,
                    // size and lock all stay as they are.
                    if (shp.get_CellExistsU($"Prop.{DATA_IMAGEPATH.Split('|')[0]}", 0) != 0)
                    {
                        var path = shp[$"Prop.{DATA_IMAGEPATH.Split('|')[0]}"].get_ResultStr("");
                        var file = shp[$"Prop.{DATA_IMAGENAME.Split('|')[0]}"].get_ResultStr("");
                        // Convert.ToInt32 throws FormatException for an empty or non-numeric
                        // option value. The catch below then logs it, and neither the picture
                        // change nor the anchor, size or lock steps run.
                        var anchor = Convert.ToInt32(shp[$"Prop.{DATA_ANCHOROPTION.Split('|')[0]}"].get_ResultStr(""));
                        var size = Convert.ToInt32(shp[$"Prop.{DATA_RESIZEOPTION.Split('|')[0]}"].get_ResultStr(""));
                        var lockOption = Convert.ToInt32(shp[$"Prop.{DATA_LOCKOPTION.Split('|')[0]}"].get_ResultStr(""));

                        // An empty path falls back to the folder of the document. If that is empty
                        // as well, the test below skips the picture change.
                        if (string.IsNullOrEmpty(path))
                        {
                            path = shp.Document.Path;
                        }
                        // updateOnly true skips reloading the picture but still reapplies anchor,
                        // size and lock from the current property values. An empty path or an
                        // empty file name does the same.
                        if (!(string.IsNullOrEmpty(path) || string.IsNullOrEmpty(file) || updateOnly))
                        {
                            var img = Path.Combine(path, file);
                            // The "http" test is a case-insensitive prefix check. Path.Combine
                            // joins the parts with a backslash, so for a web address the
                            // backslashes are turned into forward slashes before the picture is
                            // loaded.
                            var isUrl = img.StartsWith("http", StringComparison.OrdinalIgnoreCase);
                            if (isUrl)
                            {
                                img = img.Replace("\\", "/");
                            }
                            // A local name with an extension must exist on disk. Web addresses,
                            // and names with no dot, go ahead without a file check, because for
                            // names with no dot the real file name is found only by trying
                            // extensions.
                            if (isUrl || File.Exists(img) || !file.Contains("."))
                            {
                                var exts = IMAGEEXTENSIONS.Split('|');
                                if (file.Contains("."))
                                {
                                    VisioHelpers.ChangeImage(shp, img);
                                }
                                else
                                {
                                    // The loop steps by two so that exts[i + 1] is always a
                                    // pattern entry. For a file named "logo" it tries "logo.png",
                                    // then "logo.jpg", "logo.gif" and so on, removing the '*' from
                                    // each pattern.
                                    for (var i = 0; i < exts.Length; i += 2)
                                    {
                                        var ext = exts[i + 1];
                                        try
                                        {
                                            // ChangeImage catches its own failures and then
                                            // returns 0, so a positive ratio marks the first
                                            // extension that loaded, and the loop stops there. The
                                            // inner empty catch keeps one bad attempt from ending
                                            // the search.
                                            if (VisioHelpers.ChangeImage(shp, $"{img}{ext.Replace("*", "")}") > 0)
                                            {
                                                break;
                                            }
                                        }
                                        catch { };
                                    }
                                }
                            }
                        };
                        // The order matters: SizeTheImage forces LockAspect to 0, so LockTheImage
                        // has to run after it for the chosen aspect lock to stay in place.
                        VisioHelpers.AnchorTheImage(shp, anchor);
                        VisioHelpers.SizeTheImage(shp, size);
                        VisioHelpers.LockTheImage(shp, lockOption);
                    };
                }
                catch (Exception ex)
                {
                    Flogger.WriteError(Flogger.GetFlogDetail($"VisioHelpers.LoadImage", ex));
                }
            });
        }

        /// <summary>
        /// Queues this method to run on uiThread until operation is complete.
        /// </summary>
        private static void AnchorTheImage(MsVisio.Shape shpImgInGroup, int iAnchor)
        {
            // Moves the image's local pin to the chosen corner or edge and rewrites PinX and PinY
            // as formulas on the group's size. The image then keeps the same distance from the
            // chosen edges when the group is resized. A value outside 1 to 9 matches no case and
            // leaves every cell unchanged.
            VisioThreadInvoker.Invoke(() =>
            {
                try
                {
                    double xOffset, yOffset;
                    // The group that holds the image. Its Width and Height, and its sheet
                    // reference from NameID, feed the middle and far-edge formulas below.
                    var shp = shpImgInGroup.ContainingShape;
                    switch (iAnchor)
                    {
                        case 1:
                        case 2:
                        case 3:
                            // Bottom row: PinY minus LocPinY is the image's bottom edge in group
                            // coordinates. For example, PinY 3 and LocPinY 1 give 2. LocPinY is
                            // then set to the bottom edge and PinY to the constant 2, so the
                            // bottom edge stays 2 above the group's bottom at any group height.
                            yOffset = shpImgInGroup["PinY"].ResultIU - shpImgInGroup["LocPinY"].ResultIU;
                            // GUARD protects the pin formula so that Visio does not replace it
                            // when the user edits the shape. The guarded formula keeps the local
                            // pin on the chosen edge after the image is resized.
                            shpImgInGroup["LocPinY"].FormulaForceU = "GUARD(Height*0)";
                            shpImgInGroup["PinY"].FormulaForceU = yOffset.ToString(CultureInfo.InvariantCulture);
                            break;
                        case 4:
                        case 5:
                        case 6:
                            // For the middle row, yOffset is the distance from the group's
                            // vertical centre to the image's centre. PinY is then written as a
                            // formula on the group height, so the image stays at the same offset
                            // from the centre when the group grows. Example: group height 10 and
                            // an image from 2 to 6 give yOffset = 5 − 4 = 1, and PinY =
                            // Height*0.5 − 1.
                            yOffset = shp["Height"].ResultIU * 0.5 - (shpImgInGroup["PinY"].ResultIU - shpImgInGroup["LocPinY"].ResultIU + shpImgInGroup["Height"].ResultIU * 0.5);
                            shpImgInGroup["LocPinY"].FormulaForceU = "GUARD(Height*0.5)";
                            // NameID gives the group's sheet reference, so the formula reads the
                            // group's live Height. InvariantCulture keeps a '.' decimal separator,
                            // whatever the user's locale, so the formula still parses.
                            shpImgInGroup["PinY"].FormulaForceU = string.Format(CultureInfo.InvariantCulture, "{0}!Height*0.5 - {1}", shp.NameID, yOffset);
                            break;
                        case 7:
                        case 8:
                        case 9:
                            // For the top row, yOffset is the gap between the image's top edge
                            // and the group's top edge, and PinY keeps that gap as the group
                            // height changes. Example: group height 10 and an image top at 8 give
                            // a gap of 2, so PinY = Height*1 − 2.
                            yOffset = shp["Height"].ResultIU - (shpImgInGroup["PinY"].ResultIU - shpImgInGroup["LocPinY"].ResultIU + shpImgInGroup["Height"].ResultIU);
                            shpImgInGroup["LocPinY"].FormulaForceU = "GUARD(Height*1)";
                            shpImgInGroup["PinY"].FormulaForceU = string.Format(CultureInfo.InvariantCulture, "{0}!Height*1 - {1}", shp.NameID, yOffset);
                            break;
                    }
                    switch (iAnchor)
                    {
                        case 1:
                        case 4:
                        case 7:
                            // Left column: the left edge in group coordinates becomes the constant
                            // PinX, with LocPinX guarded at 0. For example, PinX 2.5 and LocPinX
                            // 0.5 give PinX = 2, so the left edge stays 2 from the group's left
                            // side.
                            xOffset = shpImgInGroup["PinX"].ResultIU - shpImgInGroup["LocPinX"].ResultIU;
                            shpImgInGroup["LocPinX"].FormulaForceU = "GUARD(Width*0)";
                            shpImgInGroup["PinX"].FormulaForceU = xOffset.ToString(CultureInfo.InvariantCulture);
                            break;
                        case 2:
                        case 5:
                        case 8:
                            // Centre column: the offset is measured from the group's horizontal
                            // centre to the image's centre. For example, group width 8 and an
                            // image spanning 1 to 3 (centre 2) give 4 − 2 = 2, so PinX = Width*0.5
                            // − 2, which is 2 at width 8 and 4 at width 12.
                            xOffset = shp["Width"].ResultIU * 0.5 - (shpImgInGroup["PinX"].ResultIU - shpImgInGroup["LocPinX"].ResultIU + shpImgInGroup["Width"].ResultIU * 0.5);
                            shpImgInGroup["LocPinX"].FormulaForceU = "GUARD(Width*0.5)";
                            shpImgInGroup["PinX"].FormulaForceU = string.Format(CultureInfo.InvariantCulture, "{0}!Width*0.5 - {1}", shp.NameID, xOffset);
                            break;
                        case 3:
                        case 6:
                        case 9:
                            // Right column: the offset is the gap between the image's right edge
                            // and the group's right edge. For example, group width 8 and an image
                            // spanning 5 to 7 give a gap of 1, so PinX = Width*1 − 1 and the right
                            // edge stays 1 inside the group.
                            xOffset = shp["Width"].ResultIU - (shpImgInGroup["PinX"].ResultIU - shpImgInGroup["LocPinX"].ResultIU + shpImgInGroup["Width"].ResultIU);
                            shpImgInGroup["LocPinX"].FormulaForceU = "GUARD(Width*1)";
                            shpImgInGroup["PinX"].FormulaForceU = string.Format(CultureInfo.InvariantCulture, "{0}!Width*1 - {1}", shp.NameID, xOffset);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Flogger.WriteError(Flogger.GetFlogDetail($"VisioHelpers.AnchorTheImage", ex));
                }
            });
        }


        /// <summary>
        /// Queues this method to run on uiThread until operation is complete.
        /// </summary>
        private static void SizeTheImage(MsVisio.Shape shpImgInGroup, int iSize)
        {
            // Rewrites the image's Width and Height formulas: option 1 fixes them at their current
            // values, and option 2 makes them follow the group's width. Any other value leaves
            // both cells as they were, apart from the LockAspect reset.
            VisioThreadInvoker.Invoke(() =>
            {
                try
                {
                    var shp = shpImgInGroup.ContainingShape;
                    // Both sizes are read before anything is written, because each case builds its
                    // new formulas from the values as they were.
                    var imageWidth = shpImgInGroup["Width"].ResultIU;
                    var imageHeight = shpImgInGroup["Height"].ResultIU;
                    // Aspect lock is cleared so that Width and Height can be written
                    // independently. LoadImage calls LockTheImage afterwards, which may set it
                    // again.
                    shpImgInGroup["LockAspect"].FormulaForceU = "0";
                    switch (iSize)
                    {
                        case 1:
                            // Option 1 replaces any formula that tied the size to the group with
                            // constants. For example, a 3 by 2 image gets "=3" and "=2", so it no
                            // longer changes when the group is resized.
                            shpImgInGroup["Width"].FormulaForceU = FormattableString.Invariant($"={imageWidth}");
                            shpImgInGroup["Height"].FormulaForceU = FormattableString.Invariant($"={imageHeight}");
                            break;
                        case 2:   //2. Resize with group
                            var groupWidth = shp["Width"].ResultIU;
                            // Option 2 makes the width the same fraction of the group's width as
                            // it is now. For example, image width 2 in a group of width 8 gives
                            // 2/8 * Sheet.N!Width, which grows to 3 when the group widens to 12.
                            shpImgInGroup["Width"].FormulaForceU = FormattableString.Invariant($"={imageWidth}/{groupWidth} * {shp.NameID}!Width");
                            // Height follows the image's own width at its current height-to-width
                            // ratio. A 2 by 1 image gets Width*0.5, so at width 3 its height is
                            // 1.5.
                            shpImgInGroup["Height"].FormulaForceU = FormattableString.Invariant($"=Width*{(imageHeight / imageWidth)}");
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Flogger.WriteError(Flogger.GetFlogDetail($"VisioHelpers.SizeTheImage", ex));
                }
            });
        }


        /// <summary>
        /// Queues this method to run on uiThread until operation is complete.
        /// </summary>
        private static void LockTheImage(MsVisio.Shape shpImgInGroup, int iLock)
        {
            // Writes the width, height and aspect lock cells of the image for lock options 0 to 3.
            // Each option sets all three cells, so the previous lock state never carries over.
            // Values outside 0 to 3 change nothing.
            VisioThreadInvoker.Invoke(() =>
            {
                try
                {
                    var shp = shpImgInGroup.ContainingShape;
                    // The Lock row of the object section. The column indexes used below are those
                    // named in the trailing comments.
                    short sectIn = (short)VisSectionIndices.visSectionObject;
                    short rowIn = (short)VisRowIndices.visRowLock;

                    //0. To not lock
                    if (iLock == 0)
                    {
                        shpImgInGroup.get_CellsSRC(sectIn, rowIn, 4).FormulaForceU = "=0";       //Aspect cell
                        shpImgInGroup.get_CellsSRC(sectIn, rowIn, 0).FormulaForceU = "=0";       //Width cell
                        shpImgInGroup.get_CellsSRC(sectIn, rowIn, 1).FormulaForceU = "=0";       //Height cell
                    }
                    //1. To lock width
                    if (iLock == 1)
                    {
                        shpImgInGroup.get_CellsSRC(sectIn, rowIn, 4).FormulaForceU = "=0";    //Aspect cell
                        shpImgInGroup.get_CellsSRC(sectIn, rowIn, 0).FormulaForceU = "=1";    //Width cell
                        shpImgInGroup.get_CellsSRC(sectIn, rowIn, 1).FormulaForceU = "=0";    //Height cell
                    }
                    //2. To lock height
                    if (iLock == 2)
                    {
                        shpImgInGroup.get_CellsSRC(sectIn, rowIn, 4).FormulaForceU = "=0";    //Aspect cell
                        shpImgInGroup.get_CellsSRC(sectIn, rowIn, 0).FormulaForceU = "=0";    //Width cell
                        shpImgInGroup.get_CellsSRC(sectIn, rowIn, 1).FormulaForceU = "=1";    //Height cell
                    }
                    //3. To lock aspect ratio
                    if (iLock == 3)
                    {
                        shpImgInGroup.get_CellsSRC(sectIn, rowIn, 4).FormulaForceU = "=1";    //Aspect cell
                        shpImgInGroup.get_CellsSRC(sectIn, rowIn, 0).FormulaForceU = "=0";    //Width cell
                        shpImgInGroup.get_CellsSRC(sectIn, rowIn, 1).FormulaForceU = "=0";    //Height cell
                    }
                }
                catch (Exception ex)
                {
                    Flogger.WriteError(Flogger.GetFlogDetail($"VisioHelpers.LockTheImage", ex));
                }
            });
        }


        /// <summary>
        /// Queues this method to run on uiThread until operation is complete.
        /// </summary>
        public static double ChangeImageWithAnchor(MsVisio.Shape shp, string fileName)
        {
            // Same steps as ChangeImage. It returns the picture's width-to-height ratio, or 0 when
            // the work failed and was only logged.
            double imgWHRatio = 0;

            VisioThreadInvoker.Invoke(() =>
            {
                try
                {
                    // SVG files are not placed with ChangePicture. Instead they are imported as a
                    // new shape into the same group, which takes over the old shape's size.
                    if (fileName.EndsWith(".svg", StringComparison.OrdinalIgnoreCase))
                    {
                        short rowIn = (short)VisRowIndices.visRowXFormOut;
                        // Import places the new shape in the group that contains the current
                        // image, so the current image must sit inside a group.
                        var importedShape = shp.ContainingShape.Import(fileName);

                        // The width and height formulas, not just their values, are copied, so the
                        // imported shape keeps any link to the group that the old one had.
                        importedShape.get_CellsSRC((short)VisSectionIndices.visSectionObject, rowIn, (short)VisCellIndices.visXFormWidth).FormulaForceU = shp.get_CellsSRC((short)VisSectionIndices.visSectionObject, rowIn, (short)VisCellIndices.visXFormWidth).Formula;
                        importedShape.get_CellsSRC((short)VisSectionIndices.visSectionObject, rowIn, (short)VisCellIndices.visXFormHeight).FormulaForceU = shp.get_CellsSRC((short)VisSectionIndices.visSectionObject, rowIn, (short)VisCellIndices.visXFormHeight).Formula;
                        // The ratio is read after the size copy. For example, a copied size of 4
                        // by 2 gives 2.
                        imgWHRatio = importedShape.get_CellsSRC((short)VisSectionIndices.visSectionObject, rowIn, (short)VisCellIndices.visXFormWidth).ResultIU / importedShape.get_CellsSRC((short)VisSectionIndices.visSectionObject, rowIn, (short)VisCellIndices.visXFormHeight).ResultIU;
                        // The original image shape is deleted, so a reference to it held by the
                        // caller no longer points at a live shape.
                        shp.Delete();
                        shp = importedShape;
                    }
                    else
                    {
                        // Row 9 is addressed with the transform column indexes. The formulas below
                        // refer to ImgWidth and ImgHeight, which shows that the Width and Height
                        // columns write the picture's own size inside the shape, and the PinX and
                        // PinY columns write its offsets.
                        short rowIn = 9; //Foreign image info row
                        // The value ChangePicture returns is used as the width-to-height ratio in
                        // the formulas below and as this method's result.
                        imgWHRatio = shp.ChangePicture(fileName, 0);
                        // The two IF formulas fit the picture inside the shape while keeping its
                        // ratio. For example, with ratio 1.5 and a 4 by 2 shape, 4/2 = 2 ≥ 1.5, so
                        // the picture is 2*1.5 = 3 wide and 2 high. In a 2 by 4 shape, 0.5 < 1.5
                        // gives width 2 and height 2/1.5 ≈ 1.33.
                        shp.get_CellsSRC((short)VisSectionIndices.visSectionObject, rowIn, (short)VisCellIndices.visXFormWidth).FormulaForceU = FormattableString.Invariant($"=IF((Width/Height)>={imgWHRatio},Height*{imgWHRatio},Width*1)");
                        shp.get_CellsSRC((short)VisSectionIndices.visSectionObject, rowIn, (short)VisCellIndices.visXFormHeight).FormulaForceU = FormattableString.Invariant($"=IF((Width/Height)>={imgWHRatio},Height*1,Width/{imgWHRatio})");
                        var anchor = DATA_ANCHOROPTION.Split('|');
                        // A shape without the anchor property is treated as 5, which centres the
                        // picture on both axes.
                        var iAnchor = (shp.get_CellExistsU($"Prop.{anchor[0]}", 0) == 0 ? 5 : (int)shp[$"Prop.{anchor[0]}"][""]);
                        switch (iAnchor)
                        {
                            case 1:
                            case 2:
                            case 3:
                                shp.get_CellsSRC((short)VisSectionIndices.visSectionObject, rowIn, (short)VisCellIndices.visXFormPinY).FormulaForceU = $"=0*(Height-ImgHeight)";
                                break;
                            case 4:
                            case 5:
                            case 6:
                                // The offset places the picture inside the shape's frame. With the
                                // example above (shape height 2, picture height 2) every row gives
                                // 0. A picture 1 high in a frame 2 high sits 0.5 up when centred,
                                // and 1 up for the top row.
                                shp.get_CellsSRC((short)VisSectionIndices.visSectionObject, rowIn, (short)VisCellIndices.visXFormPinY).FormulaForceU = $"=0.5*(Height-ImgHeight)";
                                break;
                            case 7:
                            case 8:
                            case 9:
                                shp.get_CellsSRC((short)VisSectionIndices.visSectionObject, rowIn, (short)VisCellIndices.visXFormPinY).FormulaForceU = $"=1*(Height-ImgHeight)";
                                break;
                        }
                        switch (iAnchor)
                        {
                            case 1:
                            case 4:
                            case 7:
                                shp.get_CellsSRC((short)VisSectionIndices.visSectionObject, rowIn, (short)VisCellIndices.visXFormPinX).FormulaForceU = $"=0*(Width-ImgWidth)";
                                break;
                            case 2:
                            case 5:
                            case 8:
                                // Same idea across the width. A 4-wide shape holding a 3-wide
                                // picture gives 0 for the left column, 0.5 for the centre and 1
                                // for the right.
                                shp.get_CellsSRC((short)VisSectionIndices.visSectionObject, rowIn, (short)VisCellIndices.visXFormPinX).FormulaForceU = $"=0.5*(Width-ImgWidth)";
                                break;
                            case 3:
                            case 6:
                            case 9:
                                shp.get_CellsSRC((short)VisSectionIndices.visSectionObject, rowIn, (short)VisCellIndices.visXFormPinX).FormulaForceU = $"=1*(Width-ImgWidth)";
                                break;
                            default:
                                break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Flogger.WriteError(Flogger.GetFlogDetail($"VisioHelpers.ChangeImageWithAnchor", ex));
                }
            });
            return imgWHRatio;
        }


        /// <summary>
        /// Queues this method to run on uiThread until operation is complete.
        /// </summary>
        public static double ChangeImage(MsVisio.Shape shp, string fileName)
        {
            // Returns the width-to-height ratio of the new picture, or 0 when the change failed.
            // LoadImage uses that 0 to move on to the next extension.
            double imgWHRatio = 0;

            VisioThreadInvoker.Invoke(() =>
            {
                try
                {
                    // The extension test ignores case, so ".SVG" also takes the import path.
                    if (fileName.EndsWith(".svg", StringComparison.OrdinalIgnoreCase))
                    {
                        short rowIn = (short)VisRowIndices.visRowXFormOut;
                        var importedShape = shp.ContainingShape.Import(fileName);

                        importedShape.get_CellsSRC((short)VisSectionIndices.visSectionObject, rowIn, (short)VisCellIndices.visXFormWidth).FormulaForceU = shp.get_CellsSRC((short)VisSectionIndices.visSectionObject, rowIn, (short)VisCellIndices.visXFormWidth).Formula;
                        importedShape.get_CellsSRC((short)VisSectionIndices.visSectionObject, rowIn, (short)VisCellIndices.visXFormHeight).FormulaForceU = shp.get_CellsSRC((short)VisSectionIndices.visSectionObject, rowIn, (short)VisCellIndices.visXFormHeight).Formula;
                        // The ratio comes from the copied width and height. If the copied height
                        // evaluates to 0, the division yields infinity or NaN rather than
                        // throwing.
                        imgWHRatio = importedShape.get_CellsSRC((short)VisSectionIndices.visSectionObject, rowIn, (short)VisCellIndices.visXFormWidth).ResultIU / importedShape.get_CellsSRC((short)VisSectionIndices.visSectionObject, rowIn, (short)VisCellIndices.visXFormHeight).ResultIU;
                        shp.Delete();
                        shp = importedShape;
                    }
                    else
                    {
                        // For bitmaps and metafiles the picture is replaced in the same shape. The
                        // shape's frame keeps its size, and the picture is then fitted and
                        // anchored inside it.
                        short rowIn = 9; //Foreign image info row
                        imgWHRatio = shp.ChangePicture(fileName, 0);
                        // The picture's size depends on the frame's live Width and Height, so the
                        // fit is recalculated whenever the frame is resized.
                        shp.get_CellsSRC((short)VisSectionIndices.visSectionObject, rowIn, (short)VisCellIndices.visXFormWidth).FormulaForceU = FormattableString.Invariant($"=IF((Width/Height)>={imgWHRatio},Height*{imgWHRatio},Width*1)");
                        shp.get_CellsSRC((short)VisSectionIndices.visSectionObject, rowIn, (short)VisCellIndices.visXFormHeight).FormulaForceU = FormattableString.Invariant($"=IF((Width/Height)>={imgWHRatio},Height*1,Width/{imgWHRatio})");
                        var anchor = DATA_ANCHOROPTION.Split('|');
                        // Anchor is read from the image shape's own property. A value outside 1 to
                        // 9 falls through both switches and leaves the offsets unchanged.
                        var iAnchor = (shp.get_CellExistsU($"Prop.{anchor[0]}", 0) == 0 ? 5 : (int)shp[$"Prop.{anchor[0]}"][""]);
                        switch (iAnchor)
                        {
                            case 1:
                            case 2:
                            case 3:
                                shp.get_CellsSRC((short)VisSectionIndices.visSectionObject, rowIn, (short)VisCellIndices.visXFormPinY).FormulaForceU = $"=0*(Height-ImgHeight)";
                                break;
                            case 4:
                            case 5:
                            case 6:
                                shp.get_CellsSRC((short)VisSectionIndices.visSectionObject, rowIn, (short)VisCellIndices.visXFormPinY).FormulaForceU = $"=0.5*(Height-ImgHeight)";
                                break;
                            case 7:
                            case 8:
                            case 9:
                                shp.get_CellsSRC((short)VisSectionIndices.visSectionObject, rowIn, (short)VisCellIndices.visXFormPinY).FormulaForceU = $"=1*(Height-ImgHeight)";
                                break;
                        }
                        // Column choice: 1, 4 and 7 keep the picture against the left edge, 2, 5
                        // and 8 centre it, and 3, 6 and 9 push it to the right edge.
                        switch (iAnchor)
                        {
                            case 1:
                            case 4:
                            case 7:
                                shp.get_CellsSRC((short)VisSectionIndices.visSectionObject, rowIn, (short)VisCellIndices.visXFormPinX).FormulaForceU = $"=0*(Width-ImgWidth)";
                                break;
                            case 2:
                            case 5:
                            case 8:
                                shp.get_CellsSRC((short)VisSectionIndices.visSectionObject, rowIn, (short)VisCellIndices.visXFormPinX).FormulaForceU = $"=0.5*(Width-ImgWidth)";
                                break;
                            case 3:
                            case 6:
                            case 9:
                                shp.get_CellsSRC((short)VisSectionIndices.visSectionObject, rowIn, (short)VisCellIndices.visXFormPinX).FormulaForceU = $"=1*(Width-ImgWidth)";
                                break;
                            default:
                                break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Flogger.WriteError(Flogger.GetFlogDetail($"VisioHelpers.ChangeImage", ex));
                }
            });
            return imgWHRatio;
        }


        /// <summary>
        /// Queues this method to run on uiThread until operation is complete.
        /// Embed a solution XML file to a drawing
        /// </summary>
        public static bool EmbedSolutionXML(MsVisio.Document doc, string file, string xml_namespace)
        {
            // Becomes true only after the file has been parsed and stored. A missing file leaves
            // it false, and so does any exception, which is logged.
            bool done = false;

            VisioThreadInvoker.Invoke(() =>
            {
                try
                {
                    var exists = doc[xml_namespace];
                    if (File.Exists(file))
                    {
                        // XDocument.ToString writes the content without the XML declaration, so
                        // the text can be placed inside the SolutionXML wrapper that
                        // SetDocumentXml builds. A malformed file throws here and is logged by the
                        // catch below.
                        XDocument toEmbed = XDocument.Load(file);
                        // SetDocumentXml rethrows its own errors, so a failure while storing is
                        // logged by this method's catch and done stays false.
                        VisioHelpers.SetDocumentXml(doc, xml_namespace, toEmbed.ToString());
                        done = true;
                    }
                }
                catch (Exception ex)
                {
                    Flogger.WriteError(Flogger.GetFlogDetail($"VisioHelpers.EmbedSolutionXML", ex));
                }
            });
            return done;
        }


        /// <summary>
        /// Queues this method to run on uiThread until operation is complete.
        /// </summary>
        public static MsVisio.Shape AddGlueShape(MsVisio.Shape targetShape, string masterName, System.Windows.HorizontalAlignment horizontalAlignment, System.Windows.VerticalAlignment verticalAlignment, string sourceCellName = "", string connectionPoint = "")
        {
            // MasterExists is called with copying off, so the glue shape is only placed when its
            // master is already present. Otherwise the method returns null without touching the
            // page.
            if (VisioHelpers.MasterExists(targetShape.Document, masterName, false) == false) return null;
            MsVisio.Shape shape = null;
            VisioThreadInvoker.Invoke(() =>
            {
                try
                {
                    var glueMaster = targetShape.Document.Masters[masterName];
                    // Shapes[1] is the first shape inside the master, and its size is what the
                    // offsets below allow for.
                    var glueWidth = glueMaster.Shapes[1].get_CellsSRC((short)VisSectionIndices.visSectionObject, (short)VisRowIndices.visRowXFormOut, (short)VisCellIndices.visXFormWidth).ResultIU;
                    var glueHeight = glueMaster.Shapes[1].get_CellsSRC((short)VisSectionIndices.visSectionObject, (short)VisRowIndices.visRowXFormOut, (short)VisCellIndices.visXFormHeight).ResultIU;
                    var targetWidth = targetShape.get_CellsSRC((short)VisSectionIndices.visSectionObject, (short)VisRowIndices.visRowXFormOut, (short)VisCellIndices.visXFormWidth).ResultIU;
                    var targetHeight = targetShape.get_CellsSRC((short)VisSectionIndices.visSectionObject, (short)VisRowIndices.visRowXFormOut, (short)VisCellIndices.visXFormHeight).ResultIU;
                    var targetPinX = targetShape.get_CellsSRC((short)VisSectionIndices.visSectionObject, (short)VisRowIndices.visRowXFormOut, (short)VisCellIndices.visXFormPinX).ResultIU;
                    var targetPinY = targetShape.get_CellsSRC((short)VisSectionIndices.visSectionObject, (short)VisRowIndices.visRowXFormOut, (short)VisCellIndices.visXFormPinY).ResultIU;
                    var targetLocPinX = targetShape.get_CellsSRC((short)VisSectionIndices.visSectionObject, (short)VisRowIndices.visRowXFormOut, (short)VisCellIndices.visXFormLocPinX).ResultIU;
                    var targetLocPinY = targetShape.get_CellsSRC((short)VisSectionIndices.visSectionObject, (short)VisRowIndices.visRowXFormOut, (short)VisCellIndices.visXFormLocPinY).ResultIU;
                    // The default is the centre of the target's bounding frame, computed from its
                    // pin and local pin. An alignment other than Left, Center or Right (such as
                    // Stretch) keeps this default for that axis.
                    var x = (targetPinX - targetLocPinX) + 0.5 * targetWidth;
                    var y = (targetPinY - targetLocPinY) + 0.5 * targetHeight;
                    // Gap, in internal drawing units, left between the target's edge and the new
                    // shape's edge.
                    var offset = 0.25;
                    switch (horizontalAlignment)
                    {
                        case System.Windows.HorizontalAlignment.Left:
                            // Left places the new shape's centre just past the target's left edge.
                            // For example, target PinX 4, width 2 and glue width 1 give 4 − 1 −
                            // 0.25 − 0.5 = 2.25, leaving a 0.25 gap between the two edges.
                            x = targetPinX - 0.5 * targetWidth - offset - glueWidth * 0.5;
                            break;
                        case System.Windows.HorizontalAlignment.Center:
                            // Center uses the target's pin rather than the frame centre computed
                            // above; the two differ when the target's local pin is not at its
                            // centre.
                            x = targetPinX;
                            break;
                        case System.Windows.HorizontalAlignment.Right:
                            x = targetPinX + 0.5 * targetWidth + offset + glueWidth * 0.5;
                            break;
                    }
                    switch (verticalAlignment)
                    {
                        case System.Windows.VerticalAlignment.Top:
                            // Top mirrors Left on the vertical axis. For example, target PinY 3,
                            // height 2 and glue height 1 give 3 + 1 + 0.25 + 0.5 = 4.75.
                            y = targetPinY + 0.5 * targetHeight + offset + glueHeight * 0.5;
                            break;
                        case System.Windows.VerticalAlignment.Center:
                            y = targetPinY;
                            break;
                        case System.Windows.VerticalAlignment.Bottom:
                            y = targetPinY - 0.5 * targetHeight - offset - glueHeight * 0.5;
                            break;
                    }
                    // Drop places the new shape's pin at (x, y). The offsets above clear the
                    // target only when the master's pin is at the master's centre.
                    var glueShape = targetShape.ContainingPage.Drop(glueMaster, x, y);
                    if (glueShape != null && connectionPoint.Length > 0 && targetShape.get_CellExistsU($"Connections.{connectionPoint}", 0) != 0)
                    {
                        glueShape.get_CellExistsU(sourceCellName ?? "", 0);
                    }
                    shape = glueShape;
                }
                catch (Exception ex)
                {
                    Flogger.WriteError(Flogger.GetFlogDetail($"VisioHelpers.AddGlueShape", ex));
                }
            });
            return shape;
        }


        /// <summary>
        /// Queues this method to run on uiThread until operation is complete.
        /// </summary>
        public static MsVisio.Shape AddCallout(MsVisio.Shape targetShape, string calloutName, System.Windows.HorizontalAlignment horizontalAlignment, System.Windows.VerticalAlignment verticalAlignment, string anchor = "")
        {
            // Like AddGlueShape, it returns null unless the callout master is already in the
            // document.
            if (VisioHelpers.MasterExists(targetShape.Document, calloutName, false) == false) return null;
            MsVisio.Shape shape = null;
            var exists = false;
            VisioThreadInvoker.Invoke(() =>
            {
                try
                {
                    var callout = targetShape.Document.Masters[calloutName];
                    // Checks every callout already attached to the target. If any of them comes
                    // from the same master, no second callout is added and the method returns
                    // null.
                    foreach (int id in targetShape.CalloutsAssociated)
                    {
                        var calloutShp = targetShape.ContainingPage.Shapes.get_ItemFromID(id);
                        // Callouts without a master are skipped, so the Equals test only compares
                        // callouts that came from masters.
                        if (calloutShp.Master != null && calloutShp.Master.Equals(callout)) exists = true;
                    }
                    if (!exists)
                    {
                        // The callout's size comes from the first shape inside its master. The
                        // placement below follows the same arithmetic as AddGlueShape, including
                        // the 0.25 gap.
                        var calloutWidth = callout.Shapes[1].get_CellsSRC((short)VisSectionIndices.visSectionObject, (short)VisRowIndices.visRowXFormOut, (short)VisCellIndices.visXFormWidth).ResultIU;
                        var calloutHeight = callout.Shapes[1].get_CellsSRC((short)VisSectionIndices.visSectionObject, (short)VisRowIndices.visRowXFormOut, (short)VisCellIndices.visXFormHeight).ResultIU;
                        var targetWidth = targetShape.get_CellsSRC((short)VisSectionIndices.visSectionObject, (short)VisRowIndices.visRowXFormOut, (short)VisCellIndices.visXFormWidth).ResultIU;
                        var targetHeight = targetShape.get_CellsSRC((short)VisSectionIndices.visSectionObject, (short)VisRowIndices.visRowXFormOut, (short)VisCellIndices.visXFormHeight).ResultIU;
                        var targetPinX = targetShape.get_CellsSRC((short)VisSectionIndices.visSectionObject, (short)VisRowIndices.visRowXFormOut, (short)VisCellIndices.visXFormPinX).ResultIU;
                        var targetPinY = targetShape.get_CellsSRC((short)VisSectionIndices.visSectionObject, (short)VisRowIndices.visRowXFormOut, (short)VisCellIndices.visXFormPinY).ResultIU;
                        var targetLocPinX = targetShape.get_CellsSRC((short)VisSectionIndices.visSectionObject, (short)VisRowIndices.visRowXFormOut, (short)VisCellIndices.visXFormLocPinX).ResultIU;
                        var targetLocPinY = targetShape.get_CellsSRC((short)VisSectionIndices.visSectionObject, (short)VisRowIndices.visRowXFormOut, (short)VisCellIndices.visXFormLocPinY).ResultIU;
                        var x = (targetPinX - targetLocPinX) + 0.5 * targetWidth;
                        var y = (targetPinY - targetLocPinY) + 0.5 * targetHeight;
                        var offset = 0.25;
                        switch (horizontalAlignment)
                        {
                            case System.Windows.HorizontalAlignment.Left:
                                x = targetPinX - 0.5 * targetWidth - offset - calloutWidth * 0.5;
                                break;
                            case System.Windows.HorizontalAlignment.Center:
                                x = targetPinX;
                                break;
                            case System.Windows.HorizontalAlignment.Right:
                                x = targetPinX + 0.5 * targetWidth + offset + calloutWidth * 0.5;
                                break;
                        }
                        switch (verticalAlignment)
                        {
                            case System.Windows.VerticalAlignment.Top:
                                y = targetPinY + 0.5 * targetHeight + offset + calloutHeight * 0.5;
                                break;
                            case System.Windows.VerticalAlignment.Center:
                                y = targetPinY;
                                break;
                            case System.Windows.VerticalAlignment.Bottom:
                                y = targetPinY - 0.5 * targetHeight - offset - calloutHeight * 0.5;
                                break;
                        }
                        var calloutShape = targetShape.ContainingPage.Drop(callout, x, y);
                        // Setting CalloutTarget links the new callout to the target shape. A
                        // failed Drop leaves shape null.
                        if (calloutShape != null) calloutShape.CalloutTarget = targetShape;
                        shape = calloutShape;
                    }
                }
                catch (Exception ex)
                {
                    Flogger.WriteError(Flogger.GetFlogDetail($"VisioHelpers.AddCallout", ex));
                }
            });
            return shape;
        }

        /// <summary>
        /// Gets a list of IDs of shapes higher in the hierarchy
        /// </summary>
        public static List<int> GetParents(MsVisio.Selection sel, out List<int> lstIds)
        {
            // Collects the IDs of the selected shapes into lstIds and returns the IDs of all their
            // parent groups. The returned parent list is not de-duplicated, so a group shared by
            // two selected shapes appears twice.
            lstIds = new List<int>();
            var selectedIds = new List<int>();
            var lstParents = new List<int>();
            VisioThreadInvoker.Invoke(() =>
            {
                // The first pass visits only the selected sub-shapes, that is, shapes picked
                // inside groups.
                sel.IterationMode = (short)(VisSelectMode.visSelModeSkipSuper | VisSelectMode.visSelModeOnlySub); //2304
                foreach (MsVisio.Shape shp in sel)
                {
                    selectedIds.Add(shp.ID);
                    var parentIds = VisioHelpers.GetParentShapeIds(shp).ToList();
                    lstParents.AddRange(parentIds);
                };
                // The second pass visits the selected top-level shapes and skips sub-shapes, so
                // between the two passes both kinds are covered.
                sel.IterationMode = (short)(VisSelectMode.visSelModeSkipSuper | VisSelectMode.visSelModeSkipSub); //1280
                foreach (MsVisio.Shape shp in sel)
                {
                    selectedIds.Add(shp.ID);
                    var parentIds = VisioHelpers.GetParentShapeIds(shp).ToList();
                    lstParents.AddRange(parentIds);
                };
            });
            // Distinct removes IDs met in both passes, keeping the order in which each was first
            // seen.
            lstIds = selectedIds.Distinct().ToList();
            return lstParents;
        }


        /// <summary>
        /// Gets a list of IDs of shapes higher in the hierarchy
        /// </summary>
        public static int[] GetParentShapeIds(MsVisio.Shape shp)
        {
            // Walks up the group chain from a shape and returns its containing group IDs, nearest
            // first. Null input gives an empty array.
            var result = new int[0];
            if (shp == null) return result;
            int containingID;
            var lst = new List<int>();
            VisioThreadInvoker.Invoke(() =>
            {
                // For a shape on a page, ContainingShape is its group, or the page sheet for a
                // top-level shape. For a shape in a master, the containing master's ID is used
                // instead.
                if (shp.ID != (shp.ContainingPage == null ? shp.ContainingMasterID : shp.ContainingShape.ID))
                {
                    containingID = shp.ContainingPage == null ? shp.ContainingMasterID : shp.ContainingShape.ID;
                    if (shp.ContainingPage == null)
                    {
                        if (shp.ContainingMasterID != containingID)
                        {
                            lst.Add(containingID); //first shape in hierarchy may not be on a page, so add it
                            var parentIds = GetParentShapeIds(shp.ContainingMaster.Shapes.get_ItemFromID(containingID)).ToList();
                            lst.AddRange(parentIds);
                        }
                    }
                    else if (containingID > 0)
                    {
                        lst.Add(containingID); //first shape in hierarchy may not be on a page, so add it
                        // Recursion on the parent shape adds the rest of the chain after the
                        // direct parent, which keeps the result ordered nearest first.
                        var parentIds = GetParentShapeIds(shp.ContainingPage.Shapes.get_ItemFromID(containingID)).ToList();
                        lst.AddRange(parentIds);
                    }
                }
            });
            return lst.ToArray();
        }

        /// <summary>
        /// Gets a list of IDs of shapes lower in the hierarchy
        /// </summary>
        public static int[] GetSubShapeIds(MsVisio.Shape shp)
        {
            // Returns the IDs of every shape nested below this one, depth-first, with each shape
            // listed before its own children. For example, group 3 holding 4 (which holds 5) and 6
            // gives [4, 5, 6]. A shape with no sub-shapes gives an empty array.
            var lst = new List<int>();
            VisioThreadInvoker.Invoke(() =>
            {
                foreach (MsVisio.Shape subShape in shp.Shapes)
                {
                    lst.Add(subShape.ID);
                    var subShapeIds = VisioHelpers.GetSubShapeIds(subShape).ToList();
                    lst.AddRange(subShapeIds);
                };
            });
            return lst.ToArray();
        }


        /// <summary>
        /// Resizes the page to fit the contents of the page 
        /// </summary>
        public static void ResizePageToFitContents(MsVisio.Page page)
        {
            // Returns without change unless the active window's Type equals the drawing value.
            // That check runs on the caller's thread, before Invoke.
            if (!page.Application.ActiveWindow.Type.Equals((short)VisDocumentTypes.visTypeDrawing)) return;
            VisioThreadInvoker.Invoke(() =>
            {
                page.ResizeToFitContents();
            });
        }


        /// <summary>
        /// Gets all glued given shape IDs
        /// </summary>
        public static List<(int, string)> GetGlued(MsVisio.Shape shp, MsVisio.VisGluedShapesFlags whichGluedShapes, string category, MsVisio.Selection selection, bool addToSelection, bool includeSubShapes)
        {
            // The flag decides which directions are searched. An "All" flag runs both its incoming
            // and outgoing passes, and a single-direction flag runs only that one. Incoming
            // results come before outgoing ones in the returned list.
            var listToShapes = new List<(int, string)>();

            VisioThreadInvoker.Invoke(() =>
            {
                // 1-D and 2-D flags are handled separately, so an All1D request never returns 2-D
                // glue and the reverse is also true.
                if (whichGluedShapes.Equals(MsVisio.VisGluedShapesFlags.visGluedShapesAll1D) || whichGluedShapes.Equals(MsVisio.VisGluedShapesFlags.visGluedShapesIncoming1D))
                {
                    var incomingGlued = GetDirectionGlued(shp, MsVisio.VisGluedShapesFlags.visGluedShapesIncoming1D, category, selection, addToSelection, includeSubShapes);
                    if (incomingGlued.Count() > 0) listToShapes.AddRange(incomingGlued);

                }
                if (whichGluedShapes.Equals(MsVisio.VisGluedShapesFlags.visGluedShapesAll1D) || whichGluedShapes.Equals(MsVisio.VisGluedShapesFlags.visGluedShapesOutgoing1D))
                {
                    var outgoingGlued = GetDirectionGlued(shp, MsVisio.VisGluedShapesFlags.visGluedShapesOutgoing1D, category, selection, addToSelection, includeSubShapes);
                    if (outgoingGlued.Count() > 0) listToShapes.AddRange(outgoingGlued);
                }
                if (whichGluedShapes.Equals(MsVisio.VisGluedShapesFlags.visGluedShapesAll2D) || whichGluedShapes.Equals(MsVisio.VisGluedShapesFlags.visGluedShapesIncoming2D))
                {
                    var incomingGlued = GetDirectionGlued(shp, MsVisio.VisGluedShapesFlags.visGluedShapesIncoming2D, category, selection, addToSelection, includeSubShapes);
                    if (incomingGlued.Count() > 0) listToShapes.AddRange(incomingGlued);

                }
                if (whichGluedShapes.Equals(MsVisio.VisGluedShapesFlags.visGluedShapesAll2D) || whichGluedShapes.Equals(MsVisio.VisGluedShapesFlags.visGluedShapesOutgoing2D))
                {
                    var outgoingGlued = GetDirectionGlued(shp, MsVisio.VisGluedShapesFlags.visGluedShapesOutgoing2D, category, selection, addToSelection, includeSubShapes);
                    if (outgoingGlued.Count() > 0) listToShapes.AddRange(outgoingGlued);
                }
            });
            return listToShapes;
        }

        /// <summary>
        /// Queues this method to run on uiThread until operation is complete.
        /// </summary>
        static List<(int, string)> GetDirectionGlued(MsVisio.Shape shp, MsVisio.VisGluedShapesFlags whichGluedShapes, string category, MsVisio.Selection selection, bool addToSelection, bool includeSubShapes)
        {
            // Lists the shapes glued to shp in one direction. Each entry holds the other shape's
            // ID and the flag's name, so callers can tell the direction of each entry.
            var listGlued = new List<(int, string)>();

            VisioThreadInvoker.Invoke(() =>
            {
                Array aryTargetShapes;
                // category filters by shape category, and null as the last argument means no
                // particular other shape is required.
                aryTargetShapes = shp.GluedShapes(whichGluedShapes, category, null);

                for (var j = aryTargetShapes.GetLowerBound(0); j <= aryTargetShapes.GetUpperBound(0); j++)
                {
                    // The ID is stored before the shape is looked up, so it is recorded even if
                    // the lookup or the Dump text below throws.
                    listGlued.Add((Convert.ToInt32(aryTargetShapes.GetValue(j)), whichGluedShapes.ToString()));
                    var tShape = shp.ContainingPage.Shapes.get_ItemFromID((int)aryTargetShapes.GetValue(j));
                    (tShape.ID.ToString() + " - " + tShape.Name + " : " + tShape.Characters.Text.ToString() + (tShape.ContainingShape.ID == tShape.ContainingPageID ? "" : " of " + tShape.ContainingShape.ID.ToString() + " - " + tShape.ContainingShape.Name)).Dump(shp.ID.ToString() + " - " + shp.Name + (shp.ContainingShape.ID == shp.ContainingPageID ? "" : " of " + shp.ContainingShape.ID.ToString()) + " is glued as " + Enum.GetName(typeof(MsVisio.VisGluedShapesFlags), whichGluedShapes));
                    if (addToSelection)
                    {
                        // A hit inside a group is swapped for its direct containing shape before
                        // selecting, so the group is selected rather than the sub-shape.
                        if (tShape.ContainingShape.ID != 0) tShape = tShape.ContainingShape;
                        selection.Select(tShape, (short)MsVisio.VisSelectArgs.visSelect);
                    }
                }

                // With includeSubShapes, each sub-shape goes through GetGlued again with the same
                // flag. Its own sub-shapes are then searched by that call, so the whole tree is
                // covered.
                if (includeSubShapes)
                {
                    foreach (MsVisio.Shape shp_0 in shp.Shapes) //Includes the shape's own connections
                    {
                        var glued = GetGlued(shp_0, whichGluedShapes, category, selection, addToSelection, includeSubShapes);
                        if (glued.Count() > 0) listGlued.AddRange(glued);
                    }
                }
            });
            return listGlued;
        }


        /// <summary>
        /// Gets all connected given shape IDs
        /// </summary>
        public static void GetConnected(MsVisio.Shape shp, MsVisio.VisConnectedShapesFlags whichConnectedShapes, string category, MsVisio.Selection selection, bool addToSelection, bool includeSubShapes)
        {
            // Has no return value. Connected shapes are only traced through Dump and, when
            // addToSelection is true, added to the given selection.
            VisioThreadInvoker.Invoke(() =>
            {
                if (whichConnectedShapes.Equals(MsVisio.VisConnectedShapesFlags.visConnectedShapesAllNodes) || whichConnectedShapes.Equals(MsVisio.VisConnectedShapesFlags.visConnectedShapesIncomingNodes))
                {
                    GetDirectionConnected(shp, MsVisio.VisConnectedShapesFlags.visConnectedShapesIncomingNodes, category, selection, addToSelection, includeSubShapes);
                }
                if (whichConnectedShapes.Equals(MsVisio.VisConnectedShapesFlags.visConnectedShapesAllNodes) || whichConnectedShapes.Equals(MsVisio.VisConnectedShapesFlags.visConnectedShapesOutgoingNodes))
                {
                    GetDirectionConnected(shp, MsVisio.VisConnectedShapesFlags.visConnectedShapesOutgoingNodes, category, selection, addToSelection, includeSubShapes);
                }
            });
        }

        /// <summary>
        /// Queues this method to run on uiThread until operation is complete.
        /// </summary>
        static void GetDirectionConnected(MsVisio.Shape shp, MsVisio.VisConnectedShapesFlags whichConnectedShapes, string category, MsVisio.Selection selection, bool addToSelection, bool includeSubShapes)
        {
            // Connectors (1-D shapes) return at once, so only 2-D shapes report the nodes
            // connected to them.
            if (shp.OneD != 0)
                return;

            VisioThreadInvoker.Invoke(() =>
            {
                System.Array aryTargetIDs;

                // Returns the IDs of the 2-D shapes at the far ends of connectors attached to shp,
                // in the requested direction.
                aryTargetIDs = shp.ConnectedShapes(whichConnectedShapes, "");

                for (var j = aryTargetIDs.GetLowerBound(0); j <= aryTargetIDs.GetUpperBound(0); j++)
                {
                    MsVisio.Shape tShape = shp.ContainingPage.Shapes.get_ItemFromID((int)aryTargetIDs.GetValue(j));
                    (tShape.ID.ToString() + " - " + tShape.Name + " : " + tShape.Characters.Text.ToString() + " of " + tShape.ContainingShape.ID.ToString() + " - " + tShape.ContainingShape.Name).Dump(shp.ID.ToString() + " - " + shp.Name + " of " + shp.ContainingShape.ID.ToString() + " is connected as " + Enum.GetName(typeof(MsVisio.VisConnectedShapesFlags), whichConnectedShapes));
                    if (addToSelection)
                    {
                        // As in GetDirectionGlued, a shape inside a group is replaced by its
                        // direct containing shape before selecting.
                        if (tShape.ContainingShape.ID != 0) tShape = tShape.ContainingShape;
                        selection.Select(tShape, (short)MsVisio.VisSelectArgs.visSelect);
                    }
                }

                if (includeSubShapes)
                {
                    foreach (MsVisio.Shape shp_0 in shp.Shapes) //Includes the shape's own connections
                    {
                        // Sub-shapes go back through GetConnected, which dispatches by direction
                        // again for each one.
                        GetConnected(shp_0, whichConnectedShapes, category, selection, addToSelection, includeSubShapes);
                    }
                }

            });
        }


        /// <summary>
        /// Gets all shape IDs that are connected to a given shape
        /// </summary>
        public static List<(string, int, string, string)> GetShapeConnects(MsVisio.Shape shp, bool? outwardOnly = null, MsVisio.Selection selection = null, bool add1DToSelection = true, bool add2DToSelection = true, bool includeSubShapes = true)
        {
            // Each tuple is (cell name on this side, ID of the other sheet, "ToSheet" or
            // "FromSheet", cell name on the other side). For example, take connector 5 with BeginX
            // glued to shape 1 and EndX glued to shape 9. Calling this on shape 1 adds (shape 1's
            // cell, 5, "FromSheet", "BeginX"), then follows the connector and adds ("EndX", 9,
            // "ToSheet", shape 9's cell).
            var listToShapes = new List<(string, int, string, string)>();

            VisioThreadInvoker.Invoke(() =>
            {
                // Connects lists the glue where shp is the glued part, for example a connector's
                // ends. With outwardOnly true, only EndX is kept, which is the far end when
                // following from BeginX.
                foreach (MsVisio.Connect cn in shp.Connects)
                {
                    if (outwardOnly == true && !cn.FromCell.Name.Equals("EndX"))
                    { /*skip if outward only*/ continue; }

                    //found
                    if (cn.ToSheet != null)
                        listToShapes.Add((cn.FromCell.Name, cn.ToSheet.ID, "ToSheet", cn.ToCell.Name));
                }

                // FromConnects lists the glue made to shp by other sheets. outwardOnly null keeps
                // all of them, true keeps only connectors starting here, and false keeps only
                // connectors ending here.
                foreach (MsVisio.Connect cn in shp.FromConnects)
                {
                    if (outwardOnly == true && !cn.FromCell.Name.Equals("BeginX"))
                    { /*skip if outward only*/ continue; }
                    if (outwardOnly == false && !cn.FromCell.Name.Equals("EndX"))
                    { /*skip if inward only*/ continue; }

                    //found
                    if (cn.FromSheet != null)
                        listToShapes.Add((cn.ToCell.Name, cn.FromSheet.ID, "FromSheet", cn.FromCell.Name));

                    //keep following
                    if (cn.FromCell.Name.Equals("BeginX"))
                    {
                        // When a connector starts at this shape, recursion on the connector with
                        // outwardOnly true reaches what its EndX is glued to.
                        var connects = GetShapeConnects(cn.FromSheet, true, selection, add1DToSelection, add2DToSelection, includeSubShapes);
                        if (connects.Count() > 0) listToShapes.AddRange(connects);
                    }
                    else if (cn.FromCell.Name.Equals("EndX"))
                    {
                        // When a connector ends at this shape, recursion on the connector with
                        // outwardOnly false is used. On a connector, that keeps only EndX entries
                        // from its FromConnects.
                        var connects = GetShapeConnects(cn.FromSheet, false, selection, add1DToSelection, add2DToSelection, includeSubShapes);
                        if (connects.Count() > 0) listToShapes.AddRange(connects);
                    }
                }

                if (includeSubShapes)
                {
                    foreach (MsVisio.Shape shp_0 in shp.Shapes) //Includes the shape's own connections
                    {
                        // Sub-shapes are searched with outwardOnly false, so from them only
                        // connectors ending on them are listed and followed.
                        var connects = GetShapeConnects(shp_0, false, selection, add1DToSelection, add2DToSelection, includeSubShapes);
                        if (connects.Count() > 0) listToShapes.AddRange(connects);
                    }
                }
            });
            return listToShapes;
        }

        /// <summary>
        /// Gets the selected shapes, including sub-shapes of groups
        /// </summary>
        public static MsVisio.Selection GetSelection(MsVisio.Application app, out bool isSubShape)
        {
            // Returns the current selection. When the plain view of it is empty, a selection built
            // from the sub-shapes the user picked inside groups is returned instead. It returns
            // null when there is no drawing window or active page, and isSubShape reports whether
            // sub-shapes were used.
            isSubShape = false;
            MsVisio.Selection newSel = null;
            MsVisio.Selection sel = null;
            var subShapeSelected = false;

            if (app.ActiveWindow == null || !app.ActiveWindow.Type.Equals((short)MsVisio.VisWinTypes.visDrawing) || app.ActivePage == null)
            {
                isSubShape = false;
                return null;
            }

            VisioThreadInvoker.Invoke(() =>
            {
                // The empty selection is created with SkipSuper, so shapes added to it are kept as
                // picked, even inside groups.
                newSel = app.ActivePage.CreateSelection(MsVisio.VisSelectionTypes.visSelTypeEmpty, MsVisio.VisSelectMode.visSelModeSkipSuper, null);
                sel = app.ActiveWindow.Selection;
                // Pass 1 copies the top-level selected shapes. Each later pass runs only if newSel
                // is still empty, so the first pass that finds anything wins.
                sel.IterationMode = (short)(VisSelectMode.visSelModeSkipSuper | VisSelectMode.visSelModeSkipSub); //1280 
                if (sel.Count > 0 && newSel.Count == 0)
                {
                    foreach (MsVisio.Shape s in sel)
                    {
                        newSel.Select(s, (short)MsVisio.VisSelectArgs.visSelect);
                    }
                }
                // Pass 2 takes only sub-shapes and marks the result as a sub-shape selection.
                sel.IterationMode = (short)(VisSelectMode.visSelModeSkipSuper | VisSelectMode.visSelModeOnlySub); //2304
                if (sel.Count > 0 && newSel.Count == 0)
                {
                    foreach (MsVisio.Shape s in sel)
                    {
                        subShapeSelected = true;
                        newSel.Select(s, (short)MsVisio.VisSelectArgs.visSelect);
                    }
                }
                // Pass 3 takes everything while still skipping parent groups, which covers mixes
                // the first two passes did not match.
                sel.IterationMode = (short)(VisSelectMode.visSelModeSkipSuper); //256
                if (sel.Count > 0 && newSel.Count == 0)
                {
                    foreach (MsVisio.Shape s in sel)
                    {
                        subShapeSelected = true;
                        newSel.Select(s, (short)MsVisio.VisSelectArgs.visSelect);
                    }
                }
            });
            isSubShape = subShapeSelected;
            // sel is counted in its last iteration mode (SkipSuper). The built selection is
            // returned only when it holds more shapes; otherwise the window's own selection object
            // comes back.
            return newSel.Count > sel.Count ? newSel : sel;
        }

        /// <summary>
        /// Queues this method to run on uiThread until operation is complete.
        /// </summary>
        public static List<int> GetParentShapeIDs(MsVisio.Shape shape, List<int> lstIn)
        {
            // Appends the shape's containing groups to lstIn in place, nearest first, and returns
            // the same list. The caller's list is therefore changed too. Null shape returns the
            // list unchanged.
            List<int> lst = lstIn;
            if (shape == null) return lst;

            VisioThreadInvoker.Invoke(() =>
            {
                // ContainingShape ID 0 is the page sheet, so the climb stops at the top level. For
                // example, shape 12 in group 7 in group 3 appends 7, then 3.
                if (shape.ContainingShape != null && shape.ContainingShape.ID != 0)
                {
                    lst.Add(shape.ContainingShape.ID);
                    lst = VisioHelpers.GetParentShapeIDs(shape.ContainingShape, lst);
                }
            });
            return lst;
        }

        /// <summary>
        /// Fills one entry of the parallel arrays used by Visio's batch formula calls. The stream
        /// holds four shorts per cell (shape ID, section, row, cell) and the formulas array holds
        /// one string per cell. Errors such as an index past the array end are logged, not thrown.
        /// </summary>
        public static void FillSetFormulaArrays(Array SID_SRCStream, short shapeID, int index, short section, short row, short column, Array formulas, string formula)
        {
            try
            {
                // Entry index n occupies stream slots 4n to 4n+3. For example, index 2 writes
                // slots 8, 9, 10 and 11, and formulas[2]. The stream must therefore hold at least
                // 4*(n+1) items.
                SID_SRCStream.SetValue(shapeID, ((4 * index) + 0));
                SID_SRCStream.SetValue(section, ((4 * index) + 1));
                SID_SRCStream.SetValue(row, ((4 * index) + 2));
                SID_SRCStream.SetValue(column, ((4 * index) + 3));

                formulas.SetValue(formula, index);
            }
            catch (Exception ex)
            {
                Flogger.WriteError(Flogger.GetFlogDetail($"VisioHelper.FillSetFormulaArrays", ex));
            }
        }

        /// <summary>
        /// Same packing as FillSetFormulaArrays, for batch result reads. The units array takes one
        /// unit value per cell at the same index.
        /// </summary>
        public static void FillGetResultsArray(Array SID_SRCStream, short shapeID, int index, short section, short row, short column, Array unitsArray, object unit)
        {
            try
            {
                SID_SRCStream.SetValue(shapeID, ((4 * index) + 0));
                SID_SRCStream.SetValue(section, ((4 * index) + 1));
                SID_SRCStream.SetValue(row, ((4 * index) + 2));
                SID_SRCStream.SetValue(column, ((4 * index) + 3));

                unitsArray.SetValue(unit, index);
            }
            catch (Exception ex)
            {
                Flogger.WriteError(Flogger.GetFlogDetail($"VisioHelper.FillGetResultsArray", ex));
            }
        }

        /// <summary>
        /// Queues this method to run on uiThread until operation is complete.
        /// </summary>
        public static double GetGridSize(MsVisio.Page Page)
        {
            double gridSize = 0;
            VisioThreadInvoker.Invoke(() =>
            {
                try
                {
                    // Column 8 of the page's ruler and grid row, read in internal units. The
                    // result is 0 if the read fails.
                    gridSize = Page.PageSheet.get_CellsSRC((short)VisSectionIndices.visSectionObject, (short)VisRowIndices.visRowRulerGrid, 8).ResultIU;
                }
                catch (Exception ex)
                {
                    Flogger.WriteError(Flogger.GetFlogDetail($"VisioHelper.GetGridSize", ex));
                }
            });
            return gridSize;
        }

        /// <summary>
        /// Queues this method to run on uiThread until operation is complete.
        /// </summary>
        public static void GetPageSize(MsVisio.Page Page, out double width, out double height)
        {
            double vwidth = 0;
            double vheight = 0;
            VisioThreadInvoker.Invoke(() =>
            {
                // Width and height come from the page sheet in internal units. There is no try
                // block here, so a COM error is not logged by this method.
                vwidth = Page.PageSheet.get_CellsSRC((short)VisSectionIndices.visSectionObject, (short)VisRowIndices.visRowPage, (short)VisCellIndices.visPageWidth).ResultIU;
                vheight = Page.PageSheet.get_CellsSRC((short)VisSectionIndices.visSectionObject, (short)VisRowIndices.visRowPage, (short)VisCellIndices.visPageHeight).ResultIU;
            });
            width = vwidth;
            height = vheight;
        }

        /// <summary>
        /// Queues this method to run on uiThread until operation is complete.
        /// </summary>
        public static void GetPageMargins(MsVisio.Page Page, out double left, out double right, out double top, out double bottom)
        {
            double vleft = 0;
            double vright = 0;
            double vtop = 0;
            double vbottom = 0;
            VisioThreadInvoker.Invoke(() =>
            {
                // The four margins come from the print properties row, in internal units, and are
                // handed back through the out parameters after Invoke.
                vleft = Page.PageSheet.get_CellsSRC((short)VisSectionIndices.visSectionObject, (short)VisRowIndices.visRowPrintProperties, (short)VisCellIndices.visPrintPropertiesLeftMargin).ResultIU;
                vright = Page.PageSheet.get_CellsSRC((short)VisSectionIndices.visSectionObject, (short)VisRowIndices.visRowPrintProperties, (short)VisCellIndices.visPrintPropertiesRightMargin).ResultIU;
                vtop = Page.PageSheet.get_CellsSRC((short)VisSectionIndices.visSectionObject, (short)VisRowIndices.visRowPrintProperties, (short)VisCellIndices.visPrintPropertiesTopMargin).ResultIU;
                vbottom = Page.PageSheet.get_CellsSRC((short)VisSectionIndices.visSectionObject, (short)VisRowIndices.visRowPrintProperties, (short)VisCellIndices.visPrintPropertiesBottomMargin).ResultIU;
            });
            left = vleft;
            right = vright;
            top = vtop;
            bottom = vbottom;
        }


        /// <summary>
        /// Queues this method to run on uiThread until operation is complete.
        /// </summary>
        public static bool PageExists(MsVisio.Document document, string pageName)
        {
            // A null document or empty name gives false without touching Visio.
            if (document == null || string.IsNullOrEmpty(pageName))
            {
                return false;
            }

            var exists = false;
            VisioThreadInvoker.Invoke(() =>
            {
                foreach (Page pge in document.Pages)
                {
                    // A page matches on either its local or its universal name, ignoring case. The
                    // loop keeps going after a match, unlike PageNameExists.
                    if (pge.Name.Equals(pageName, StringComparison.OrdinalIgnoreCase) || pge.NameU.Equals(pageName, StringComparison.OrdinalIgnoreCase))
                    {
                        exists = true;
                    }
                }
            });
            return exists;
        }


        /// <summary>
        /// Queues this method to run on uiThread until operation is complete.
        /// </summary>
        public static void SetActivePage(MsVisio.Page page)
        {
            VisioThreadInvoker.Invoke(() =>
            {
                // Only a drawing window's page is switched. A page whose UIVisibility formula
                // contains GUARD( is never made the window's page.
                var win = page.Application.ActiveWindow;
                if (win.Type.Equals((short)VisDocumentTypes.visTypeDrawing))
                {
                    var uiVisibilityFormula = page.PageSheet.CellsU["UIVisibility"].FormulaU;
                    if (!uiVisibilityFormula.Contains("GUARD(")) win.Page = page;
                }
            });
        }

        /// <summary>
        /// Queues this method to run on uiThread until operation is complete.
        /// </summary>
        public static void SetPageInvisible(MsVisio.Page page)
        {
            VisioThreadInvoker.Invoke(() =>
            {
                // Writes 1 to the page's UIVisibility. This is done only in a drawing window, and
                // only when the current formula is not guarded.
                if (page.Application.ActiveWindow.Type.Equals((short)VisDocumentTypes.visTypeDrawing) && !page.PageSheet.CellsU["UIVisibility"].FormulaU.Contains("GUARD(")) page.PageSheet.CellsU["UIVisibility"].FormulaU = "=1";
            });
        }

        /// <summary>
        /// Queues this method to run on uiThread until operation is complete.
        /// </summary>
        public static bool PageNameExists(MsVisio.Document document, string pageName)
        {
            // Same matching as PageExists, but it stops at the first match.
            if (document == null || string.IsNullOrEmpty(pageName))
            {
                return false;
            }

            var exists = false;
            VisioThreadInvoker.Invoke(() =>
            {
                foreach (MsVisio.Page docPage in document.Pages)
                {
                    if (docPage.Name.Equals(pageName, StringComparison.OrdinalIgnoreCase) || docPage.NameU.Equals(pageName, StringComparison.OrdinalIgnoreCase))
                    {
                        exists = true;
                        // This return leaves the lambda, and so the page loop, as soon as a page
                        // matches.
                        return;
                    }
                }
            });

            return exists;
        }

        /// <summary>
        /// Queues this method to run on uiThread until operation is complete.
        /// </summary>
        public static bool MasterExists(MsVisio.Document document, string mstName, bool copyIfnot = false, string stencilNameToCopyFrom = "")
        {
            // An empty master name or null document gives false. A null mstName throws here,
            // before the check.
            if (mstName.Length.Equals(0) || document == null) return false;
            var exists = false;
            VisioThreadInvoker.Invoke(() =>
            {
                try
                {
                    foreach (MsVisio.Master mst in document.Masters)
                    {
                        // First search: the document's own masters, by local or universal name,
                        // ignoring case.
                        if (mst.Name.ToUpper().Equals(mstName.ToUpper()) || mst.NameU.ToUpper().Equals(mstName.ToUpper()))
                        {
                            exists = true;
                            break;
                        }
                    }
                    if (!exists)
                    {
                        // Second search: an open document whose name equals stencilNameToCopyFrom,
                        // ignoring case. A matching master is copied into the document's masters
                        // with Drop at (0, 0).
                        foreach (MsVisio.Document doc in document.Application.Documents)
                        {
                            if (doc.Name.ToLower() == stencilNameToCopyFrom.ToLower())
                            {
                                foreach (MsVisio.Master mst in doc.Masters)
                                {
                                    if (mst.Name.ToUpper().Equals(mstName.ToUpper()) || mst.NameU.ToUpper().Equals(mstName.ToUpper()))
                                    {
                                        document.Masters.Drop(mst, 0, 0);
                                        exists = true;
                                        break;
                                    }
                                }
                            }
                            if (exists) break;
                        }
                    }
                    //stencil might not be opened
                    if (!exists & copyIfnot)
                    {
                        var stencilPath = "";
                        if (document.Application.MyShapesPath.Length > 0)
                        {
                            // EnumDirectories expands a path list into the individual folders to
                            // check for a file with the stencil's name.
                            document.Application.EnumDirectories(document.Application.MyShapesPath, out Array myShapesPaths);
                            foreach (var dir in myShapesPaths)
                            {
                                stencilPath = Path.Combine((string)dir, stencilNameToCopyFrom);
                                if (File.Exists(stencilPath))
                                {
                                    // A stencil found this way is opened docked, and both outcomes
                                    // of DropMaster end the folder search.
                                    var stencil = document.Application.Documents.OpenEx(stencilPath, (short)VisOpenSaveArgs.visOpenDocked);
                                    var result = DropMaster(document, stencil, mstName);
                                    exists = result;
                                    if (!result) break;
                                    else break;
                                }
                            }
                        }
                        // stencilPath holds the last path tried, so the next folder list is only searched
                        // when no file was found.
                        if (!File.Exists(stencilPath))
                        {
                            if (document.Application.StencilPaths.Length > 0)
                            {
                                document.Application.EnumDirectories(document.Application.StencilPaths, out Array myShapesPaths);
                                foreach (var dir in myShapesPaths)
                                {
                                    stencilPath = Path.Combine((string)dir, stencilNameToCopyFrom);
                                    if (File.Exists(stencilPath))
                                    {
                                        var stencil = document.Application.Documents.OpenEx(stencilPath, (short)VisOpenSaveArgs.visOpenDocked);
                                        var result = DropMaster(document, stencil, mstName);
                                        exists = result;
                                        if (!result)
                                            break;
                                        else break;
                                    }
                                }
                            }
                        }
                        // The location of this assembly is the last place looked; the file may be
                        // directly in that folder or in its Resources subfolder.
                        var codeBaseUri = new Uri(Assembly.GetExecutingAssembly().CodeBase);
                        var dirPath = new FileInfo(codeBaseUri.LocalPath).Directory.FullName;
                        if (!File.Exists(stencilPath))
                        {
                            stencilPath = Path.Combine(dirPath, stencilNameToCopyFrom);
                            if (!File.Exists(stencilPath))
                            {
                                stencilPath = Path.Combine(dirPath, "Resources", stencilNameToCopyFrom);
                            }
                        }
                        // The last-resort stencil is opened hidden. It is closed again only when
                        // the master was not found in it.
                        if (!exists && File.Exists(stencilPath))
                        {
                            var stencil = document.Application.Documents.OpenEx(stencilPath, (short)VisOpenSaveArgs.visOpenHidden);
                            var result = DropMaster(document, stencil, mstName);
                            if (!result)
                                stencil.Close();
                            exists = result;
                        }
                    }
                }
                catch (Exception ex)
                {
                    var msg = $"mstName={mstName}";
                    Flogger.WriteError(Flogger.GetFlogDetail($"VisioHelper.MasterExists [{msg}]", ex));
                }
            });
            return exists;
        }

        /// <summary>
        /// Queues this method to run on uiThread until operation is complete.
        /// </summary>
        private static bool DropMaster(MsVisio.Document dwgDocument, MsVisio.Document stnDocument, string mstName)
        {

            // Copies the first master in the stencil whose local or universal name matches
            // (ignoring case) into the drawing's masters. Returns whether one was copied.
            if (dwgDocument == null || stnDocument == null || mstName.Length.Equals(0)) return false;
            var result = false;
            VisioThreadInvoker.Invoke(() =>
            {
                foreach (MsVisio.Master mst in stnDocument.Masters)
                {
                    if (mst.Name.ToUpper().Equals(mstName.ToUpper()) || mst.NameU.ToUpper().Equals(mstName.ToUpper()))
                    {
                        dwgDocument.Masters.Drop(mst, 0, 0);
                        result = true;
                        break;
                    }
                }
            });
            return result;
        }

        /// <summary>
        /// Queues this method to run on uiThread until operation is complete.
        /// </summary>
        public static MsVisio.Master GetMasterByName(MsVisio.Document document, string stencilName, string masterName)
        {
            MsVisio.Master master = null;
            try
            {
                VisioThreadInvoker.Invoke(() =>
                {
                    // Only docked stencils of the active window are searched, and the stencil name
                    // must match exactly, including case.
                    foreach (MsVisio.Document stencil in GetDockedStencils(document))
                    {
                        if (stencil.Name.Equals(stencilName))
                        {
                            try
                            {
                                // MasterExists is run on the stencil itself. With copying off, it
                                // only checks that the stencil holds the master.
                                if (MasterExists(stencil, masterName, false, ""))
                                {
                                    // ItemU looks the master up by its universal name; a failure
                                    // here is logged by the inner catch.
                                    master = stencil.Masters.ItemU[masterName];
                                }
                                else
                                {
                                    Flogger.WriteDiagnostic(Flogger.GetFlogDetail($"VisioHelpers.GetMasterByName - Master {masterName} not found in stencil {stencil.Name}", null));
                                }
                            }
                            catch (Exception ex)
                            {
                                Flogger.WriteError(Flogger.GetFlogDetail($"VisioHelpers.GetMasterByName - Select Master", ex));
                            }
                            // The search ends at the first stencil whose name matches, whether or
                            // not the master was found in it.
                            return;
                        }
                        if (master != null) break; //foreach                       
                    }
                });
            }
            catch (Exception ex)
            {
                Flogger.WriteError(Flogger.GetFlogDetail($"VisioHelpers.GetMasterByName", ex));
            }
            return master;
        }

        /// <summary>
        /// Queues this method to run on uiThread until operation is complete.
        /// </summary>
        public static bool AddUserCell(MsVisio.Shape addedToShape, string localRowName, string rowNameU, string prompt, string value)
        {
            // Finds or creates the User row and writes its prompt and value. Returns true when no
            // exception occurred and false for a null shape or any logged failure.
            var rowIndex = (short)-1;
            var returnValue = false;
            if (addedToShape == null)
                return false;

            VisioThreadInvoker.Invoke(() =>
            {
                try
                {
                    // The User section is created first if needed, because AddNamedRow needs the
                    // section to exist.
                    if ((addedToShape.get_SectionExists((short)VisSectionIndices.visSectionUser, 0) == 0))
                        addedToShape.AddSection((short)VisSectionIndices.visSectionUser);

                    // The row is looked up by universal name first, then by local name. A new row
                    // is added only when neither exists, so calling twice with the same name
                    // updates the row instead of adding another.
                    if (addedToShape.get_CellExistsU($"User.{localRowName}", 0) != 0)
                        rowIndex = addedToShape.CellsU[$"User.{localRowName}"].Row;
                    else if (addedToShape.get_CellExists($"User.{localRowName}", 0) != 0)
                        rowIndex = addedToShape[$"User.{localRowName}"].Row;
                    else
                        rowIndex = addedToShape.AddNamedRow((short)VisSectionIndices.visSectionUser, localRowName, 0);

                    MsVisio.Cell cell;
                    cell = addedToShape.get_CellsSRC((short)VisSectionIndices.visSectionUser, rowIndex, (short)VisCellIndices.visUserPrompt);
                    // A leading '=' means the prompt is a formula. Other text is written as a
                    // quoted string, and an empty prompt leaves the existing one alone.
                    if (prompt.StartsWith("="))
                    {
                        UpdateCell(cell, prompt);
                    }
                    else if (prompt.Length > 0)
                    {
                        SetCellValueToString(cell, prompt);
                    }

                    cell = addedToShape.get_CellsSRC((short)VisSectionIndices.visSectionUser, rowIndex, (short)VisCellIndices.visUserValue);
                    // The value follows the same rule. For example, "=Width*2" is written as a
                    // formula, and "abc" is written as a string through SetCellValueToString.
                    if (value.StartsWith("="))
                    {
                        UpdateCell(cell, value);
                    }
                    else if (value.Length > 0)
                    {
                        SetCellValueToString(cell, value);
                    }

                    if (((rowNameU != null) && (localRowName != rowNameU)))
                    {
                        if ((rowNameU.Length > 0))
                        {
                            // Only set when a different, non-empty universal name is given. It is
                            // set through the value cell, which belongs to the same row.
                            cell.RowNameU = rowNameU;
                        }
                    }
                    returnValue = true;
                }
                catch (Exception ex)
                {
                    var msg = $"{addedToShape.Name}.{localRowName} : prompt={prompt}, value={value}";
                    Flogger.WriteError(Flogger.GetFlogDetail($"VisioHelper.AddUserCell [{msg}]", ex));
                }
            });
            return returnValue;
        }

        /// <summary>
        /// Gets the names and formulas of all user cells of the shape.
        /// </summary>
        public static List<(string, string)> GetAllUserCellFormulas(MsVisio.Shape shape, bool stripUserFromName = true)
        {
            // Runs on the caller's thread with no Invoke and no error handling, unlike the Data
            // and Controls readers.
            List<(string, string)> lst = new List<(string, string)>();
            for (short i = 0; i < shape.get_RowCount((short)VisSectionIndices.visSectionUser); i++)
            {
                // Column 0 of a User row is its value cell, so cell.Name is "User.<row>".
                Microsoft.Office.Interop.Visio.Cell cell = shape.get_CellsSRC((short)VisSectionIndices.visSectionUser, i, 0); //take row name
                if (cell != null)
                {
                    // Trim removes every leading and trailing double quote, so a stored string
                    // formula comes back as bare text. For example, "\"abc\"" gives abc.
                    lst.Add((stripUserFromName ? cell.Name.Replace("User.", "") : cell.Name, cell.FormulaU.Trim(new char[] { '"' })));
                }
            }
            return lst;
        }

        /// <summary>
        /// Queues this method to run on uiThread until operation is complete.
        /// </summary>
        public static List<(string, string, string)> GetAllDataFormulas(MsVisio.Shape shape, bool stripPropFromName = true)
        {
            // Each tuple is (row name, value formula, format formula), with surrounding quotes
            // trimmed from both formulas.
            List<(string, string, string)> dataCells = new List<(string, string, string)>();
            VisioThreadInvoker.Invoke(() =>
            {
                {
                    for (short i = 0; i < shape.get_RowCount((short)VisSectionIndices.visSectionProp); i++)
                    {
                        Microsoft.Office.Interop.Visio.Cell cell = shape.get_CellsSRC((short)VisSectionIndices.visSectionProp, i, (short)VisCellIndices.visCustPropsValue); //take value
                        Microsoft.Office.Interop.Visio.Cell formatCell = shape.get_CellsSRC((short)VisSectionIndices.visSectionProp, i, (short)VisCellIndices.visCustPropsFormat); //take format
                        if (cell != null)
                        {
                            // With stripping on, the name is the cell name without "Prop."; with
                            // it off, RowName gives the row's local name.
                            dataCells.Add((stripPropFromName ? cell.Name.Replace("Prop.", "") : cell.RowName, cell.FormulaU.Trim(new char[] { '"' }), formatCell.FormulaU.Trim(new char[] { '"' })));
                        }
                    }
                }
            });
            return dataCells;
        }

        /// <summary>
        /// Queues this method to run on uiThread until operation is complete.
        /// </summary>
        public static List<(string, string, string)> GetAllControlsFormulas(MsVisio.Shape shape, bool stripControlFromName = true)
        {
            // Each tuple is (row name, X formula, Y formula) for every row of the Controls
            // section.
            List<(string, string, string)> controlCells = new List<(string, string, string)>();
            VisioThreadInvoker.Invoke(() =>
            {
                {
                    for (short i = 0; i < shape.get_RowCount((short)VisSectionIndices.visSectionControls); i++)
                    {
                        Microsoft.Office.Interop.Visio.Cell cell = shape.get_CellsSRC((short)VisSectionIndices.visSectionControls, i, (short)VisCellIndices.visCtlX); //take X
                        Microsoft.Office.Interop.Visio.Cell yCell = shape.get_CellsSRC((short)VisSectionIndices.visSectionControls, i, (short)VisCellIndices.visCtlY); //take Y
                        if (cell != null)
                        {
                            controlCells.Add((stripControlFromName ? cell.Name.Replace("Controls.", "") : cell.RowName, cell.FormulaU.Trim(new char[] { '"' }), yCell.FormulaU.Trim(new char[] { '"' })));
                        }
                    }
                }
            });
            return controlCells;
        }


        /// <summary>
        /// Queues this method to run on uiThread until operation is complete.
        /// </summary>
        public static bool AddCustomProperty(MsVisio.Shape addedToShape, string localRowName, string rowNameU, string labelName, MsVisio.VisCellVals propType, string format, string prompt, string askOnDrop, string hidden, string sortKey)
        {
            // Creates or updates a Prop row. Unlike AddUserCell, the prompt, label, format and
            // sort key are always written, so an empty string writes an empty quoted value rather
            // than leaving the old one.
            var rowIndex = (short)-1;
            var returnValue = false;
            if (addedToShape == null) return false;

            VisioThreadInvoker.Invoke(() =>
            {
                try
                {
                    if (addedToShape.get_SectionExists((short)VisSectionIndices.visSectionProp, 0) == 0)
                        addedToShape.AddSection((short)VisSectionIndices.visSectionProp);
                    // Only the universal name is checked here; if it is missing, a new named row
                    // is added.
                    if (addedToShape.get_CellExistsU($"Prop.{localRowName}", 0) != 0)
                        rowIndex = addedToShape.CellsU[$"Prop.{localRowName}"].Row;
                    else
                        rowIndex = addedToShape.AddNamedRow((short)VisSectionIndices.visSectionProp, localRowName, 0);

                    MsVisio.Cell cell;
                    cell = addedToShape.get_CellsSRC((short)VisSectionIndices.visSectionProp, rowIndex, (short)VisCellIndices.visCustPropsPrompt);
                    if (prompt.StartsWith("="))
                    {
                        UpdateCell(cell, prompt);
                    }
                    else
                    {
                        SetCellValueToString(cell, prompt);
                    }
                    if (((rowNameU != null) && (localRowName != rowNameU)))
                        if ((rowNameU.Length > 0))
                            cell.RowNameU = rowNameU;

                    cell = addedToShape.get_CellsSRC((short)VisSectionIndices.visSectionProp, rowIndex, (short)VisCellIndices.visCustPropsLabel);
                    if (labelName.StartsWith("="))
                    {
                        UpdateCell(cell, labelName);
                    }
                    else
                    {
                        SetCellValueToString(cell, labelName);
                    }
                    cell = addedToShape.get_CellsSRC((short)VisSectionIndices.visSectionProp, rowIndex, (short)VisCellIndices.visCustPropsFormat);
                    if (format.StartsWith("="))
                    {
                        UpdateCell(cell, format);
                    }
                    else
                    {
                        SetCellValueToString(cell, format);
                    }
                    cell = addedToShape.get_CellsSRC((short)VisSectionIndices.visSectionProp, rowIndex, (short)VisCellIndices.visCustPropsSortKey);
                    if (sortKey.StartsWith("="))
                    {
                        UpdateCell(cell, sortKey);
                    }
                    else
                    {
                        SetCellValueToString(cell, sortKey);
                    }
                    cell = addedToShape.get_CellsSRC((short)VisSectionIndices.visSectionProp, rowIndex, (short)VisCellIndices.visCustPropsType);
                    // The type cell gets the enum's integer value as a formula.
                    UpdateCell(cell, $"={(int)propType}");
                    cell = addedToShape.get_CellsSRC((short)VisSectionIndices.visSectionProp, rowIndex, (short)VisCellIndices.visCustPropsInvisible);
                    if (hidden.StartsWith("="))
                    {
                        UpdateCell(cell, hidden);
                    }
                    else
                    {
                        // Calling ToString with a culture on a string returns the same string, so
                        // hidden and askOnDrop go through unchanged.
                        SetCellValueToString(cell, hidden.ToString(CultureInfo.InvariantCulture));
                    }
                    cell = addedToShape.get_CellsSRC((short)VisSectionIndices.visSectionProp, rowIndex, (short)VisCellIndices.visCustPropsAsk);
                    if (askOnDrop.StartsWith("="))
                    {
                        UpdateCell(cell, askOnDrop);
                    }
                    else
                    {
                        SetCellValueToString(cell, askOnDrop.ToString(CultureInfo.InvariantCulture));
                    }

                    cell = addedToShape.get_CellsSRC((short)VisSectionIndices.visSectionProp, rowIndex, (short)VisCellIndices.visCustPropsValue);
                    // For that type, an empty value formula is given an empty string literal, so
                    // the value cell holds a string rather than no formula. An existing value is
                    // never overwritten here.
                    if ((propType.Equals(MsVisio.VisCellVals.visXFormResizeDontCare)))
                    {
                        if (cell.FormulaU.Length.Equals(0))
                        {
                            SetCellValueToString(cell, "");
                        }
                    }
                    returnValue = true;
                }
                catch (Exception ex)
                {
                    var msg = $"{addedToShape.Name}.{localRowName} : labelName={labelName}, propType={propType}, format={format}, prompt={prompt}, askOnDrop={askOnDrop}, hidden={hidden}, sortKey{sortKey}";
                    Flogger.WriteError(Flogger.GetFlogDetail($"VisioHelper.AddCustomProperty [{msg}]", ex));
                }
            });
            return returnValue;
        }

        /// <summary>
        /// Turns plain text into a formula string with StringToFormulaString, then writes it with
        /// UpdateCell. Errors pass straight to the caller.
        /// </summary>
        private static void SetCellValueToString(MsVisio.Cell formulaCell, string newValue)
        {
            try
            {
                UpdateCell(formulaCell, StringToFormulaString.StringToFormulaForString(newValue));
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Queues this method to run on uiThread until operation is complete.
        /// Returns true if the cell was changed, otherwise null
        /// </summary>
        public static bool? UpdateCell(MsVisio.Cell cell, string formula)
        {
            // One-argument form: the same text is both compared and written.
            return UpdateCell(cell, formula, formula);
        }

        /// <summary>
        /// Queues this method to run on uiThread until operation is complete.
        /// Returns true if the cell was changed, otherwise null
        /// </summary>
        public static bool? UpdateCell(MsVisio.Cell cell, string testFormula, string formula)
        {
            // The result stays null unless a write happened, so callers get null (not false) both
            // for "no change needed" and for a logged failure.
            bool? result = null;
            VisioThreadInvoker.Invoke(() =>
            {
                try
                {
                    // With a leading '=', the current formula gets an '=' prefix and both sides
                    // are compared ignoring case. "=0" and "=false" count as the same. For
                    // example, a cell holding FALSE and a test of "=0" is left alone.
                    if (testFormula.StartsWith("="))
                    {
                        var currentFormulaText = ("=" + cell.FormulaU).ToLower();
                        var updatedFormulaText = testFormula.ToLower();
                        if (currentFormulaText != updatedFormulaText && !((currentFormulaText.Equals("=0") || currentFormulaText.Equals("=false")) && (updatedFormulaText.Equals("=0") || updatedFormulaText.Equals("=false"))))
                        {
                            // FormulaForceU writes even when the current formula is guarded.
                            cell.FormulaForceU = formula ?? "";
                            result = true;
                        }
                    }
                    else
                    {
                        // Without '=', the raw formulas are compared ignoring case, and the '=' is
                        // added on write. For example, a cell holding 5 and a formula "5" is not
                        // rewritten.
                        if (cell.FormulaU.ToLower() != testFormula.ToLower())
                        {
                            cell.FormulaForceU = "=" + (formula ?? "");
                            result = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    var msg = "";
                    // The log message names the master or the page that holds the cell, followed
                    // by the shape and cell, so a failure can be traced.
                    if (cell.Shape.ContainingPage == null)
                    {
                        msg = cell.Shape.ContainingMaster.Name;
                    }
                    else
                    {
                        msg = cell.Shape.ContainingPage.Name;
                    }
                    msg = $"{ msg }/{ cell.Shape.Name} : {cell.Name} = {formula}";
                    Flogger.WriteError(Flogger.GetFlogDetail($"VisioHelper.UpdateCell [{msg}]", ex));
                }
            });
            return result;
        }

        /// <summary>
        /// Queues this method to run on uiThread until operation is complete.
        /// </summary>
        static public bool UpdateShapeCellSRC(MsVisio.Shape shp, short sect, short row, short column, string formula)
        {
            // A null shape or one whose Stat is not normal (such as a deleted shape) gives false
            // without any Visio calls.
            if (shp == null || shp.Stat != (short)VisShapeStatuses.visStatNormal) return false;
            bool done = false;
            VisioThreadInvoker.Invoke(() =>
            {
                // Section, row and cell are checked in turn. Any one missing gives false, because
                // this method never creates rows.
                if (shp.get_SectionExists(sect, 0) != 0)
                {
                    if (shp.get_RowExists(sect, row, 0) == 0)
                    {
                        done = false;
                        return;
                    }
                    else
                    {
                        if (shp.get_CellsSRCExists(sect, row, column, 0).Equals((short)0))
                        {
                            done = false;
                            return;
                        }
                        else
                        {
                            try
                            {
                                // A rejected formula is swallowed by the empty catch, leaving done
                                // false.
                                shp.get_CellsSRC(sect, row, column).FormulaForceU = formula;
                                done = true;
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
            });
            return done;
        }

        /// <summary>
        /// Queues this method to run on uiThread until operation is complete.
        /// </summary>
        public static bool LayerExists(MsVisio.Page pag, string layerName)
        {
            if (pag == null || layerName.Length.Equals(0)) return false;

            var result = false;
            VisioThreadInvoker.Invoke(() =>
            {
                // Matches a page layer by local or universal name, ignoring case.
                foreach (Layer lay in pag.Layers)
                {
                    if (lay.Name.Equals(layerName, StringComparison.OrdinalIgnoreCase) || lay.NameU.Equals(layerName, StringComparison.OrdinalIgnoreCase))
                    {
                        result = true;
                        return;
                    }
                };
            });
            return result;
        }

        /// <summary>
        /// Queues this method to run on uiThread until operation is complete.
        /// </summary>
        public static void SetLayerVisibility(MsVisio.Page pag, string layerName, bool visible)
        {
            if (pag == null || layerName.Length.Equals(0)) return;
            short sectionLayer = (short)VisSectionIndices.visSectionLayer;
            var found = false;
            VisioThreadInvoker.Invoke(() =>
            {
                foreach (Layer lay in pag.Layers)
                {
                    if (lay.Name.Equals(layerName, StringComparison.OrdinalIgnoreCase) || lay.NameU.Equals(layerName, StringComparison.OrdinalIgnoreCase))
                    {
                        // Layer.Index counts from 1 while rows in the layer section count from 0,
                        // hence the −1. Both the visible and the print cells get the same value.
                        pag.PageSheet.get_CellsSRC(sectionLayer, (short)(lay.Index - 1), (short)MsVisio.VisCellIndices.visLayerVisible).FormulaU = visible ? "=1" : "=0"; //Visible - 4
                        pag.PageSheet.get_CellsSRC(sectionLayer, (short)(lay.Index - 1), (short)MsVisio.VisCellIndices.visLayerPrint).FormulaU = visible ? "=1" : "=0"; //Printable - 5

                        //use this to force redraw
                        var sel = pag.CreateSelection(VisSelectionTypes.visSelTypeByLayer, (VisSelectMode)0, layerName);
                        if (sel.Count > 0)
                        {
                            foreach (var s in sel)
                            {
                                var l = ((Shape)s).CellsU["LinePattern"].FormulaU;
                            }
                        }
                        found = true;
                        // Only the first matching layer is changed.
                        return;
                    };
                    if (found) return;
                }
            });
        }

        /// <summary>
        /// Queues this method to run on uiThread until operation is complete.
        /// </summary>
        public static bool GetLayerVisibility(MsVisio.Page pag, string layerName)
        {
            if (pag == null || layerName.Length.Equals(0)) return false;

            var result = false;
            VisioThreadInvoker.Invoke(() =>
            {
                foreach (Layer lay in pag.Layers)
                {
                    if (lay.Name.Equals(layerName, StringComparison.OrdinalIgnoreCase) || lay.NameU.Equals(layerName, StringComparison.OrdinalIgnoreCase))
                    {
                        // The visible cell's value is turned into an integer and then into a bool,
                        // so any non-zero value reads as visible. If more than one layer matches,
                        // the last one wins.
                        result = Convert.ToBoolean(Convert.ToInt32(lay.CellsC[(short)MsVisio.VisCellIndices.visLayerVisible].ResultIU));
                    }
                };
            });
            return result;
        }

        /// <summary>
        /// Queues this method to run on uiThread until operation is complete.
        /// </summary>
        public static string GetTextFromShapeOnLayer(MsVisio.Page page, string layerName, int index)
        {
            string text = "";
            VisioThreadInvoker.Invoke(() =>
            {
                // index counts from 1, as Visio selections do, and the test allows values up to
                // the selection count. For example, with 3 shapes on the layer, index 3 reads the
                // third shape's text.
                if (LayerExists(page, layerName))
                {
                    var sel = page.CreateSelection(MsVisio.VisSelectionTypes.visSelTypeByLayer, MsVisio.VisSelectMode.visSelModeSkipSuper, page.Layers[layerName]);
                    if (sel.Count > index - 1)
                    {
                        text = (sel[index].Text);
                    }
                }
            });
            return text;
        }

        /// <summary>
        /// Queues this method to run on uiThread until operation is complete.
        /// </summary>
        public static string GetUserCellFromShapeOnLayer(MsVisio.Page page, string layerName, string shapeText, string cellName)
        {
            string text = "";
            VisioThreadInvoker.Invoke(() =>
            {
                if (LayerExists(page, layerName))
                {
                    var sel = page.CreateSelection(MsVisio.VisSelectionTypes.visSelTypeByLayer, MsVisio.VisSelectMode.visSelModeSkipSuper, page.Layers[layerName]);
                    foreach (MsVisio.Shape s in sel)
                    {
                        // The first shape whose text matches (ignoring case) decides the result.
                        // If it lacks the User cell, the search stops and "" is returned, even if
                        // a later shape would have it.
                        if (s.Text.Equals(shapeText, StringComparison.OrdinalIgnoreCase))
                        {
                            if (s.get_CellExistsU($"User.{cellName}", 0) == 0)
                                break; //foreach

                            text = s.CellsU[$"User.{cellName}"].get_ResultStrU("");
                            return;
                        }
                    }
                }
            });
            return text;
        }

        /// <summary>
        /// Queues this method to run on uiThread until operation is complete.
        /// </summary>
        public static bool OnLayer(MsVisio.Shape shape, string layerName)
        {
            if (shape == null || layerName.Length.Equals(0)) return false;

            var result = false;
            VisioThreadInvoker.Invoke(() =>
            {
                // A shape's layers count from 1 up to LayerCount; any matching name sets the
                // result.
                for (short i = 1; i <= shape.LayerCount; i++)
                {
                    var lay = shape.get_Layer(i);
                    if (lay.Name.Equals(layerName, StringComparison.OrdinalIgnoreCase) || lay.NameU.Equals(layerName, StringComparison.OrdinalIgnoreCase))
                    {
                        result = true;

                    }
                };
            });
            return result;
        }
        /// <summary>
        /// Queues this method to run on uiThread until operation is complete.
        /// </summary>
        public static bool IsValidDoc(MsVisio.Document document)
        {
            if (document == null) return false;

            // A cached answer is returned without any Visio call. Only ClearStaticCaches lets a
            // changed document be judged again.
            if (DocumentValidationCache.TryGetValue(document, out bool isValid))
                return isValid;

            VisioThreadInvoker.Invoke(() =>
            {
                // A document counts as valid only if all three hold: it is a drawing, its document
                // sheet has the User.AVT cell, and it contains a master with exactly the name
                // given here. The name comparison is case-sensitive.
                isValid = document.Type == (short)VisDocumentTypes.visTypeDrawing &&
                          document.DocumentSheet.get_CellExistsU("User.AVT", 0) != 0 &&
                          document.Masters.Cast<MsVisio.Master>().Any(master => master.Name.Equals("Peltelin Border"));
            });

            DocumentValidationCache[document] = isValid;
            return isValid;
        }

        /// <summary>
        /// Queues this method to run on uiThread until operation is complete.
        /// </summary>
        public static string GetTemplateName(MsVisio.Document document)
        {
            if (document == null) return "";

            string result = "";
            VisioThreadInvoker.Invoke(() =>
            {
                // Returns the string result of User.AVT on the document sheet, or "" when that
                // cell is missing.
                if (document.DocumentSheet.get_CellExistsU("User.AVT", 0) != 0) result = document.DocumentSheet.CellsU["User.AVT"].get_ResultStrU("");
            });
            return result;
        }

        /// <summary>
        /// Queues this method to run on uiThread until operation is complete.
        /// </summary>
        public static string GetTemplateName(MsVisio.Page page)
        {
            if (page == null) return "";

            string result = "";
            VisioThreadInvoker.Invoke(() =>
            {
                // Same read as the Document overload, reached through the page's document.
                if (page.Document.DocumentSheet.get_CellExistsU("User.AVT", 0) != 0) result = page.Document.DocumentSheet.CellsU["User.AVT"].get_ResultStrU("");
            });
            return result;
        }

        /// <summary>
        /// Queues this method to run on uiThread until operation is complete.
        /// </summary>
        public static bool SetUserCell(MsVisio.Shape shape, string cellName, string cellPrompt, string cellFormula)
        {
            if (shape == null) return false;
            var changed = false;
            VisioThreadInvoker.Invoke(() =>
            {
                // A missing cell is created through AddUserCell, which is given the formula with a
                // leading '=' so that it is written as a formula.
                if (shape.get_CellExistsU($"User.{cellName}", 0) == 0)
                {
                    changed = AddUserCell(shape, cellName ?? "", cellName ?? "", cellPrompt ?? "", "=" + cellFormula);
                }
                else if (shape.CellsU[$"User.{cellName}"].FormulaU != cellFormula)
                {
                    shape.CellsU[$"User.{cellName}"].FormulaU = "=" + cellFormula;
                    changed = true;
                }
            });
            return changed;
        }


        /// <summary>
        /// Queues this method to run on uiThread until operation is complete.
        /// </summary>
        public static List<Document> GetDockedStencils(MsVisio.Document doc)
        {
            Array dockedStencilNames;
            var lstDocs = new List<Document>();
            VisioThreadInvoker.Invoke(() =>
            {
                // DockedStencils fills the array with the docked stencils' full file names for the
                // active window.
                doc.Application.ActiveWindow.DockedStencils(out dockedStencilNames);
                for (int i = dockedStencilNames.GetLowerBound(0); i <= dockedStencilNames.GetUpperBound(0); i++)
                {
                    // Each name is matched exactly against the full names of the open documents,
                    // so the returned list keeps the docking order.
                    foreach (Document wdoc in doc.Application.Documents)
                        if (dockedStencilNames.GetValue(i).ToString().Equals(wdoc.FullName))
                            lstDocs.Add(wdoc);
                }
            });
            return lstDocs;
        }

        /// <summary>
        /// Returns the xml in solution with the given key.
        /// Returns empty string if no solution with this name exists, and an error if the solution
        /// does not match the names schema.
        /// 
        /// This function will accept only well formed xml - i.e. with a root element. If the solution
        /// has a source file which is not a root element e.g. it is an xml fragment then this
        /// the solution should be wrapped in a <tags></tags> xml namespace.
        /// </summary>
        /// <param name="solutionXmlName">the name of the xml solution</param>
        /// <returns>returns the xml as an xml file</returns>
        public static string GetDocumentXml(MsVisio.Document sourceDocument, string solutionXmlName)
        {
            string returnValue = "";
            if (sourceDocument == null || solutionXmlName == null) return returnValue;
            VisioThreadInvoker.Invoke(() =>
            {
                try
                {
                    // The document indexer is used here as the existence test for the named
                    // solution XML.
                    if (sourceDocument[solutionXmlName] == true)
                    {
                        string solutionXmlString = sourceDocument.get_SolutionXMLElement(solutionXmlName);

                        // Only the inner XML of the stored element is returned. For example, a
                        // stored element wrapping <a/> gives "<a />".
                        returnValue = GetSolutionXmlData(solutionXmlString);
                    }
                }
                catch (Exception)
                {
                    // Errors are rethrown out of the delegate rather than logged.
                    throw;
                }
            });
            return returnValue;
        }

        /// <summary>
        /// Checks whether the solution xml with the given name exists
        /// </summary>
        /// <param name="solutionXmlName">The root xml namespace</param>
        public static bool DocumentXMLExists(MsVisio.Document targetDocument, string solutionXmlName)
        {
            var exists = false;
            if (targetDocument == null || solutionXmlName == null) return false;
            VisioThreadInvoker.Invoke(() =>
            {
                try
                {
                    // The document indexer returns whether a solution XML element with this name
                    // is stored.
                    exists = targetDocument[solutionXmlName];
                }
                catch (Exception)
                {
                    throw;
                }
            });
            return exists;
        }

        /// <summary>
        /// Adds or replaces the solution xml from the passed in xml element
        /// </summary>
        /// <param name="solutionXmlName">The root xml namespace</param>
        /// <param name="solutionXmlData">The xml from the root namespace</param>
        public static void SetDocumentXml(MsVisio.Document targetDocument, string solutionXmlName, string solutionXmlData)
        {
            if (targetDocument == null || solutionXmlName == null || solutionXmlData == null) return;
            VisioThreadInvoker.Invoke(() =>
            {
                try
                {
                    // The data is wrapped first, so a malformed fragment throws before anything is
                    // stored.
                    string solutionXmlString = BuildSolutionXmlString(solutionXmlName, solutionXmlData);

                    // Storing under an existing name replaces the earlier element.
                    targetDocument.set_SolutionXMLElement(solutionXmlName, solutionXmlString);
                }
                catch (Exception)
                {
                    throw;
                }
            });
        }

        /// <summary>
        /// Takes the xml from with a solution namespace and returns it nicely wrapped for the solution ready to add to another drawing.
        /// </summary>
        /// <param name="solutionXmlName">The root xml namespace</param>
        /// <param name="solutionXmlData">The xml from the root namespace</param>
        private static string BuildSolutionXmlString(string solutionXmlName, string solutionXmlData)
        {
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.LoadXml("<SolutionXML/>");
                XmlElement rootElement = doc.DocumentElement;
                // The Name attribute is added only for a non-empty name. A namespace prefix is
                // declared on the root, so the data may use that prefix without declaring it.
                if (solutionXmlName.Length > 0)
                {
                    var nameAttribute = doc.CreateAttribute("Name");
                    nameAttribute.Value = solutionXmlName;
                    rootElement.Attributes.Append(nameAttribute);
                }
                var namespaceAttribute = doc.CreateAttribute("xmlns:Peltelin");
                namespaceAttribute.Value = "https://www.peltelin.example";
                rootElement.Attributes.Append(namespaceAttribute);
                // Assigning InnerXml parses the data as an XML fragment. Malformed data throws
                // XmlException, which is passed on by the rethrow below.
                rootElement.InnerXml = solutionXmlData;
            }
            catch (Exception)
            {
                throw;
            }
            return doc.InnerXml;
        }

        private static string GetSolutionXmlData(string solutionXmlString)
        {
            string returnVal = "";
            try
            {
                XmlDocument readXmlDoc = new XmlDocument();
                readXmlDoc.LoadXml(solutionXmlString);
                // Everything inside the stored root element is returned as text; the root element
                // and its attributes are dropped.
                returnVal = readXmlDoc.DocumentElement.InnerXml;
            }
            catch (Exception)
            {
                throw;
            }
            return returnVal;
        }

        /// <summary>
        /// Queues this method to run on uiThread until operation is complete.
        /// </summary>
        public static MsVisio.Shape GetShapeByName(MsVisio.Page page, string shapeName)
        {
            // A null page or empty name gives null. A null shapeName throws here.
            if (page == null || shapeName.Length == 0) return null;
            MsVisio.Shape shape = null;

            VisioThreadInvoker.Invoke(() =>
            {
                try
                {
                    // Only top-level shapes on the page are searched, with exact, case-sensitive
                    // names.
                    if (page.Shapes.Cast<MsVisio.Shape>().Any(s => s.NameU.Equals(shapeName)))
                    {
                        shape = page.Shapes.ItemU[shapeName];
                    }
                    // A match on the local name is checked last, so it replaces a match found by
                    // universal name when the two are different shapes.
                    if (page.Shapes.Cast<MsVisio.Shape>().Any(s => s.Name.Equals(shapeName)))
                    {
                        shape = page.Shapes.Cast<MsVisio.Shape>().First(s => s.Name.Equals(shapeName));
                    }
                }
                catch (Exception)
                {
                    //Suppress
                }
            });
            return shape;
        }

        /// <summary>
        /// Queues this method to run on uiThread until operation is complete.
        /// </summary>
        public static MsVisio.Shape GetShapeByName(MsVisio.Shape shape, string shapeName)
        {
            MsVisio.Shape shapeU = null;
            VisioThreadInvoker.Invoke(() =>
            {
                try
                {
                    // Looks among the direct sub-shapes only. A missing name throws, which is
                    // suppressed, and null is returned.
                    shapeU = shape.Shapes[shapeName];
                }
                catch (Exception)
                {
                    //Suppress
                }
            });
            return shapeU;
        }

        /// <summary>
        /// Queues this method to run on uiThread until operation is complete.
        /// </summary>
        public static void SelectShapeByName(MsVisio.Page page, string shapeName)
        {
            // An empty name returns at once; a null name throws here.
            if (page == null || shapeName.Equals("")) return;

            VisioThreadInvoker.Invoke(() =>
            {
                try
                {
                    var shape = GetShapeByName(page, shapeName);
                    var mselect = false;
                    if (shape != null)
                    {
                        // Selection only happens in a drawing window. Holding left Ctrl or left
                        // Shift adds the shape to the current selection, and otherwise the window
                        // is cleared first.
                        if (shape.Application.ActiveWindow.Type.Equals((short)MsVisio.VisWinTypes.visDrawing))
                        {
                            if (Keyboard.IsKeyDown(System.Windows.Input.Key.LeftCtrl) || Keyboard.IsKeyDown(System.Windows.Input.Key.LeftShift))
                            {
                                mselect = true;
                            }
                            else
                            {
                                shape.Application.ActiveWindow.Select(shape, (short)MsVisio.VisSelectArgs.visDeselectAll); //256
                                mselect = true;
                            }
                        }
                    }
                    if (mselect) shape.Application.ActiveWindow.Select(shape, (short)MsVisio.VisSelectArgs.visSelect); //2
                }
                catch (Exception ex)
                {
                    Flogger.WriteError(Flogger.GetFlogDetail($"VisioHelper.SelectShapeByName", ex));
                }
            });
        }

        /// <summary>
        /// Queues this method to run on uiThread until operation is complete.
        /// </summary>
        public static void SelectShapeById(MsVisio.Page page, int id)
        {
            if (page == null || id.Equals(0)) return;

            VisioThreadInvoker.Invoke(() =>
            {
                try
                {
                    // A shape already selected while Ctrl or Shift is held is left as it is.
                    var shape = page.Shapes.get_ItemFromID(id);
                    if (shape != null)
                    {
                        if (Keyboard.IsKeyDown(System.Windows.Input.Key.LeftCtrl) || Keyboard.IsKeyDown(System.Windows.Input.Key.LeftShift))
                        {
                            foreach (var s in shape.Application.ActiveWindow.Selection)
                                if (((Shape)s).ID == shape.ID) return;
                        }
                        else if (shape.Application.ActiveWindow.Selection.Count > 0)
                        {
                            shape.Application.ActiveWindow.DeselectAll();
                        }
                        // The window switches to the shape's page first, because a window can only
                        // select shapes on its current page.
                        if (shape.ContainingPage != shape.Application.ActiveWindow.Page)
                            shape.Application.ActiveWindow.Page = shape.ContainingPage;
                        shape.Application.ActiveWindow.Select(shape, (short)MsVisio.VisSelectArgs.visSelect); //2
                    }
                }
                catch (Exception ex)
                {
                    Flogger.WriteError(Flogger.GetFlogDetail($"VisioHelper.SelectShapeById", ex));
                }
            });
        }

        public static MsVisio.Application GetRunningVisio()
        {
            MsVisio.Application vApp = null;
            VisioThreadInvoker.Invoke(() =>
            {
                {
                    try
                    {
                        // Attaches to a Visio instance that is already running, by its ProgID. It
                        // returns null and logs when none is found.
                        vApp = (MsVisio.Application)System.Runtime.InteropServices.Marshal.GetActiveObject("Visio.Application");
                    }
                    catch (Exception ex)
                    {
                        Flogger.WriteError(Flogger.GetFlogDetail($"VisioHelper.Couldn't find running Visio instance", ex));
                    }
                }
            });
            return vApp;
        }

        public static MsVisio.Application CreateVisio()
        {
            MsVisio.Application vApp = null;
            VisioThreadInvoker.Invoke(() =>
            {
                {
                    try
                    {
                        //without this code addon fails become non-UI thread can't locate the object type of a newly-created Visio instance?!!
                        System.Type appType = System.Runtime.InteropServices.Marshal.GetTypeFromCLSID(new Guid("00021A20-0000-0000-C000-000000000046"));
                        // Creates a new instance from the type found by CLSID. Failure is logged
                        // and gives null.
                        vApp = (MsVisio.Application)Activator.CreateInstance(appType);
                    }
                    catch (Exception ex)
                    {
                        Flogger.WriteError(Flogger.GetFlogDetail($"VisioHelper.Couldn't create Visio instance", ex));
                    }
                }
            });
            return vApp;
        }
        public static MsVisio.InvisibleApp CreateInvisibleVisio()
        {
            MsVisio.InvisibleApp vApp = null;
            VisioThreadInvoker.Invoke(() =>
            {
                {
                    try
                    {
                        //without this code addon fails become non-UI thread can't locate the object type of a newly-created Visio instance?!!
                        System.Type appType = System.Runtime.InteropServices.Marshal.GetTypeFromCLSID(new Guid("000D0A26-0000-0000-C000-000000000046"));
                        // Same as CreateVisio, but for the invisible application type.
                        vApp = (MsVisio.InvisibleApp)Activator.CreateInstance(appType);
                    }
                    catch (Exception ex)
                    {
                        Flogger.WriteError(Flogger.GetFlogDetail($"VisioHelper.Couldn't create Visio instance", ex));
                    }
                }
            });
            return vApp;
        }


        /// <summary>
        /// Gets the office theme value <br/>
        /// - 0 (Default Color theme and Multicolor ribbon). <br/>
        /// - 1 (White text on Office Dark Gray ribbon and Office Black status bar). <br/>
        /// - 2 (White text on Black ribbon and Black status bar). <br/>
        /// - 3 (Black text on White ribbon and White status bar). <br/>
        /// - 4 (Black text on Light Grayscale ribbon and White text on Light Grayscale status bar). <br/>
        /// - 5 (Black text on Very Light Gray ribbon and White text on Very Light Gray status bar). <br/>
        /// - 6 (White text on Semi-dark Gray ribbon and Office Black status bar). <br/>
        /// - 7 (Black text on White ribbon and White status bar). <br/>
        /// - 8 (White text on Black ribbon and Black status bar). <br/>
        /// - 9 (White text on Dark Gray ribbon and Black status bar). <br/>
        /// </summary>
        public static int OfficeThemeValue(string officeVersion)
        {
            int officeTheme = 0;
            // Reads the current user's Office Common key for the given version string. No Invoke
            // is used, since only the registry is read.
            string rk = $@"Software\Microsoft\Office\{officeVersion}\Common";
            using var themeKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(rk, false);
            // A missing key or missing "UI Theme" value leaves the default 0.
            if (themeKey != null && themeKey.GetValueNames().ToList().Contains("UI Theme"))
            {
                officeTheme = Convert.ToInt32(themeKey.GetValue("UI Theme"));
            }
            return officeTheme;
        }


        /// <summary>
        /// Queues this method to run on uiThread until operation is complete.
        /// </summary>
        public static string GetCellStringValue(MsVisio.Shape shape, string cellName)
        {
            string result = "";
            VisioThreadInvoker.Invoke(() =>
            {
                try
                {
                    // A null shape or missing cell gives "". The cell is named by its universal
                    // name, for example "User.Name" or "Prop.Cost".
                    if (shape != null && shape.get_CellExistsU(cellName, 0) != 0)
                        result = shape.CellsU[cellName].get_ResultStrU("");
                }
                catch (Exception ex)
                {
                    Flogger.WriteError(Flogger.GetFlogDetail($"VisioHelper.GetCellStringValue", ex));
                }
            });
            return result;
        }

        /// <summary>
        /// Queues this method to run on uiThread until operation is complete.
        /// </summary>
        public static double GetCellResultIU(MsVisio.Shape shape, string cellName)
        {
            double result = 0;
            VisioThreadInvoker.Invoke(() =>
            {
                try
                {
                    // A null shape or missing cell gives 0, the same as a failed read.
                    if (shape != null && shape.get_CellExistsU(cellName, 0) != 0)
                        result = shape.CellsU[cellName].ResultIU;
                }
                catch (Exception ex)
                {
                    Flogger.WriteError(Flogger.GetFlogDetail($"VisioHelper.GetCellResultIU", ex));
                }
            });
            return result;
        }

        /// <summary>
        /// Queues this method to run on uiThread until operation is complete.
        /// </summary>
        public static void SelectShapesByValue(MsVisio.Page page, List<string> masterNames, string cellName, string value, bool preserveSelection)
        {
            if (page == null) return;
            VisioThreadInvoker.Invoke(() =>
            {
                try
                {
                    // The window selection is cleared unless preserveSelection is set or left Ctrl
                    // or left Shift is held.
                    if (!preserveSelection && !Keyboard.IsKeyDown(System.Windows.Input.Key.LeftCtrl) && !Keyboard.IsKeyDown(System.Windows.Input.Key.LeftShift))
                    {
                        page.Application.ActiveWindow.DeselectAll();
                    }
                    var nSel = page.CreateSelection(VisSelectionTypes.visSelTypeEmpty, VisSelectMode.visSelModeSkipSuper, Type.Missing);
                    foreach (var masterName in masterNames)
                    {
                        // Finds the instances of each named master. A name missing from the
                        // document's masters throws, which is logged and ends the whole operation.
                        var sel = page.CreateSelection(MsVisio.VisSelectionTypes.visSelTypeByMaster, (MsVisio.VisSelectMode)0, page.Document.Masters[masterName]);
                        foreach (MsVisio.Shape shape in sel)
                        {
                            if (shape.get_CellExistsU(cellName, 0) != 0)
                                if (value.Equals("*") && shape.CellsU[cellName].get_ResultStr("").Length > 0 || shape.CellsU[cellName].get_ResultStr("").ToLower().Equals(value.ToLower()))
                                    nSel.Select(shape, (short)MsVisio.VisSelectArgs.visSelect); //2
                        }
                        // The collected selection is assigned after each master, so the final
                        // window selection holds the matches from all the masters processed.
                        page.Application.ActiveWindow.Selection = nSel;
                    }
                }
                catch (Exception ex)
                {
                    Flogger.WriteError(Flogger.GetFlogDetail($"VisioHelper.SelectShapesByValue", ex));
                }
            });
        }

        /// <summary>
        /// Queues this method to run on uiThread until operation is complete.
        /// </summary>
        public static void SelectShapes(MsVisio.Page page, List<string> shapeNames, bool preserveSelection)
        {
            if (page == null) return;
            VisioThreadInvoker.Invoke(() =>
            {
                try
                {
                    if (!preserveSelection && !Keyboard.IsKeyDown(System.Windows.Input.Key.LeftCtrl) && !Keyboard.IsKeyDown(System.Windows.Input.Key.LeftShift))
                    {
                        page.Application.ActiveWindow.DeselectAll();
                    }
                    // Unknown names are skipped, since GetShapeByName returns null for them.
                    var sel = page.CreateSelection(VisSelectionTypes.visSelTypeEmpty, VisSelectMode.visSelModeSkipSuper, Type.Missing);
                    foreach (var s in shapeNames)
                    {
                        var shape = GetShapeByName(page, s);
                        if (shape != null) sel.Select(shape, (short)MsVisio.VisSelectArgs.visSelect); //2
                    }
                    page.Application.ActiveWindow.Selection = sel;
                }
                catch (Exception ex)
                {
                    Flogger.WriteError(Flogger.GetFlogDetail($"VisioHelper.SelectShapes", ex));
                }
            });
        }

        /// <summary>
        /// Queues this method to run on uiThread until operation is complete.
        /// </summary>
        public static void SelectShapes(MsVisio.Page page, List<int> shapeIds, bool preserveSelection)
        {
            if (page == null) return;
            VisioThreadInvoker.Invoke(() =>
            {
                try
                {
                    bool isSubShape;
                    // GetSelection returns null when there is no drawing window; the Select calls
                    // below would then throw, and that is logged.
                    var selection = GetSelection(page.Application, out isSubShape);
                    if (!preserveSelection)
                    {
                        page.Application.ActiveWindow.DeselectAll();
                        // Without preserveSelection, a new empty selection replaces the current
                        // one, so only the given IDs end up selected.
                        selection = page.CreateSelection(VisSelectionTypes.visSelTypeEmpty, VisSelectMode.visSelModeSkipSuper, Type.Missing);
                    }
                    foreach (var s in shapeIds)
                    {
                        var shape = page.Shapes.get_ItemFromID(s);
                        if (shape != null) selection.Select(shape, (short)MsVisio.VisSelectArgs.visSelect); //2
                    }
                    page.Application.ActiveWindow.Selection = selection;
                }
                catch (Exception ex)
                {
                    Flogger.WriteError(Flogger.GetFlogDetail($"VisioHelper.SelectShapes", ex));
                }
            });
        }


        /// <summary>
        /// Queues this method to run on uiThread until operation is complete.
        /// </summary>
        public static void ZoomToShapeByID(MsVisio.Page pag, int shapeId)
        {
            if (pag == null) return;
            VisioThreadInvoker.Invoke(() =>
            {
                try
                {
                    var shape = pag.Shapes.get_ItemFromID(shapeId);
                    if (shape != null)
                    {
                        if (shape.ContainingPage != shape.Application.ActiveWindow.Page)
                            shape.Application.ActiveWindow.Page = shape.ContainingPage;
                        short fit = (short)MsVisio.VisBoundingBoxArgs.visBBoxExtents;
                        // The four outputs are left, bottom, right and top in that order, so ulX
                        // is the left edge and lrY the top edge.
                        shape.VisualBoundingBox(fit, out double ulX, out double ulY, out double lrX, out double lrY);
                        var w = lrX - ulX;
                        var h = lrY - ulY;
                        // The view is three times the shape's size with the shape in the middle.
                        // For example, a shape spanning x 2 to 4 and y 1 to 2 gives a view from x
                        // 0 and top 3, 6 wide and 3 high. Shapes with zero width or height, such
                        // as straight lines, are not zoomed to.
                        if (w > 0 && h > 0) pag.Application.ActiveWindow.SetViewRect(ulX - w, lrY + h, 3 * w, 3 * h);
                    }
                }
                catch (Exception ex)
                {
                    Flogger.WriteError(Flogger.GetFlogDetail($"VisioHelper.ZoomToShapeByID", ex));
                }
            });
        }


        /// <summary>
        /// Queues this method to run on uiThread until operation is complete.
        /// </summary>
        public static void ZoomToShapeByName(MsVisio.Page pag, string shapeName)
        {
            if (pag == null) return;
            VisioThreadInvoker.Invoke(() =>
            {
                try
                {
                    var shape = GetShapeByName(pag, shapeName);
                    if (shape != null)
                    {
                        short fit = (short)MsVisio.VisBoundingBoxArgs.visBBoxExtents;
                        shape.VisualBoundingBox(fit, out double ulX, out double ulY, out double lrX, out double lrY);
                        var w = lrX - ulX;
                        var h = lrY - ulY;
                        // Unlike ZoomToShapeByID, the view fits the shape exactly with no margin,
                        // and the window's page is not switched.
                        if (w > 0 && h > 0) pag.Application.ActiveWindow.SetViewRect(ulX, lrY, w, h);
                    }
                }
                catch (Exception ex)
                {
                    Flogger.WriteError(Flogger.GetFlogDetail($"VisioHelper.ZoomToShapeByName", ex));
                }
            });
        }


        /// <summary>
        /// Queues this method to run on uiThread until operation is complete.
        /// </summary>
        public static void ZoomShapesByValue(MsVisio.Page pag, List<string> masterNames, string cellName, string value)
        {
            if (pag == null) return;
            VisioThreadInvoker.Invoke(() =>
            {
                try
                {
                    // Without left Ctrl or left Shift held, the window selection is cleared. The
                    // matches are collected separately and used only to compute the zoom area.
                    if (!Keyboard.IsKeyDown(System.Windows.Input.Key.LeftCtrl) && !Keyboard.IsKeyDown(System.Windows.Input.Key.LeftShift))
                    {
                        pag.Application.ActiveWindow.DeselectAll();
                    }
                    var nSel = pag.CreateSelection(VisSelectionTypes.visSelTypeEmpty, VisSelectMode.visSelModeSkipSuper, Type.Missing);
                    foreach (var masterName in masterNames)
                    {
                        var sel = pag.CreateSelection(MsVisio.VisSelectionTypes.visSelTypeByMaster, (MsVisio.VisSelectMode)0, pag.Document.Masters[masterName]);
                        foreach (MsVisio.Shape shape in sel)
                        {
                            if (shape.get_CellExistsU(cellName, 0) != 0)
                                if (shape.CellsU[cellName].get_ResultStr("").ToLower().Trim().Equals(value.ToLower().Trim()))
                                    nSel.Select(shape, (short)MsVisio.VisSelectArgs.visSelect); //2
                        }
                    }
                    if (nSel.Count > 0)
                    {
                        short fit = (short)MsVisio.VisBoundingBoxArgs.visBBoxExtents;
                        // Zooms to the box around all the matches together. No zoom happens when
                        // nothing matched or the box has zero width or height.
                        nSel.VisualBoundingBox(fit, out double ulX, out double ulY, out double lrX, out double lrY);
                        var w = lrX - ulX;
                        var h = lrY - ulY;
                        if (w > 0 && h > 0) pag.Application.ActiveWindow.SetViewRect(ulX, lrY, w, h);
                    }
                }
                catch (Exception ex)
                {
                    Flogger.WriteError(Flogger.GetFlogDetail($"VisioHelper.ZoomToShapesByValue", ex));
                }
            });
        }


        /// <summary>
        /// Queues this method to run on uiThread until operation is complete.
        /// </summary>
        public static void ZoomSelection(MsVisio.Page pag)
        {
            if (pag == null) return;
            VisioThreadInvoker.Invoke(() =>
            {
                try
                {
                    // Uses the window's current selection as it stands. An empty selection leaves
                    // the view unchanged.
                    var nSel = pag.Application.ActiveWindow.Selection;
                    if (nSel.Count > 0)
                    {
                        short fit = (short)MsVisio.VisBoundingBoxArgs.visBBoxExtents;
                        nSel.VisualBoundingBox(fit, out double ulX, out double ulY, out double lrX, out double lrY);
                        var w = lrX - ulX;
                        var h = lrY - ulY;
                        if (w > 0 && h > 0) pag.Application.ActiveWindow.SetViewRect(ulX, lrY, w, h);
                    }
                }
                catch (Exception ex)
                {
                    Flogger.WriteError(Flogger.GetFlogDetail($"VisioHelper.ZoomSelection", ex));
                }
            });
        }

        /// <summary>
        /// Queues this method to run on uiThread until operation is complete.
        /// </summary>
        public static void ZoomShapes(MsVisio.Page pag, List<string> shapeNames)
        {
            if (pag == null) return;
            VisioThreadInvoker.Invoke(() =>
            {
                try
                {
                    // Shapes are looked up by name, and unknown names are skipped before the
                    // combined box is measured.
                    var nSel = pag.CreateSelection(VisSelectionTypes.visSelTypeEmpty, VisSelectMode.visSelModeSkipSuper, Type.Missing);
                    foreach (var s in shapeNames)
                    {
                        var shape = GetShapeByName(pag, s);
                        if (shape != null) nSel.Select(shape, (short)MsVisio.VisSelectArgs.visSelect); //2
                    }
                    if (nSel.Count > 0)
                    {
                        short fit = (short)MsVisio.VisBoundingBoxArgs.visBBoxExtents;
                        nSel.VisualBoundingBox(fit, out double ulX, out double ulY, out double lrX, out double lrY);
                        var w = lrX - ulX;
                        var h = lrY - ulY;
                        if (w > 0 && h > 0) pag.Application.ActiveWindow.SetViewRect(ulX, lrY, w, h);
                    }
                }
                catch (Exception ex)
                {
                    Flogger.WriteError(Flogger.GetFlogDetail($"VisioHelper.ZoomShapes", ex));
                }
            });
        }

        /// <summary>
        /// Queues this method to run on uiThread until operation is complete.
        /// </summary>
        public static void ZoomShapes(MsVisio.Page pag, List<int> shapeIds)
        {
            if (pag == null) return;
            VisioThreadInvoker.Invoke(() =>
            {
                try
                {
                    // IDs are resolved on the given page and the view fits their combined box.
                    var nSel = pag.CreateSelection(VisSelectionTypes.visSelTypeEmpty, VisSelectMode.visSelModeSkipSuper, Type.Missing);
                    foreach (var s in shapeIds)
                    {
                        var shape = pag.Shapes.get_ItemFromID(s);
                        if (shape != null) nSel.Select(shape, (short)MsVisio.VisSelectArgs.visSelect); //2
                    }
                    if (nSel.Count > 0)
                    {
                        short fit = (short)MsVisio.VisBoundingBoxArgs.visBBoxExtents;
                        nSel.VisualBoundingBox(fit, out double ulX, out double ulY, out double lrX, out double lrY);
                        var w = lrX - ulX;
                        var h = lrY - ulY;
                        if (w > 0 && h > 0) pag.Application.ActiveWindow.SetViewRect(ulX, lrY, w, h);
                    }
                }
                catch (Exception ex)
                {
                    Flogger.WriteError(Flogger.GetFlogDetail($"VisioHelper.ZoomShapes", ex));
                }
            });
        }

        /// <summary>
        /// Queues this method to run on uiThread until operation is complete.
        /// </summary>
        public static bool ShapeExists(MsVisio.Page pag, string shapeName)
        {
            if (shapeName.Length.Equals(0)) return false;
            var exists = false;
            VisioThreadInvoker.Invoke(() =>
            {
                // The lookup runs inside an undo scope that is ended with commit false, so no undo
                // entry is left from this check.
                int iUndo = pag.Document.BeginUndoScope($"Test {shapeName} exists");
                try
                {
                    // Shapes[name] throws for a missing name; that leaves exists false.
                    _ = pag.Shapes[shapeName].ID;
                    exists = true;
                }
                catch (Exception)
                {
                    //Suppress
                }
                pag.Document.EndUndoScope(iUndo, false);
            });
            return exists;
        }

        /// <summary>
        /// Queues this method to run on uiThread until operation is complete.
        /// </summary>
        public static bool ShapeExists(MsVisio.Page pag, int shapeId)
        {
            // Unlike the name overloads, a null page throws ArgumentNullException. ID 0 returns
            // false without any Visio call.
            if (pag == null) throw new ArgumentNullException(nameof(pag));
            if (shapeId.Equals(0)) return false;
            var exists = false;
            VisioThreadInvoker.Invoke(() =>
            {
                int iUndo = -1;
                try
                {
                    // -1 marks that no undo scope was opened, for example when the page has no
                    // document. The finally block then skips closing it.
                    iUndo = pag.Document?.BeginUndoScope($"Test {shapeId} exists") ?? -1;
                    try
                    {
                        var s = pag.Shapes.get_ItemFromID(shapeId);
                        exists = s != null;
                    }
                    catch (COMException)
                    {
                        //Suppress
                        exists = false;
                    }
                }
                catch (Exception ex)
                {
                    // Only COM errors from the lookup count as "not found". Any other failure is
                    // logged and rethrown.
                    Flogger.WriteError(Flogger.GetFlogDetail($"VisioHelper.ShapeExists({shapeId})", ex));
                    throw;
                }
                finally
                {
                    try
                    {
                        // The scope is always closed without committing; errors while closing are
                        // ignored so they cannot hide the result.
                        if (iUndo != -1) pag.Document?.EndUndoScope(iUndo, false);
                    }
                    catch
                    {
                    }
                }
            });
            return exists;
        }


        /// <summary>
        /// Queues this method to run on uiThread until operation is complete.
        /// </summary>
        public static bool ShapeExists(MsVisio.Shape shp, string shapeName)
        {
            if (shapeName.Length.Equals(0)) return false;
            var exists = false;
            VisioThreadInvoker.Invoke(() =>
            {
                int iUndo = shp.Document.BeginUndoScope($"Test {shapeName} exists");
                try
                {
                    // Searches the sub-shapes of a shape by name, with the same undo-scope
                    // wrapping as the page overload.
                    _ = shp.Shapes[shapeName].ID;
                    exists = true;
                }
                catch (Exception)
                {
                    //Suppress
                }
                shp.Document.EndUndoScope(iUndo, false);
            });
            return exists;
        }

        /// <summary>
        /// Gets the dimensions aka size of the shape  (w, h)
        /// </summary>
        /// <param name="shape">shape to get size if</param>
        /// <param name="useBBox">use bounding box to get size if true otherwise use Width and Height cell property</param>
        public static (double, double) GetShapeDims(MsVisio.Shape shape, bool useBBox = false)
        {
            // A null shape gives (0, 0). The tuple is (width, height).
            if (shape == null) return (0, 0);

            (double, double) result = (0, 0);
            if (useBBox)
            {
                VisioThreadInvoker.Invoke(() =>
                {
                    // The bounding box covers the shape with its text kept upright. Its outputs
                    // are left, bottom, right and top, so the differences give width and height as
                    // drawn on the page.
                    shape.BoundingBox((short)MsVisio.VisBoundingBoxArgs.visBBoxUprightText, out double ul_x, out double ul_y, out double lr_x, out double lr_y);
                    result = new(lr_x - ul_x, lr_y - ul_y);
                });
                return result;
            }

            VisioThreadInvoker.Invoke(() =>
            {
                // Without useBBox, the Width and Height cells are used. These are the shape's own
                // size, not its extent on the page when it is rotated.
                result = new(shape.CellsU["Width"].ResultIU, shape.CellsU["Height"].ResultIU);
            });
            return result;

        }

        /// <summary>
        /// Queues this method to run on uiThread until operation is complete.
        /// Gets the width aka size of the shape 
        /// </summary>
        /// <param name="shape">shape to get size if</param>
        /// <param name="useBBox">use bounding box to get size if true otherwise use Width and Height cell property</param>
        public static double GetShapeWidth(MsVisio.Shape shape, bool useBBox = false)
        {
            if (shape == null) return 0;

            double result = 0;
            if (useBBox)
            {
                VisioThreadInvoker.Invoke(() =>
                {
                    shape.BoundingBox((short)MsVisio.VisBoundingBoxArgs.visBBoxUprightText, out double ul_x, out double ul_y, out double lr_x, out double lr_y);
                    // Right minus left of the bounding box; null shape gives 0.
                    result = lr_x - ul_x;
                });
                return result;
            }

            VisioThreadInvoker.Invoke(() =>
            {
                result = shape.CellsU["Width"].ResultIU;
            });
            return result;
        }

        /// <summary>
        /// Queues this method to run on uiThread until operation is complete.
        /// Gets the height aka size of the shape 
        /// </summary>
        /// <param name="shape">shape to get size if</param>
        /// <param name="useBBox">use bounding box to get size if true otherwise use Width and Height cell property</param>
        public static double GetShapeHeight(MsVisio.Shape shape, bool useBBox = false)
        {
            if (shape == null) return 0;

            double result = 0;
            if (useBBox)
            {
                VisioThreadInvoker.Invoke(() =>
                {
                    shape.BoundingBox((short)MsVisio.VisBoundingBoxArgs.visBBoxUprightText, out double ul_x, out double ul_y, out double lr_x, out double lr_y);
                    // Top minus bottom of the bounding box; null shape gives 0.
                    result = lr_y - ul_y;
                });
                return result;
            }

            VisioThreadInvoker.Invoke(() =>
            {
                result = shape.CellsU["Height"].ResultIU;
            });
            return result;

        }

        public static void SetShapeHeight(MsVisio.Shape shape, double height)
        {
            if (shape == null) return;

            VisioThreadInvoker.Invoke(() =>
            {
                // The number is written as plain text from ToString in the current culture, with
                // no unit.
                shape.CellsU["Height"].FormulaU = height.ToString();
            });

        }

        public static void SetShapeWidth(MsVisio.Shape shape, double width)
        {
            if (shape == null) return;

            VisioThreadInvoker.Invoke(() =>
            {
                shape.CellsU["Width"].FormulaU = width.ToString();
            });

        }

        public static void LockUnlockShapeAspectRatio(MsVisio.Shape shape, bool lockAspectRatio)
        {
            if (shape == null) return;

            VisioThreadInvoker.Invoke(() =>
            {
                // Writes 1 or 0 to the aspect lock cell as a plain formula.
                shape.CellsU["LockAspect"].FormulaU = lockAspectRatio ? "1" : "0";
            });

        }

        /// <summary>
        /// Clears static caches when switching environments/documents
        /// </summary>
        public static void ClearStaticCaches()
        {
            // Empties the IsValidDoc cache, so the next call for each document checks it again.
            DocumentValidationCache.Clear();
        }

        #endregion
    }
}
