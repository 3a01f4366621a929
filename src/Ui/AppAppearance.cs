/*
 * Appearance choice: follow the system theme, or force light or dark.
 */
namespace OsmanlicaKlavye.Ui
{
    public enum AppAppearance { System, Light, Dark }
}
