/*
 * Wraps a Visio shape and reads its product data from the shape's custom properties. It keeps the
 * shape's position and its parent shape in step with the drawing. Assigning Shape, which the
 * constructor does, reads the name, unique ID, page, description, part number, quantity and
 * position, then calls CheckConnection. CheckConnection takes either a containing group or the
 * first connected sheet as the parent, which writes a Location formula on the shape. It then
 * recomputes UPosition or Position from the connection cell through nicDrawing. FullDescription
 * combines that position with the product's part number and description, or with the shape name.
 */
using MellaLor.Logging;
using System;
using Microsoft.Office.Interop.Visio;

namespace MellaLor.Model
{
    public class nicItem
    {
        private string _name = "";
        private string _guid = "";
        private bool _isNicShape = false;
        private int _position = 0;
        private nicMaster _nicMaster = new nicMaster();
        private nicProduct _nicProduct = new nicProduct();
        private int _quantity = 0;
        private Shape _shape;
        private Page _page;
        private Shape _parentShape;
        private string _parentGuid = "";
        private Cell _parentCell;
        private byte[] _imageArray;
        private string _uPosition = "";


        public nicItem(Shape shp)
        {
            Shape = shp;
        }

        /// <summary>
        /// Drops the reference to the COM shape when the item is collected.
        /// </summary>
        ~nicItem()
        {
            _shape = null;
        }

        /// <summary>
        /// Setting a numeric value normalizes it and writes it to Prop.UPosition as a quoted string
        /// formula, so the cell holds text.
        /// </summary>
        public string UPosition
        {
            get
            {
                return _uPosition;
            }

            set
            {
                _uPosition = value;
                if (IsNumeric(_uPosition))
                {


                    // A value of 0 is cleared when Position is above zero, and nothing is written
                    // to the cell in that case. For example, Position 5 with "0" leaves UPosition
                    // empty.
                    if (int.Parse(_uPosition) == 0 && _position > 0)
                    {
                        _uPosition = "";
                    }
                    else
                    {
                        // A single digit is zero-padded, so "7" becomes "07". Values that are
                        // already two or more characters, such as "12" or "-3", are kept as they
                        // are.
                        if (_uPosition.Length == 1)
                        {
                            _uPosition = "0" + _uPosition;
                        }
                        // Shapes without a Prop.UPosition cell get no write. CellExistsU returns
                        // nonzero when the cell exists.
                        if (_shape.CellExistsU["Prop.UPosition", 0] != 0)
                        {
                            _shape.CellsU["Prop.UPosition"].FormulaU = "\"" + _uPosition + "\"";
                        }
                    }
                }
                else
                {
                    // Non-numeric text, including the empty string, is written unchanged, so an
                    // empty value blanks the cell.
                    if (_shape.CellExistsU["Prop.UPosition", 0] != 0)
                    {
                        _shape.CellsU["Prop.UPosition"].FormulaU = "\"" + _uPosition + "\"";
                    }
                }
            }
        }

        /// <summary>
        /// A non-empty UPosition is used as the prefix first. Otherwise a positive Position is
        /// formatted to two digits, so 3 gives "03 : ". Product shapes then add the product's part
        /// number and description, and other shapes add their Name.
        /// </summary>
        public string FullDescription
        {
            get
            {
                if (_uPosition.Length == 0)
                {
                    if (_position > 0)
                    {
                        if (_isNicShape)
                        {
                            return string.Format("{0:00}", _position) + " : " + _nicProduct.FullDescription;
                        }
                        return string.Format("{0:00}", _position) + " : " + _shape.Name;
                    }
                    if (_isNicShape)
                    {
                        return _nicProduct.FullDescription;
                    }
                    return _shape.Name;
                }
                if (_isNicShape)
                {
                    return _uPosition + " : " + _nicProduct.FullDescription;
                }
                return _uPosition + " : " + _shape.Name;
            }
        }

        public string Name
        {
            get
            {
                return _name;
            }
        }

        public string UniqueID
        {
            get
            {
                return _guid;
            }
        }

        public string ParentUniqueID
        {
            get
            {
                return _parentGuid;
            }
        }

        public int Position
        {
            get
            {
                return _position;
            }
        }

        public int Quantity
        {
            get
            {
                return _quantity;
            }
        }

        public nicMaster NICMaster
        {
            get
            {
                return _nicMaster;
            }
        }

        public nicProduct NICProduct
        {
            get
            {
                return _nicProduct;
            }
        }

        public Page Page
        {
            get
            {
                return _page;
            }
        }

        public Shape Shape
        {
            get
            {
                return _shape;
            }
            set
            {
                _shape = value;
                try
                {
                    _name = _shape.NameU;
                    // visGetOrMakeGUID assigns a GUID to a shape that has none, so reading the ID
                    // can change the document.
                    _guid = _shape.UniqueID[VisUniqueIDArgs.visGetOrMakeGUID];
                    _page = _shape.ContainingPage;
                    // If Prop.ProductDescription or Prop.PartNumber is missing, the Visio call
                    // throws, the catch logs it, and CheckConnection is not reached. Assigning
                    // Description also recalculates the product's port count.
                    if (nicDrawing.IsNicShape(_shape))
                    {
                        _isNicShape = true;
                        _nicProduct.Description = _shape.CellsU["Prop.ProductDescription"]
                            .get_ResultStr("");
                        _nicProduct.PartNumber = _shape.CellsU["Prop.PartNumber"]
                            .get_ResultStr("");
                        if (_shape.CellExistsU["Prop.Quantity", 0] != 0)
                        {
                            // ResultIU is in internal units, and the cast to int drops any
                            // fraction.
                            _quantity = (int)_shape.CellsU["Prop.Quantity"]
                                .ResultIU;
                        }
                        else
                        {
                            _quantity = 0;
                        }
                        if (_shape.CellExistsU["Prop.UPosition", 0] != 0)
                        {
                            // An empty or non-numeric UPosition, as written for a disconnected
                            // shape, gives position 0.
                            int.TryParse(_shape.CellsU["Prop.UPosition"].get_ResultStr(""), out _position);
                        }
                        else
                        {
                            _position = 0;
                        }
                    }
                    else
                    {
                        // A shape that is not a product shape counts as one item.
                        _quantity = 1;
                    }
                    // Runs last because it reads _shape and the position fields set above, and it
                    // may overwrite them.
                    CheckConnection();
                }
                catch (Exception ex)
                {
                    Flogger.WriteError(Flogger.GetFlogDetail("nicItem.Shape", ex));
                }
            }
        }

        public Shape ParentShape
        {
            get
            {
                return _parentShape;
            }
            set
            {
                // With no parent, Location is cleared and the parent GUID emptied. With a parent,
                // Location follows the parent's text through ShapeText, referencing it by NameID,
                // and the parent's GUID is recorded.
                _parentShape = value;
                try
                {
                    if (_parentShape == null)
                    {
                        _shape.CellsU["Prop.Location"].FormulaU = "=";
                        _parentGuid = "";
                    }
                    else
                    {
                        _shape.CellsU["Prop.Location"].FormulaU = "=ShapeText(" + _parentShape.NameID + "!theText,84)";
                        _parentGuid = _parentShape.UniqueID[VisUniqueIDArgs.visGetOrMakeGUID];
                    }
                }
                catch (Exception ex)
                {
                    Flogger.WriteError(Flogger.GetFlogDetail("nicItem.ParentShape", ex));
                }
            }
        }

        /// <summary>
        /// Returns true when a parent was found through a group or a connection. It returns false
        /// for a missing shape, a shape whose status is not normal, a shape with no connections, or
        /// any Visio error, which is logged.
        /// </summary>
        public bool CheckConnection()
        {
            if (_shape == null)
            {
                return false;
            }
            // A shape whose Stat is not visStatNormal, such as one already deleted, is left
            // untouched.
            if (_shape.Stat != (short)VisShapeStatuses.visStatNormal)
            {
                return false;
            }
            try
            {
                // A shape inside a group takes the group as its parent, and no position is read.
                if (_shape.Parent is Shape)
                {
                    ParentShape = _shape.Parent as Shape;
                    return true;
                }
                // Visio collections start at 1, so Connects[1] is the first connection.
                if (_shape.Connects.Count > 0)
                {
                    // The setter, which rewrites Location and the parent GUID, runs only when the
                    // connected sheet differs from the current parent reference.
                    if (ParentShape != _shape.Connects[1].ToSheet)
                    {
                        ParentShape = _shape.Connects[1].ToSheet;
                    }
                    _parentCell = _shape.Connects[1].ToCell;
                    // When the first connect's cell is not a connection point and a second connect
                    // exists, the second connect's cell is used for the position.
                    if (_parentCell.Section != (short)VisSectionIndices.visSectionConnectionPts && _shape.Connects.Count > 1)
                    {
                        _parentCell = _shape.Connects[2].ToCell; // get the correct cell connection
                    }
                    // A Prop.UPosition cell takes priority over Prop.Position, so only one of them
                    // is updated.
                    if (_shape.CellExistsU["Prop.UPosition", 0] != 0)
                    {
                        UPosition = nicDrawing.GetUPosition(_parentCell);
                    }
                    else if (_shape.CellExistsU["Prop.Position", 0] != 0)
                    {
                        _position = nicDrawing.GetPosition(_parentCell);
                        // Position is written back only when the cell text differs. For example,
                        // cell "4" with a computed 5 writes the formula "5".
                        if (_shape.CellsU["Prop.Position"].get_ResultStr("") != _position.ToString())
                        {
                            _shape.CellsU["Prop.Position"].FormulaU = string.Format("\"{0}\"", _position);
                        }
                        // A 2-D shape whose product line matches a Voice Connectivity parent is
                        // rotated to 0 degrees or -90 degrees, depending on
                        // nicDrawing.IsHorizontal for that parent.
                        if (_parentShape.CellExistsU["Prop.ProductLine", 0] != 0 && _shape.OneD == 0 && _parentShape.CellsU["Prop.ProductLine"].get_ResultStr("") == _shape.CellsU["Prop.ProductLine"].get_ResultStr("") 
                            && _parentShape.CellsU["Prop.ProductLine"].get_ResultStr("") == "Voice Connectivity")
                        {
                            if (nicDrawing.IsHorizontal(_parentShape))
                            {
                                _shape.CellsU["Angle"].FormulaU = "0 deg";
                            }
                            else
                            {
                                _shape.CellsU["Angle"].FormulaU = "-90 deg";
                            }
                        }
                    }
                    return true;
                }
                else
                {
                    // With neither a group nor a connection, the cell's UPosition is written empty
                    // and Position drops to 0.
                    UPosition = "";
                    _position = 0;
                    return false;
                }

            }
            catch (Exception ex)
            {
                Flogger.WriteError(Flogger.GetFlogDetail("nicItem.CheckConnection", ex));

            }
            return false;

        }

        /// <summary>
        /// Any text int.TryParse accepts counts as numeric, including a leading sign or surrounding
        /// spaces.
        /// </summary>
        private static bool IsNumeric(string value)
        {
            return int.TryParse(value, out int u);
        }
    }
}
