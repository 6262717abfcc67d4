/*
 * Declares an empty class with no members or behavior.
 */
namespace MellaLor.Util {
    public class ShapeChanger {
    }
}
