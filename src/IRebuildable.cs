/*
 * Declares a single contract: an object that exposes a Rebuild method.
 */
namespace OsmanlicaKlavye
{
    public interface IRebuildable { void Rebuild(); }
}
