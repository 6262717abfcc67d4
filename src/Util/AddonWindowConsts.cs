/*
 * Declares a sealed class whose private constructor prevents instantiation.
 */
namespace MellaLor.Util;

public sealed class AddonWindowConsts
{
    private AddonWindowConsts() { }
}
