/*
 * Declares a name accessor that most of the AUV contracts inherit.
 */
namespace AUVModuleDomain
{
    public interface IAUVBase
    {
        string Name();
    }
}
