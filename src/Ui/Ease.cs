/*
 * Easing curve choices: in-out, out, in, or linear.
 */
namespace OsmanlicaKlavye.Ui
{
    public enum Ease { InOut, Out, In, Linear }
}
