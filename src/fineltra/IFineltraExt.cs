/*
 * Declares a single int-returning method that takes east and north by reference.
 */
namespace dortavel.geodesy.fineltra
{
    public interface IFineltraExt
    {
        int computeFineltra(ref double east, ref double north);
    }
}
