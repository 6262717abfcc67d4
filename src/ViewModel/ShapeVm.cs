/*
 * Wraps one Visio shape for display under a page view model. The constructor resolves the shape's
 * product from its part number or product number, reads its pin position and takes its first
 * connection as its parent. Child lists are rebuilt from the page's shape list by matching parent
 * IDs. ChangeSettings writes a boolean into a named User cell on this shape, on its direct
 * children, or on both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MellaLor.Model;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Office.Interop.Visio;

namespace MellaLor.ViewModel;

public class ShapeVm : ObservableObject, IDisposable {
    #region Class variables
    private PageVm _pageVm;
    private Shape _parentShape;
    private bool _isNicParent;
    private bool _is1DParent;
    private Shape _shape;
    private nicProduct _product;
    private bool _isExpanded;
    private bool _isSelected;
    private string _uPosition = DefaultUPosition;
    private int _port = DefaultPort;
    private double pinX = DefaultPinX;
    private double pinY = DefaultPinY;
    #endregion

    #region Class constants
    private const string DefaultUPosition = "00";
    private const int DefaultPort = 0;
    private const double DefaultPinX = 1.0D;
    private const double DefaultPinY = 1.0D;
    #endregion
    public ShapeVm() { }

    /// <summary>
    /// PageVm must be assigned before the product lookup, because the lookup goes through
    /// PageVm.DocumentVm.ApplicationVm.
    /// </summary>
    public ShapeVm(PageVm pageVm, Shape shape) {
        _pageVm = pageVm;
        _shape = shape;
        if (Product is null) {
            string partNumber = nicDrawing.GetPartNumber(shape);
            // The part number wins; the product number is tried only when the part number is
            // empty, and Product stays null if both are empty.
            if (partNumber.Length > 0) {
                Product = PageVm.DocumentVm.ApplicationVm.GetProductFromPartNumber(partNumber);
            } else {
                string productNumber = nicDrawing.GetProdNumber(shape);
                if (productNumber.Length > 0) {
                    Product = PageVm.DocumentVm.ApplicationVm.GetProductFromProductNumber(productNumber);
                }
            }
        }
        // ResultIU gives the pin coordinates in Visio internal units, read from the shape's XForm
        // row.
        PinX = shape.get_CellsSRC((short)VisSectionIndices.visSectionObject, (short)VisRowIndices.visRowXFormOut, (short)VisCellIndices.visXFormPinX).ResultIU;
        PinY = shape.get_CellsSRC((short)VisSectionIndices.visSectionObject, (short)VisRowIndices.visRowXFormOut, (short)VisCellIndices.visXFormPinY).ResultIU;
        IsNicParent = false;
        // Visio's Connects collection is 1-based, so Connects[1] is the first connection. Only
        // that one sets the parent. A shape with no connections keeps a null ParentShape and
        // UPosition "00".
        if (shape.Connects.Count > 0) {
            ParentShape = shape.Connects[1].ToSheet;
            Is1DParent = ParentShape.OneD != 0;
            IsNicParent = nicDrawing.IsNicShape(ParentShape);
            UPosition = nicDrawing.GetUPosition(shape.Connects[1].ToCell);
        }
    }

    public void Dispose() { }

    #region Class instance properties
    public PageVm PageVm { get => _pageVm; set => SetProperty(ref _pageVm, value); }
    public Shape ParentShape { get => _parentShape; set => SetProperty(ref _parentShape, value); }
    public bool IsNicParent { get => _isNicParent; set => SetProperty(ref _isNicParent, value); }
    public bool Is1DParent { get => _is1DParent; set => SetProperty(ref _is1DParent, value); } 
    public Shape Shape { get => _shape; set => SetProperty(ref _shape, value); }
    public nicProduct Product { get => _product; set => SetProperty(ref _product, value); }
    public string UPosition { get => _uPosition; set => SetProperty(ref _uPosition, value); }
    public int Port { get => _port; set => SetProperty(ref _port, value); }
    public double PinX { get => pinX; set => SetProperty(ref pinX, value); }
    public double PinY { get => pinY; set => SetProperty(ref pinY, value); }
    public bool IsExpanded { get => _isExpanded; set => SetProperty(ref _isExpanded, value); }
    public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }
    #endregion

    #region Calculated properties
    /// <summary>
    /// Children of a 1D parent sort only by PinX. For example, PinX 2.5 gives OrderVertical 0 and
    /// OrderHorizontal 2.5. Other children sort only by PinY.
    /// </summary>
    public double OrderVertical { get => Is1DParent ? 0 : PinY; }
    public double OrderHorizontal { get => Is1DParent ? PinX : 0; }
    /// <summary>
    /// Port 3 gives "03"; a Port of 0 or less falls back to UPosition.
    /// </summary>
    public string Position => Port > 0 ? Port.ToString("00") : UPosition;

    /// <summary>
    /// A new list is built on each access by scanning every shape on the page. Children come
    /// highest PinY first, then lowest PinX. A null PageVm yields an empty list.
    /// </summary>
    public List<ShapeVm> ChildShapeVms => PageVm?.ShapeVms
                .Where(svm => svm.ParentShape is not null && Shape is not null && svm.ParentShape.ID == Shape.ID)
                .OrderByDescending(svm => svm.OrderVertical).ThenBy(svm => svm.OrderHorizontal).ToList() ?? [];
    /// <summary>
    /// The label falls back to the Visio shape name and then to a fixed text when there is no
    /// product.
    /// </summary>
    public string DisplayName => Product is not null ? $"{Product.PartNumber} : {Product.Description}" : Shape?.Name ?? "Unknown Shape";
    #endregion

    #region Functional methods
    /// <summary>
    /// The value becomes the formula "=True" or "=False". Any mode other than the three listed
    /// changes nothing.
    /// </summary>
    public void ChangeSettings(bool value, string tag, string mode) {
        if (Shape is null) { return; }
        switch (mode) {
            case "This":
                if (Shape.get_CellExistsU($"User.{tag}", (short)VisExistsFlags.visExistsAnywhere) == 0) { return; }
                Shape.get_CellsU($"User.{tag}").FormulaU = $"={value}";
                break;
            case "Within":
                // Only direct children are updated, and a child without the cell is skipped.
                foreach (var svm in ChildShapeVms) {
                    if (svm.Shape.get_CellExistsU($"User.{tag}", (short)VisExistsFlags.visExistsAnywhere) != 0) {
                        svm.Shape.get_CellsU($"User.{tag}").FormulaU = $"={value}";
                    }
                }

                break;
            case "ThisAndWithin":
                if (Shape.get_CellExistsU($"User.{tag}", (short)VisExistsFlags.visExistsAnywhere) != 0) {
                    Shape.get_CellsU($"User.{tag}").FormulaU = $"={value}";
                }

                foreach (var svm in ChildShapeVms) {
                    if (svm.Shape.get_CellExistsU($"User.{tag}", (short)VisExistsFlags.visExistsAnywhere) != 0) {
                        svm.Shape.get_CellsU($"User.{tag}").FormulaU = $"={value}";
                    }
                }

                break;
        }
    }
    #endregion
    public override string ToString() => $"{DisplayName}";
}
