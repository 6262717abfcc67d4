/*
 * Tests gluing snap-ins onto a chassis and reading slot positions and part numbers from the
 * drawing. xUnit builds a new instance for every test, so each test starts from the constructor's
 * fixture. That fixture is a template drawing with both stencils docked, a chassis dropped at
 * (4,4), and one snap-in glued to the chassis's third slot. PartNumbersBySlot reads the result
 * back as one string per slot, holding the part number of whatever is glued there.
 */
using System.Linq;
using MellaLor.Model;
using MellaLor.ViewModel;
using Microsoft.Office.Interop.Visio;
using Xunit;

namespace MellaLor.Tests
{
    public class SnapInTests
    {
        private readonly Application _app = VisioDrawing.NewApplication();
        private readonly Page _page;
        private readonly Shape _chassis;
        private readonly Shape _snapIn;

        public SnapInTests()
        {
            var drawing = VisioDrawing.NewTemplateDrawing(_app);
            var masters = VisioDrawing.DockStencils(_app);
            _page = drawing.Pages[1];
            _chassis = _page.Drop(masters.Chassis, 4, 4);
            _snapIn = _page.Drop(masters.SnapIn, 0, 0);
            // Section 7 is the connection-point section that DockStencils fills. The snap-in's
            // only point goes to chassis row 2, which is named SlotLeft3A.
            _snapIn.CellsSRC[7, 0, 0].GlueTo(_chassis.CellsSRC[7, 2, 0]);
        }

        /// <summary>
        /// In Visio, a glue to connection-point row r has ToPart 100 + r. Slots with nothing glued
        /// give "".
        /// </summary>
        private string[] PartNumbersBySlot() => Enumerable.Range(0, VisioDrawing.Slots)
            .Select(row => _chassis.FromConnects.Cast<Connect>().FirstOrDefault(c => c.ToPart == 100 + row))
            .Select(c => c == null ? "" : nicDrawing.GetPartNumber(c.FromSheet)).ToArray();

        [Fact]
        public void SnapInsAreGluedOnTheNextFreeSlotsWithTheProductsPartNumber()
        {
            var cnxns = nicDrawing.GetConnections(_chassis, _snapIn);
            // Index 2 is the slot glued in the constructor, so it must already show as connected.
            Assert.True(cnxns[2].isConnected);

            // Expected: slots 0 and 1 stay empty and slot 2 keeps the first snap-in. The three new
            // SIC.C6A go on slots 3, 4 and 5, so filling runs forward from the glued snap-in.
            nicDrawing.AddSnapIns(VisioDrawing.Product("MPP.24"), _chassis, _snapIn, VisioDrawing.Product("SIC.C6A"), cnxns, 3);

            Assert.Equal(new[] { "", "", "SIC.C6", "SIC.C6A", "SIC.C6A", "SIC.C6A", "", "" }, PartNumbersBySlot());
            // ToPart 105 is row 5, the third snap-in added.
            var third = _chassis.FromConnects.Cast<Connect>().Single(c => c.ToPart == 105).FromSheet;
            // Slot 5 lies at local x 0.5 + 0.7*5 = 4.0, y 0.5. The new snap-in's pin must match
            // that point in page coordinates.
            _chassis.XYToPage(0.5 + 0.7 * 5, 0.5, out double slotX, out double slotY);
            Assert.Equal(slotX, third.CellsU["PinX"].ResultIU, 6);
            Assert.Equal(slotY, third.CellsU["PinY"].ResultIU, 6);
        }

        [Fact]
        public void AQuantityBeyondTheFreeSlotsStopsAtTheLastOne()
        {
            // Twenty are asked for, but only slots 3 to 7 are free after the glued one.
            nicDrawing.AddSnapIns(VisioDrawing.Product("MPP.24"), _chassis, _snapIn, VisioDrawing.Product("SIC.C6"), nicDrawing.GetConnections(_chassis, _snapIn), 20);

            Assert.Equal(new[] { "", "", "SIC.C6", "SIC.C6", "SIC.C6", "SIC.C6", "SIC.C6", "SIC.C6" }, PartNumbersBySlot());
            // 7 shapes: the chassis, the first snap-in and the five added.
            Assert.Equal(7, _page.Shapes.Count);
        }

        [Fact]
        public void SlotPositionsFollowTheShapeKind()
        {
            // A snap-in glued to SlotLeft3A gives the two-digit number 03.
            Assert.Equal("03", nicDrawing.GetUPosition(_snapIn.Connects[1].ToCell));

            _chassis.AddNamedRow((short)VisSectionIndices.visSectionConnectionPts, "SlotRight12B", 0);
            // The number and letter both come from the point's name, so SlotRight12B gives 12B.
            Assert.Equal("12B", nicDrawing.GetUPosition(_chassis.CellsU["Connections.SlotRight12B.X"]));

            var vne = _page.DrawRectangle(0, 0, 1, 1);
            vne.AddNamedRow((short)VisSectionIndices.visSectionUser, "ShapeClass", 0);
            // ShapeClass 7 together with five connection rows is what IsVNEShape is expected to
            // accept. The same shape must not count as a nic shape.
            vne.CellsU["User.ShapeClass"].FormulaU = "7";
            for (short i = 0; i < 5; i++) vne.AddRow((short)VisSectionIndices.visSectionConnectionPts, i, 0);
            Assert.True(nicDrawing.IsVNEShape(vne));
            Assert.False(nicDrawing.IsNicShape(vne));
            Assert.True(nicDrawing.IsNicShape(_chassis));
            // Rows 3 and 4 of this shape both map to 02, so here the position isn't taken from a
            // point name.
            Assert.Equal("02", nicDrawing.GetUPosition(vne.CellsSRC[7, 3, 0]));
            Assert.Equal("02", nicDrawing.GetUPosition(vne.CellsSRC[7, 4, 0]));
            // A cell that isn't a connection point gives an empty position.
            Assert.Equal("", nicDrawing.GetUPosition(_page.DrawRectangle(0, 0, 1, 1).CellsU["PinX"]));
            Assert.True(nicDrawing.IsHorizontal(_page.DrawLine(0, 1, 5, 1)));
            Assert.False(nicDrawing.IsHorizontal(_page.DrawLine(1, 0, 1, 5)));
        }

        [Fact]
        public void DrawingTreeShowsTheSlotAShapeIsGluedTo()
        {
            // The constructor reads UPosition from the glue; it needs the WPF page view model.
            var shapeVm = new ShapeVm { UPosition = nicDrawing.GetUPosition(_snapIn.Connects[1].ToCell) };
            Assert.Equal("03", shapeVm.Position);
        }

        [Fact]
        public void AnItemWithAnEmptyUPositionFindsTheChassisItIsGluedTo()
        {
            // Clearing UPosition makes nicItem work out the position from the glue.
            VisioDrawing.SetProp(_snapIn, "UPosition", "\"\"");

            var item = new nicItem(_snapIn);

            Assert.Same(_chassis, item.ParentShape);
            Assert.Equal("03", item.UPosition);
            // The position found from the glue is also written back into the shape's
            // Prop.UPosition.
            Assert.Equal("03", _snapIn.CellsU["Prop.UPosition"].get_ResultStr(""));
        }

        [Fact]
        public void PartNumberIsSetFromTheProductsPlaceInItsMaster()
        {
            // The master's formula picks item 0 of its part-number list, so a fresh drop shows
            // MPP.12.
            Assert.Equal("MPP.12", nicDrawing.GetPartNumber(_chassis));
            Assert.True(nicDrawing.SetPartNumber(_chassis, VisioDrawing.Product("MPP.24")));
            Assert.Equal("MPP.24", nicDrawing.GetPartNumber(_chassis));

            var plain = _page.DrawRectangle(0, 0, 1, 1);
            // A shape without the part-number row is refused with false and reads as "".
            Assert.False(nicDrawing.SetPartNumber(plain, VisioDrawing.Product("MPP.24")));
            Assert.Equal("", nicDrawing.GetPartNumber(plain));
        }
    }
}
