/*
 * Lists the three operations performed on a package: check, repair and update.
 */
namespace QuaraDex
{
    public enum PackageOperation
    {
        Check,
        Repair,
        Update
    }
}
