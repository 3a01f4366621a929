namespace OsmanlicaKlavye.Core
{
    public enum KeyboardLayout
    {
        Q,
        F,
    }
}
